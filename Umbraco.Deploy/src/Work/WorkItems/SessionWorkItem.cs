/*
 * Runs a long-lived session whose own task executes actions submitted by other callers, one at a
 * time. ExecuteAsync loops awaiting a TaskCompletionSource; each ExecuteAction overload stores a
 * single pending action under _actionLock and signals that source, refusing with
 * EnvironmentBusyException while one is pending. After an action runs, its result or exception is
 * stored, the action is cleared, and a fresh source is created unless the action reported that the
 * session is complete. Complete finishes and disposes the alternate scope and, when nothing is
 * pending, installs a completing no-op action so the loop ends. WaitIdle lets callers poll for the
 * pending action and rethrows its failure, and TaskComplete clears temp files and any remaining
 * scope.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Environments.Http;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Persistence;

namespace Umbraco.Deploy.Work.WorkItems
{
    public class SessionWorkItem : WorkItemBase
    {
        private readonly IDeployScopeProvider _deployScopeProvider;

        public SessionWorkItem(IDeployScopeProvider deployScopeProvider)
        {
            _deployScopeProvider = deployScopeProvider;
        }

        /// <summary>
        /// Leaves the scope provider null, so ExecuteAsync creates no AltScope and Complete skips
        /// scope completion.
        /// </summary>
        internal SessionWorkItem()
        { }

        public SessionWorkItem(IDeployScopeProvider deployScopeProvider, Guid id)
            : base(id)
        {
            _deployScopeProvider = deployScopeProvider;
        }

        /// <summary>
        /// Assigned only when ExecuteAsync starts; until then Touch and Complete return false.
        /// </summary>
        private IWorkContext _context;

        // sessionItem is the 'running item' hence the work context items lasts as long
        // as the session item lasts, i.e. while it's running, which is the whole session,
        // and there will be many requests, each wrapped with a runtime => makes
        // no sense to track allocations on runtimes
        public override IWorkContext Context => _context;

        private TempFileSource _tempFileSource;
        private UploadFilesReceiver _filesReceiver;
        private AltScope _altScope;

        public IDisposable UsingScope => _altScope.UsingScope;

        /// <summary>
        /// Created lazily and keyed by the work item Id; TaskComplete clears it and resets it to
        /// null.
        /// </summary>
        public Umbraco.Core.Deploy.IFileSource TempFileSource => _tempFileSource ?? (_tempFileSource = new TempFileSource(Id));

        internal UploadFilesReceiver FilesReceiver => _filesReceiver ?? (_filesReceiver = new UploadFilesReceiver(TempFileSource as TempFileSource));

        public bool Touch()
        {
            // Returns false when the session has not started.
            return _context?.Touch() ?? false;
        }

        public void ExecuteCompleteAction()
        {
            // Queues completion as an ordinary action so it runs on the session loop inside the
            // scope's UsingScope.
            ExecuteAction(() =>
            {
                try
                {
                    using (UsingScope)
                    {
                        try
                        {
                            // While this runs _action is still set, so Complete installs no no-op
                            // action of its own; the true returned below is what ends the loop.
                            Complete();
                        }
                        catch
                        {
                            try
                            {
                                // Best-effort cleanup pass that disposes the scope; its own errors
                                // are dropped so the original exception is rethrown.
                                Complete(false);
                            }
                            catch
                            { }
                            throw;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Stored rather than thrown, so WaitIdle rethrows it to the caller.
                    _actionException = e;
                }
                return Tuple.Create((object)null, true);
            });
        }

        public bool Complete(bool success = true)
        {
            var context = _context;
            return context != null && context.TryDo(() =>
            {
                try
                {
                    if (success && _altScope != null)
                    {
                        // The scope is disposed even when it refuses to complete, before the
                        // exception is raised.
                        var ok = _altScope.Complete();
                        _altScope.Dispose();
                        _altScope = null;
                        if (ok == false)
                            throw new InvalidOperationException("Failed to complete the session because its scope would not complete.");
                    }
                }
                finally
                {
                    try
                    {
                        // just in case we need to cleanup - alt scope may handle it itself but not entirely guaranteed when there are errors
                        if (_altScope != null)
                        {
                            _altScope.Dispose();
                            _altScope = null;
                        }
                    }
                    finally
                    {
                        // do it last, so that 'session is idle' => 'session has completed'
                        lock (_actionLock)
                        {
                            // Only when nothing is pending: a no-op action returning completed =
                            // true, signalled here, lets the loop break and leave the session
                            // idle.
                            if (_action == null)
                            {
                                _action = (token) => Task.FromResult(Tuple.Create((object)null, true));
                                _actionSource.SetResult(0);
                            }
                        }
                    }
                }
            });
        }

        public override async Task ExecuteAsync(IWorkContext context, CancellationToken token)
        {
            _context = context;
            // alt scope will create a special scope
            // it will get disposed when 'disposed' or 'completed'
            if (_deployScopeProvider != null)
                _altScope = new AltScope(_deployScopeProvider);

            // register for cancellation
            token.Register(() =>
            {
                // Cancelling the current source wakes the await below, which then throws
                // OperationCanceledException out of ExecuteAsync; the null check covers a session
                // that has already completed.
                lock (_actionLock)
                {
                    _actionSource?.TrySetCanceled();
                }
            });

            context.Executing();

            // enter loop
            // repeat as long as we can, abort on cancellation request or completion request
            do
            {
                // wait for an action
                await _actionSource.Task.ConfigureAwait(false);

                // abort on cancellation request
                if (token.IsCancellationRequested) return;

                // keep alive
                Touch();

                try
                {
                    // reset exception, execute action
                    lock (_actionLock)
                        _actionException = null;
                    // Runs outside the lock, so ExecuteAction calls made meanwhile see _action set
                    // and are refused as busy.
                    var result = await _action(token);
                    // store its result, reset session if needed
                    var completed = result.Item2;
                    lock (_actionLock)
                    {
                        _actionResult = result.Item1;
                        _action = null;
                        // A completed session gets no new source, and the loop exits below.
                        _actionSource = completed ? null : new TaskCompletionSource<int>();
                    }
                    // if the session has completed, our job is done, break out of the loop
                    //  else, keep waiting for actions
                    if (completed) break;
                }
                catch (Exception e)
                {
                    // store exception, reset session
                    // keep alive
                    lock (_actionLock)
                    {
                        // A failed action does not end the session; a fresh source keeps it
                        // waiting for the next action.
                        _actionException = e;
                        _actionResult = null;
                        _action = null;
                        _actionSource = new TaskCompletionSource<int>();
                    }
                }
            } while (!token.IsCancellationRequested);
        }

        public bool WaitIdle()
        {
            lock (_actionLock)
            {
                if (_action != null) return false;
                // Rethrows with the original stack trace; the exception stays stored, so later
                // calls rethrow it until the next action resets it.
                if (_actionException != null) ExceptionDispatchInfo.Capture(_actionException).Throw();
                return true;
            }
        }

        private Func<CancellationToken, Task<Tuple<object, bool>>> _action;
        private Exception _actionException;
        private object _actionResult;
        private TaskCompletionSource<int> _actionSource = new TaskCompletionSource<int>();
        private readonly object _actionLock = new object();

        public object ActionResult => _actionResult;

        /// <summary>
        /// The delegate is invoked on the session loop, not the caller's thread, and completed =
        /// false keeps the session running; the Tuple overloads let the action decide.
        /// </summary>
        public void ExecuteAction(Func<object> action)
        {
            lock (_actionLock)
            {
                if (_action != null) throw new EnvironmentBusyException("The environment is busy with a deployment try again later");
                _action = token => Task.FromResult(Tuple.Create(action(), false));
                _actionSource.SetResult(0);
            }
        }

        public void ExecuteAction(Func<CancellationToken, object> action)
        {
            lock (_actionLock)
            {
                if (_action != null) throw new EnvironmentBusyException("The environment is busy with a deployment try again later");
                _action = token => Task.FromResult(Tuple.Create(action(token), false));
                _actionSource.SetResult(0);
            }
        }

        public void ExecuteAction(Func<Tuple<object, bool>> action)
        {
            lock (_actionLock)
            {
                if (_action != null) throw new EnvironmentBusyException("The environment is busy with a deployment try again later");
                _action = token => Task.FromResult(action());
                _actionSource.SetResult(0);
            }
        }

        public void ExecuteAction(Func<CancellationToken, Tuple<object, bool>> action)
        {
            lock (_actionLock)
            {
                if (_action != null) throw new EnvironmentBusyException("The environment is busy with a deployment try again later");
                _action = token => Task.FromResult(action(token));
                _actionSource.SetResult(0);
            }
        }

        public void ExecuteAction(Func<CancellationToken, Task<Tuple<object, bool>>> action)
        {
            lock (_actionLock)
            {
                if (_action != null) throw new EnvironmentBusyException("The environment is busy with a deployment try again later");
                // Stored as is; its task is awaited by the loop.
                _action = action;
                _actionSource.SetResult(0);
            }
        }

        public override void TaskComplete()
        {
            if (_tempFileSource != null)
            {
                try
                {
                    // Failures while clearing are ignored so that scope cleanup still runs.
                    _tempFileSource.Clear();
                }
                catch
                { }
                _tempFileSource = null;
            }

            if (_altScope != null)
            {
                // The scope is disposed while its UsingScope is active.
                using (_altScope.UsingScope)
                    _altScope.Dispose();
                _altScope = null;
            }
        }
    }
}
