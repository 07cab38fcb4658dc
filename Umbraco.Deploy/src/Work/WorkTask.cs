using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Events;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Extensions;
using Umbraco.Web.Scheduling;

namespace Umbraco.Deploy.Work
{
    /// <summary>
    /// Runs one work item with an inactivity timeout: the timer fires once and is re-armed by Touch
    /// and Report, so only silence for the whole timeout ends the run.
    /// </summary>
    public class WorkTask : IBackgroundTask
    {
        /// <summary>
        /// All three semaphores start at zero with a maximum of one, so each awaitable waits for a
        /// single release; a second release throws SemaphoreFullException.
        /// </summary>
        private readonly SemaphoreSlim _executingSem = new SemaphoreSlim(0, 1);
        private readonly SemaphoreSlim _terminatedSem = new SemaphoreSlim(0, 1);
        private readonly SemaphoreSlim _timeout = new SemaphoreSlim(0, 1);
        private readonly ILogger _logger;
        private readonly int _timeoutMilliseconds;
        private readonly object _locker = new object(); // do not reference the task (nor the work) in the lock, as it may trigger other code to run!!

        private readonly IWorkItem _work;
        private readonly IProgress<WorkProgress> _progress;
        private Timer _timeoutTimer;
        private Timer _heartbeatTimer;
        private bool _terminated;

        public static EventHandler<TaskEventArgs> TaskFailed;
        public static EventHandler<TaskEventArgs> TaskCompleted;

        public WorkTask(IWorkItem work, ILogger logger, IProgress<WorkProgress> progress = null, TimeSpan timeout = default)
        {
            _work = work;
            _logger = logger;
            _progress = progress;

            // A default (zero) timeout means 30 seconds, so an unset timeout never fires
            // immediately.
            if (timeout == default)
                timeout = TimeSpan.FromSeconds(30);
            _timeoutMilliseconds = timeout.RoundedTotalMilliseconds();
        }

        #region IBackgroundTask

        public string OwnerName => _work.OwnerName;
        public string OwnerEmail => _work.OwnerEmail;

        #region Async

        public bool IsAsync => true;

        public Task ExecutingAwaitable => _executingSem.WaitAsync();

        public Task TerminatedAwaitable => _terminatedSem.WaitAsync();

        public void Run() => throw new NotImplementedException();

        public async Task RunAsync(CancellationToken token)
        {
            // A period of zero makes the timeout timer one-shot; it releases _timeout once unless
            // re-armed first.
            _timeoutTimer = new Timer(_ => TimerRelease());
            _timeoutTimer.Change(_timeoutMilliseconds, 0);

            var started = Stopwatch.StartNew();

            try
            {
                // The timeout wait also observes the caller's token, so cancellation completes it
                // as cancelled instead of waiting for the timer.
                var timeout = _timeout.WaitAsync(token);

                // A linked source lets a timeout cancel the work without cancelling the caller's
                // token.
                var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);

                _logger.Debug<WorkTask>("Executing {id} ({name}).", _work.Id, _work.GetType().Name);
                var workTask = _work.ExecuteAsync(new WorkContext(this), linkedTokenSource.Token);
                
                var completed = await Task.WhenAny(workTask, timeout).ConfigureAwait(false);

                var cancel = false;

                // Status, events and Comment are set under the lock so Report and TryDo never see
                // a half-written final state.
                lock (_locker)
                {
                    // Caller cancellation is checked first and wins even when the work itself
                    // finished.
                    if (token.IsCancellationRequested)
                    {
                        _logger.Warn<WorkTask>("Work {id} has been cancelled.", _work.Id);
                        _work.Status = WorkStatus.Cancelled;
                    }
                    else if (completed == timeout)
                    {
                        _logger.Warn<WorkTask>("Work {id} has timed out.", _work.Id);
                        _work.Status = WorkStatus.TimedOut;
                        // The work is cancelled inside the lock but awaited outside it, since
                        // waiting under the lock would block the work's own Report calls.
                        linkedTokenSource.Cancel();
                        cancel = true;
                    }
                    else if (workTask.IsFaulted)
                    {
                        var exception = workTask.Exception?.GetBaseException();
                        _logger.Error<WorkTask>(exception, "Work {id} has failed.", _work.Id);
                        _work.Status = WorkStatus.Failed;
                        _work.Exception = exception;
                    }
                    else if (workTask.IsCanceled)
                    {
                        // Work that cancels itself without a timeout is recorded as Failed, not
                        // Cancelled.
                        _logger.Warn<WorkTask>("Work {id} has self-cancelled (oops).", _work.Id);
                        _work.Status = WorkStatus.Failed;
                        _work.Exception = workTask.Exception?.GetBaseException();
                    }
                    else
                    {
                        _logger.Debug<WorkTask>("Work {id} has completed.", _work.Id);
                        _work.Status = WorkStatus.Completed;
                        _work.Percent = 100;
                    }

                    _work.Duration = started.Elapsed.TotalSeconds;
                    
                    // Status Unknown counts as a failure, so an unrecognised outcome raises
                    // TaskFailed rather than TaskCompleted.
                    if (_work.Status == WorkStatus.Failed || _work.Status == WorkStatus.TimedOut || _work.Status == WorkStatus.Unknown)
                        TaskFailed?.Invoke(this, CreateTaskFailedEventArgs());
                    else if (_work.Status == WorkStatus.Cancelled || _work.Status == WorkStatus.Completed)
                        TaskCompleted?.Invoke(this, new TaskEventArgs(_work, ("OwnerEmail", OwnerEmail)));

                    // don't use that .Comment, it's just for the UI
                    _work.Comment = "Total time " + started.Elapsed.ToShortString() + ".";
                }

                if (cancel)
                {
                    _logger.Warn<WorkTask>("Work {id} cancelling.", _work.Id);
                    await workTask;
                    _logger.Warn<WorkTask>("Work {id} completed.", _work.Id);
                }
            }
            catch (TaskCanceledException) // not sure when that happens? but better capture it
            {
                lock (_locker)
                {
                    // A count of zero means the timer never released _timeout, which is read here
                    // as a timeout; otherwise the run is treated as cancelled.
                    if (_timeout.CurrentCount == 0)
                    {
                        _logger.Warn<WorkTask>("Work {id} has timed out (oops).", _work.Id);
                        _work.Status = WorkStatus.TimedOut;
                    }
                    else
                    {
                        _logger.Warn<WorkTask>("Work {id} has been cancelled (oops).", _work.Id);
                        _work.Status = WorkStatus.Cancelled;
                    }

                    // don't use that .Comment, it's just for the UI
                    _work.Comment = "Total time " + started.Elapsed.ToShortString() + ".";
                    _work.Percent = 100;
                    _work.Duration = started.Elapsed.TotalSeconds;
                    TaskFailed?.Invoke(this, CreateTaskFailedEventArgs());
                }
            }
            catch (Exception exception) // but log other exceptions - there shouldn't be any
            {
                lock (_locker)
                {
                    _logger.Warn<WorkTask>("Work {id} has failed (oops).", _work.Id);
                    _work.Status = WorkStatus.Failed;
                    // don't use that .Comment, it's just for the UI
                    _work.Comment = "Total time " + started.Elapsed.ToShortString() + ".";
                    _work.Percent = 100;
                    _work.Exception = exception;
                    _work.Duration = started.Elapsed.TotalSeconds;
                    TaskFailed?.Invoke(this, CreateTaskFailedEventArgs());
                }
            }
            finally
            {
                // Set on every exit path so later Touch and TryDo calls return false and stop
                // re-arming the timer.
                _terminated = true;
                // One final report carries the terminal status whatever path was taken.
                _progress?.Report(WorkProgress.For(_work));
            }
        }

        private TaskEventArgs CreateTaskFailedEventArgs()
        {
            return new TaskEventArgs(_work, ("OwnerEmail", OwnerEmail));
        }

        private void TimerRelease()
        {
            try
            {
                _timeout.Release();
            }
            catch (SemaphoreFullException)
            {
                // already released once; the timeout has been signalled
            }
        }
        #endregion

        #endregion

        #region Run

        internal void Executing()
        {
            _work.Status = WorkStatus.Executing;
            _work.Percent = 10;
            _progress?.Report(WorkProgress.For(_work));
            StartHeartbeat();
            _executingSem.Release();
        }

        internal void Terminated()
        {
            _terminatedSem.Release();
        }

        // resets the timeout timer
        // returns true if ok, false if the task has terminated (and then touch/do does nothing)
        internal bool Touch()
        {
            lock (_locker)
            {
                // After termination the timer is left alone, so a late touch cannot keep a
                // finished task alive.
                if (_terminated) return false;
                _timeoutTimer.Change(_timeoutMilliseconds, 0);
                return true;
            }
        }

        // ensures the task has not terminated, then execute the action
        // returns true if ok, false if the task has terminated (and then touch/do does nothing)
        internal bool TryDo(Action action)
        {
            lock (_locker)
            {
                if (_terminated) return false;
                // The action runs under the lock, so it must not block on anything that takes the
                // same lock.
                action();
                return true;
            }
        }

        internal void Report(string comment, int percent = -1, IEnumerable<SchemaMismatchException.MismatchDetails> mismatchList = null)
        {
            WorkProgress progress;
            lock (_locker)
            {
                // the client may ping, even when the task has terminated
                // we could ignore calls altogether once _terminated is set, but pinging indicates
                // that the sender is still alive, and that nothing really has terminated yet - so
                // let's give it a chance to eventually yield a result.
                // and in any case there is no point in preventing the update of _work, as it's used
                // from the outside to check the actual status.
                if (!_terminated && _timeoutTimer != null)
                    _timeoutTimer.Change(_timeoutMilliseconds, 0);
                _work.Comment = comment;
                // Percent only increases; the default of -1, or any lower value, leaves it
                // unchanged.
                if (percent > _work.Percent)
                    _work.Percent = percent;
                progress = WorkProgress.For(_work);
                if (mismatchList != null)
                    progress.AppendMismatchList(mismatchList);
            }

            // Reported outside the lock so the progress handler cannot deadlock against the task.
            _progress?.Report(progress);
        }

        internal WorkProgress GetProgress()
        {
            lock (_locker)
            {
                return WorkProgress.For(_work);
            }
        }

        #endregion

        #region Heartbeat

        private void StartHeartbeat()
        {
            _heartbeatTimer = new Timer(_ => Heartbeat());
            // Heartbeats go out every 4 seconds, starting 4 seconds after Executing, until Dispose
            // stops the timer.
            _heartbeatTimer.Change(4000, 4000);
        }

        private void Heartbeat()
        {
            var progress = WorkProgress.Heartbeat(_work);
            _progress?.Report(progress); // safe to use _progress here, readonly value
        }

        #endregion

        #region Dispose

        public void Dispose()
        {
            lock (_locker)
            {
                StopTimer(ref _heartbeatTimer);
                StopTimer(ref _timeoutTimer);
            }
        }

        /// <summary>
        /// The timer is stopped before disposal and the field is cleared through ref, so disposing
        /// twice does nothing.
        /// </summary>
        private void StopTimer(ref Timer timer)
        {
            if (timer == null) return;
            timer.Change(-1, -1);
            timer.Dispose();
            timer = null;
        }

        #endregion
    }
}
