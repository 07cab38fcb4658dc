/*
 * Runs at most one deployment work item at a time on a background task runner, and lets callers
 * begin, abort and poll it. Begin wraps an IWorkItem in a WorkTask, queues it and records it as
 * current under _locker. The runner's TaskCompleted handler logs failures, keeps the final
 * progress, moves the item to PreviousWork and clears the current slot. Progress readers fall back
 * to that kept progress between tasks. The async reader can wait on a TaskCompletionSource that
 * Begin completes and replaces each time a task starts. Work is refused until Install has run;
 * Install and Terminate are handed to the MainDom hook.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Extensions;
using Umbraco.Web.Scheduling;

namespace Umbraco.Deploy.Work
{
    public class WorkEnvironment
    {
        private readonly ILogger _logger;
        private readonly IProgress<WorkProgress> _progress;
        /// <summary>
        /// Guards every current, previous and progress field and the _nextWork swap; the runner's
        /// completion handler takes it too.
        /// </summary>
        private readonly object _locker = new object();
        /// <summary>
        /// Starts true, so Begin returns null until Install clears it.
        /// </summary>
        private bool _terminated = true;
        /// <summary>
        /// Begin completes this with the new task and then replaces it, so each GetProgressAsync
        /// waiter is released by the first task begun after it read this field.
        /// </summary>
        private TaskCompletionSource<WorkTask> _nextWork = new TaskCompletionSource<WorkTask>();

        private BackgroundTaskRunner<WorkTask> _runner;
        private WorkTask _currentTask;

        private IWorkItem _previousWork;

        private IWorkItem _currentWork;
        /// <summary>
        /// Progress captured when a task completes; it is read only while no task is current, and
        /// the next completion overwrites it.
        /// </summary>
        private WorkProgress _lastProgress;

        // for testing
        internal WorkEnvironment()
            : this(null, new DebugDiagnosticsLogger())
        { }

        // for testing
        internal WorkEnvironment(IProgress<WorkProgress> progress)
            : this(progress, new DebugDiagnosticsLogger())
        { }

        public WorkEnvironment(ILogger logger)
            : this(null, logger)
        { }

        public WorkEnvironment(IProgress<WorkProgress> progress, ILogger logger)
        {
            _logger = logger;
            _progress = progress;

            // Without a progress sink the environment still runs; it only logs a warning.
            if (progress == null)
                _logger.Warn<WorkEnvironment>("Running without an IProgress.");

            SetRunner();
        }

        /// <summary>
        /// Marks the environment inactive so later Begin calls return null, then cancels whatever
        /// task is running.
        /// </summary>
        public void Terminate()
        {
            _terminated = true;
            Abort();
        }

        public void Install()
        {
            _terminated = false;
        }

        private void SetRunner()
        {
            // The runner is long-running, not hosted and not kept alive, and it is created once
            // per environment from the constructor.
            var options = new BackgroundTaskRunnerOptions
            {
                LongRunning = true,
                Hosted = false,
                KeepAlive = false
            };

            // Install and Terminate are passed as the hook's callbacks, so whether this
            // environment accepts work follows the application's main domain.
            var hook = new BackgroundTaskRunner<WorkTask>.MainDomHook(
                Current.Factory.GetInstance<IMainDom>(),
                Install, Terminate);


            _runner = new BackgroundTaskRunner<WorkTask>(options, _logger, hook);
            // Runs after each queued task ends; it must clear _currentTask and _currentWork,
            // otherwise Busy stays true and every later Begin throws EnvironmentBusyException.
            _runner.TaskCompleted += (sender, args) =>
            {
                lock (_locker)
                {
                    _logger.Info<WorkEnvironment>("Deployment {id} completed.", _currentWork.Id);
                    var exception = _currentWork?.Exception;
                    if (exception != null)
                    {
                        if (exception is AggregateException aggregateException)
                        {
                            _logger.Debug<WorkEnvironment>("Deployment failed, aggregate exception.");
                            // Flattening unwraps nested aggregates so each leaf exception is
                            // logged on its own.
                            foreach (var inner in aggregateException.Flatten().InnerExceptions)
                                _logger.Error<WorkEnvironment>(inner, "Deployment failed.");
                        }
                        else
                            _logger.Error<WorkEnvironment>(exception, "Deployment failed.");
                    }

                    // capture the progress so it can be reported until the
                    // next task begins, otherwise the caller may receive
                    // a 404 because there "is no current task".
                    _lastProgress = _currentTask.GetProgress();

                    // done
                    var oldTask = _currentTask;
                    _currentTask = null;

                    // TaskComplete runs before the item becomes _previousWork, so PreviousWork
                    // exposes an item whose execution state has already been cleared.
                    _currentWork.TaskComplete();
                    _previousWork = _currentWork;
                    _currentWork = null;

                    // task is no longer current (but last progress is still available)
                    oldTask.Terminated();
                }
            };
        }

        internal void Abort()
        {
            Abort(w => true);
        }

        internal void Abort(Guid id)
        {
            Abort(w => w.Id == id);
        }

        internal void Abort(IWorkItem work)
        {
            Abort(w => w == work);
        }

        /// <summary>
        /// Every Abort overload ends here. The predicate is tested against the current item under
        /// the lock, and nothing happens when no item is running or it does not match, so aborting
        /// an id that has already finished does nothing.
        /// </summary>
        private void Abort(Func<IWorkItem, bool> condition)
        {
            lock (_locker)
            {
                if (_runner == null || _currentWork == null)
                    return;
                if (condition(_currentWork) == false)
                    return;

                _logger.Info<WorkEnvironment>("Aborting deployment");
                _runner.CancelCurrentBackgroundTask();
            }
        }

        public bool Busy
        {
            get
            {
                lock (_locker)
                {
                    return _currentTask != null;
                }
            }
        }

        /// <summary>
        /// Returns null when the environment is terminated or the runner rejects the task, throws
        /// when a task is already current, and otherwise returns the queued task; a default timeout
        /// is passed to WorkTask unchanged.
        /// </summary>
        public WorkTask Begin(IWorkItem work, TimeSpan timeout = default(TimeSpan))
        {
            lock (_locker)
            {
                // fail if we're not active
                if (_terminated)
                {
                    _logger.Debug<WorkEnvironment>("Cannot begin deployment {id}, environment has terminated.", work.Id);
                    return null;
                }

                _logger.Info<WorkEnvironment>("Beginning deployment {id}.", work.Id);

                // fail if already busy
                if (_currentTask != null)
                    throw new EnvironmentBusyException("The environment is busy with a deployment try again later", _currentTask.OwnerName, _currentTask.OwnerEmail);

                _currentTask = new WorkTask(work, _logger, _progress, timeout);

				// queue new work
				if (!_runner.TryAdd(_currentTask))
				{
					return null;
				}
                _currentWork = work;

                // notify ppl & create new source
                _nextWork.SetResult(_currentTask);
                // A fresh source means the next GetProgressAsync caller waits for the following
                // task instead of seeing this one as already completed.
                _nextWork = new TaskCompletionSource<WorkTask>();

                _logger.Debug<WorkEnvironment>("Begun deployment {id}.", work.Id);
                return _currentTask;
            }
        }

        internal WorkTask CurrentTask
        {
            get
            {
                lock (_locker)
                {
                    return _currentTask;
                }
            }
        }

        public IWorkItem CurrentWork
        {
            get
            {
                lock (_locker)
                {
                    return _currentWork;
                }
            }
        }

        public IWorkItem PreviousWork
        {
            get
            {
                lock (_locker)
                {
                    return _previousWork;
                }
            }
        }

        /// <summary>
        /// Reads the current task's progress, or else the one kept after the last completion. An
        /// empty Guid means any work: with no task ever run it returns null, whereas a specific id
        /// in the same state throws, and a kept progress for another id also throws.
        /// </summary>
        public WorkProgress GetProgress(Guid workId = default(Guid))
        {
            var workIdStr = workId == default(Guid) ? "" : $"({workId})";
            _logger.Debug<WorkEnvironment>("Get progress {workIdStr})", workIdStr);

            WorkProgress progress;

            lock (_locker)
            {
                progress = _currentTask?.GetProgress() ?? _lastProgress;
            }
            if (progress == null)
            {
                if (workId != default(Guid))
                    throw new InvalidOperationException("There is no work.");
                return null;
            }
            if (workId != default(Guid) && progress.Id != workId)
                throw new InvalidOperationException("Work has another identifier.");
            return progress;
        }

        public async Task<WorkProgress> GetProgressAsync(Guid workId = default(Guid), TimeSpan timeout = default(TimeSpan))
        {
            var workIdStr = workId == default(Guid) ? "" : $"({workId})";
            _logger.Debug<WorkEnvironment>("Get progress {workIdStr})", workIdStr);

            WorkProgress progress;
            Task<WorkTask> nextWork;

            lock (_locker)
            {
                // if we have work, return its progress
                progress = _currentTask?.GetProgress() ?? _lastProgress;
                // Returned only when it belongs to the requested id, or when any id was asked for;
                // otherwise the call falls through and waits for the next task.
                if (progress != null)
                {
                    if (workId == default(Guid) || progress.Id == workId)
                        return progress;
                }

                // Taken under the lock so the awaited task is the one the next Begin supplies, not
                // one already completed.
                nextWork = _nextWork.Task;
            }

            // With no timeout given it waits one second; a null result is treated as a timeout and
            // turned into an exception.
            var work = await nextWork.Timeout(timeout == default(TimeSpan) ? TimeSpan.FromSeconds(1) : timeout, null);
            if (work == null)
                throw new InvalidOperationException("Timeout while waiting for work.");

            // but either we had no work, or work *before* this call, so we need to wait
            // until 'nextWork' is complete, then try again - cannot recurse here, as we
            // may be getting into a loop when multiple callers are waiting - should timeout

            // get progress
            progress = work.GetProgress();
            if (workId != default(Guid) && progress.Id != workId)
                throw new InvalidOperationException("Work has another identifier.");

            return progress;
        }

        /// <summary>
        /// Same rules as GetProgress, plus a check that the work's runtime type is TWorkItem or
        /// derives from it.
        /// </summary>
        public WorkProgress GetProgress<TWorkItem>(Guid workId = default(Guid))
            where TWorkItem : class, IWorkItem
        {
            var progress = GetProgress(workId);
            // progress is null when there is no work and no id is given, and is then returned
            // as is.
            if (progress != null && typeof (TWorkItem).IsAssignableFrom(progress.Type) == false)
                throw new InvalidOperationException("Work is of another type.");
            return progress;
        }

        /// <summary>
        /// Checks the work type after the async lookup, which throws instead of returning null when
        /// no work arrives in time.
        /// </summary>
        public async Task<WorkProgress> GetProgressAsync<TWorkItem>(Guid workId = default(Guid), TimeSpan timeout = default(TimeSpan))
        {
            var progress = await GetProgressAsync(workId, timeout);
            if (typeof(TWorkItem).IsAssignableFrom(progress.Type) == false)
                throw new InvalidOperationException("Work is of another type.");
            return progress;
        }
    }
}
