/*
 * Runs a deployment session as a long-lived work item that executes caller-supplied actions one at
 * a time on its own loop. The ExecuteAction overloads store a single pending delegate under
 * _actionLock and signal a TaskCompletionSource. ExecuteAsync awaits that signal, runs the
 * delegate, records its result or exception, and installs a fresh source for the next action.
 * Callers poll WaitIdle and read ActionResult. The loop ends when an action reports completion,
 * when Complete installs a finishing action, or on cancellation; TaskComplete then clears
 * temporary files and disposes the database scope.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Environments.Http;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Work;

namespace Umbraco.Deploy.WorkItems
{
    public class SessionWorkItem : WorkItemBase
    {
        private readonly DatabaseContext _databaseContext;
        private IWorkContext _context;
        private TempFileSource _tempFileSource;
        private UploadFilesReceiver _filesReceiver;
        /// <summary>
        /// Database scope for the whole session. ExecuteAsync creates it only when a
        /// DatabaseContext was supplied, and Complete and TaskComplete dispose it and set it to
        /// null.
        /// </summary>
        private AltScope _altScope;

        /// <summary>
        /// The single pending action. It is non-null from the moment ExecuteAction accepts it until
        /// the loop has finished running it; ExecuteAction uses this to detect a busy session and
        /// WaitIdle uses it to detect a session that is not idle. The bool in the returned tuple
        /// tells the loop to stop after this action.
        /// </summary>
        private Func<CancellationToken, Task<Tuple<object, bool>>> _action;
        private Exception _actionException;
        private object _actionResult;
        /// <summary>
        /// Created up front so that actions queued before ExecuteAsync starts can already signal
        /// it. It is replaced after each action and set to null once a completing action has run.
        /// </summary>
        private TaskCompletionSource<int> _actionSource = new TaskCompletionSource<int>();
        private readonly object _actionLock = new object();

        public SessionWorkItem(DatabaseContext databaseContext)
        {
            _databaseContext = databaseContext;
        }

        // for tests only
        internal SessionWorkItem()
        { }

        public SessionWorkItem(DatabaseContext databaseContext, Guid id)
            : base(id)
        {
            _databaseContext = databaseContext;
        }

        public override IWorkContext Context => _context;

        public IDisposable UsingScope => _altScope.UsingScope;

        /// <summary>
        /// Created lazily for the session Id. The cast in FilesReceiver relies on this property
        /// always producing a TempFileSource.
        /// </summary>
        public IFileSource TempFileSource => _tempFileSource ?? (_tempFileSource = new TempFileSource(Id));

        internal UploadFilesReceiver FilesReceiver => _filesReceiver ?? (_filesReceiver = new UploadFilesReceiver((TempFileSource) TempFileSource));

        /// <summary>
        /// Returns false when ExecuteAsync has not yet assigned a context.
        /// </summary>
        public bool Touch()
        {
            return _context?.Touch() ?? false;
        }

        /// <summary>
        /// Runs Complete on the execution loop instead of the caller's thread, inside UsingScope.
        /// If committing fails, Complete(false) still disposes the scope, and the original
        /// exception is stored so that the next WaitIdle rethrows it. The action returns true as
        /// its second item, so the loop stops after it.
        /// </summary>
        public void ExecuteCompleteAction()
        {
            ExecuteAction(() =>
            {
                try
                {
                    using (UsingScope)
                    {
                        try
                        {
                            Complete();
                        }
                        catch
                        {
                            try
                            {
                                Complete(false);
                            }
                            catch
                            { /* bah */ }
                            throw;
                        }
                    }
                }
                catch (Exception e)
                {
                    _actionException = e;
                }
                return Tuple.Create<object, bool>(null, true);
            });
        }

        /// <summary>
        /// Commits the session scope when success is true, and throws if the scope will not
        /// complete; the scope is disposed in either case. Returns false when there is no context
        /// yet.
        /// </summary>
        public bool Complete(bool success = true)
        {
            return _context?.TryDo(() =>
            {
                try
                {
                    if (success && _altScope != null)
                    {
                        var complete = _altScope.Complete();
                        _altScope.Dispose();
                        _altScope = null;
                        if (complete == false) throw new InvalidOperationException("Failed to complete the session because its scope would not complete.");
                    }
                }
                finally
                {
                    try
                    {
                        if (_altScope != null)
                        {
                            _altScope.Dispose();
                            _altScope = null;
                        }
                    }
                    finally
                    {
                        // make sure the execution loop completes
                        lock (_actionLock)
                        {
                            // When no action is pending, a finishing action is installed and
                            // signalled so that the loop in ExecuteAsync wakes and exits. When
                            // Complete runs from inside an action, _action is still set, so
                            // nothing is installed and the loop stops on that action's own result,
                            // as with ExecuteCompleteAction.
                            if (_action == null)
                            {
                                _action = token => Task.FromResult(Tuple.Create<object, bool>(null, true));
                                _actionSource.SetResult(0);
                            }
                        }
                    }
                }
            }) ?? false;
        }

        /// <summary>
        /// Owns the execution loop for the session's lifetime. Each pass waits for a signal, runs
        /// the one pending action, then resets state under the lock so that a new action can be
        /// accepted.
        /// </summary>
        public override async Task ExecuteAsync(IWorkContext context, CancellationToken token)
        {
            _context = context;

            // _databaseContext can be null in tests, in which case no transaction is used
            if (_databaseContext != null)
                _altScope = new AltScope(_databaseContext);

            // ExecuteAcions can throw, and ExecuteSessionHandler *must* catch + call Abort
            // to cancel all further actions. However, if an action's task is cancelled,
            // there is nothing we can do since we cannot cancel a TaskCompletionSource - so
            // we create a callback that will throw - so all actions will throw & get cancelled.
            token.Register(() =>
            {
                lock (_actionLock)
                {
                    // If the source has not completed yet, cancelling it makes the await in the
                    // loop throw, which ends ExecuteAsync. If it has already completed, the
                    // IsCancellationRequested check after the await stops the loop instead.
                    _actionSource?.TrySetCanceled();
                }
            });

            context.Executing();

            do
            {
                await _actionSource.Task.ConfigureAwait(false);
                if (token.IsCancellationRequested)
                    break;

                Touch(); // keep session fresh and tidy while running

                try
                {
                    Tuple<object, bool> t;
                    bool complete;

                    // reset exception state
                    lock (_actionLock)
                        _actionException = null;

                    // An exception from the action, whether thrown synchronously or from its task,
                    // lands in the catch below.
                    t = await _action(token);
                    complete = t.Item2;

                    // if we're not *completing* the session, allocate a new source
                    lock (_actionLock)
                    {
                        _actionResult = t.Item1;
                        _action = null;
                        // A null source after a completing action means no further action can be
                        // signalled.
                        _actionSource = complete ? null : new TaskCompletionSource<int>();
                    }

                    if (complete)
                        break;
                }
                catch (Exception e)
                {
                    // The failure is kept for WaitIdle, and a fresh source is installed so the
                    // session stays usable for the next action.
                    lock (_actionLock)
                    {
                        _actionException = e;
                        _actionResult = null;
                        _action = null;
                        _actionSource = new TaskCompletionSource<int>();
                    }
                }
            } while (!token.IsCancellationRequested); // loop until the work item is completed, or until cancelled
        }

        /// <summary>
        /// Returns false while an action is pending or running. Otherwise it rethrows the last
        /// action's exception with its original stack trace, or returns true. The exception is not
        /// cleared here, so repeated calls keep rethrowing it until the next action runs.
        /// </summary>
        public bool WaitIdle()
        {
            lock (_actionLock)
            {
                if (_action != null) return false;

                // if the last action threw, re-throw the captured exception
                if (_actionException != null)
                    ExceptionDispatchInfo.Capture(_actionException).Throw();
            }
            return true;
        }

        /// <summary>
        /// Holds the value returned by the most recent action; it is null after an action that
        /// failed.
        /// </summary>
        public object ActionResult
        {
            get { return _actionResult; }
        }

        /// <summary>
        /// Overloads that return a plain object always report false for completion, so the session
        /// keeps running; the tuple overloads let the caller end it. Each overload throws
        /// EnvironmentBusyException while an action is still pending.
        /// </summary>
        public void ExecuteAction(Func<object> action)
        {
            lock (_actionLock)
            {
                if (_action != null)
                    throw new EnvironmentBusyException("The environment is busy with a deployment try again later");

                _action = token =>
                {
                    return Task.FromResult(Tuple.Create(action(), false));
                };
                _actionSource.SetResult(0);
            }
        }

        public void ExecuteAction(Func<CancellationToken, object> action)
        {
            lock (_actionLock)
            {
                if (_action != null)
                    throw new EnvironmentBusyException("The environment is busy with a deployment try again later");

                _action = token =>
                {
                    return Task.FromResult(Tuple.Create(action(token), false));
                };
                _actionSource.SetResult(0);
            }
        }

        /// <summary>
        /// The caller's tuple decides whether the loop stops after this action.
        /// </summary>
        public void ExecuteAction(Func<Tuple<object, bool>> action)
        {
            lock (_actionLock)
            {
                if (_action != null)
                    throw new EnvironmentBusyException("The environment is busy with a deployment try again later");

                _action = token =>
                {
                    return Task.FromResult(action());
                };
                _actionSource.SetResult(0);
            }
        }

        public void ExecuteAction(Func<CancellationToken, Tuple<object, bool>> action)
        {
            lock (_actionLock)
            {
                if (_action != null)
                    throw new EnvironmentBusyException("The environment is busy with a deployment try again later");

                _action = token =>
                {
                    return Task.FromResult(action(token));
                };
                _actionSource.SetResult(0);
            }
        }

        /// <summary>
        /// The asynchronous delegate is stored as is and receives the loop's cancellation token
        /// directly.
        /// </summary>
        public void ExecuteAction(Func<CancellationToken, Task<Tuple<object, bool>>> action)
        {
            lock (_actionLock)
            {
                if (_action != null)
                    throw new EnvironmentBusyException("The environment is busy with a deployment try again later");

                _action = action;
                _actionSource.SetResult(0);
            }
        }

        /// <summary>
        /// Clears the temporary files, ignoring any failure, and disposes a scope that is still
        /// open after entering its UsingScope.
        /// </summary>
        public override void TaskComplete()
        {
            if (_tempFileSource != null)
            {
                try
                {
                    _tempFileSource.Clear();
                }
                catch
                { /* bah */ }
                _tempFileSource = null;
            }

            if (_altScope != null)
            {
                using(_altScope.UsingScope)
                    _altScope.Dispose();
                _altScope = null;
            }
        }
    }
}
