// Stand-in for the host CMS: runs background tasks one after another.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using Umbraco.Core.Events;
using Umbraco.Core.Logging;

namespace Umbraco.Web.Scheduling
{
    /// <summary>
    /// Runs the tasks added to it on a background worker, one after another, in the order they
    /// were added. Each task runs with an <see cref="HttpContext"/> of its own inside the hosted
    /// application, so that paths can be mapped in it.
    /// </summary>
    public class BackgroundTaskRunner<T> : IRegisteredObject, IDisposable
        where T : class, IBackgroundTask
    {
        // the key under which the hosting runtime keeps HttpContext.Current in the call context;
        // set as logical data, the context follows the task's awaits onto other threads
        private const string HttpContextCallContextKey = "c";

        private readonly string _name;
        private readonly BackgroundTaskRunnerOptions _options;
        private readonly ILogger _logger;
        private readonly object _locker = new object();
        private readonly Queue<T> _tasks = new Queue<T>();
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
        private readonly CancellationTokenSource _shutdownTokenSource = new CancellationTokenSource();
        private Task _worker;
        private CancellationTokenSource _currentTokenSource;
        private bool _accepting = true;
        private bool _registered;

        /// <summary>
        /// Occurs when a task threw an exception.
        /// </summary>
        public event TypedEventHandler<BackgroundTaskRunner<T>, TaskEventArgs<T>> TaskError;

        /// <summary>
        /// Occurs when a task has ended, whether it succeeded, failed or was cancelled.
        /// </summary>
        public event TypedEventHandler<BackgroundTaskRunner<T>, TaskEventArgs<T>> TaskCompleted;

        public BackgroundTaskRunner(BackgroundTaskRunnerOptions options, ILogger logger)
            : this(typeof(T).FullName.Replace("+", "."), options, logger, null)
        { }

        public BackgroundTaskRunner(string name, BackgroundTaskRunnerOptions options, ILogger logger)
            : this(name, options, logger, null)
        { }

        public BackgroundTaskRunner(BackgroundTaskRunnerOptions options, ILogger logger, MainDomHook hook)
            : this(typeof(T).FullName.Replace("+", "."), options, logger, hook)
        { }

        public BackgroundTaskRunner(string name, BackgroundTaskRunnerOptions options, ILogger logger, MainDomHook hook)
        {
            _name = name;
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _logger = logger;

            if (options.Hosted && HostingEnvironment.IsHosted)
            {
                HostingEnvironment.RegisterObject(this);
                _registered = true;
            }

            // with a hook, the runner accepts tasks only while this domain holds the main domain,
            // and stops when the main domain is released
            if (hook != null && hook.Register(this) == false)
            {
                _logger?.Debug<BackgroundTaskRunner<T>>("Runner {Name} does not hold the main domain and accepts no task.", _name);
                lock (_locker)
                {
                    _accepting = false;
                }
            }
        }

        /// <summary>
        /// Adds a task to the queue; throws when the runner does not accept tasks.
        /// </summary>
        public void Add(T task)
        {
            if (TryAdd(task) == false)
                throw new InvalidOperationException("The task runner " + _name + " does not accept tasks.");
        }

        /// <summary>
        /// Adds a task to the queue and starts the worker if needed; returns false when the runner
        /// does not accept tasks.
        /// </summary>
        public bool TryAdd(T task)
        {
            if (task == null) throw new ArgumentNullException(nameof(task));

            lock (_locker)
            {
                if (_accepting == false)
                    return false;

                _tasks.Enqueue(task);
                _signal.Release();
                StartWorkerLocked();
                return true;
            }
        }

        /// <summary>
        /// Starts the worker, if tasks are waiting (or the runner is kept alive) and it is not running.
        /// </summary>
        public void StartUp()
        {
            lock (_locker)
            {
                StartWorkerLocked();
            }
        }

        /// <summary>
        /// Cancels the task that is running, if any: its cancellation token is signalled.
        /// </summary>
        public void CancelCurrentBackgroundTask()
        {
            lock (_locker)
            {
                _currentTokenSource?.Cancel();
            }
        }

        /// <summary>
        /// Stops accepting tasks. With <paramref name="force"/>, the waiting tasks are dropped and the
        /// running task is cancelled; otherwise the waiting tasks still run. With
        /// <paramref name="wait"/>, returns once the worker has ended.
        /// </summary>
        public void Shutdown(bool force, bool wait)
        {
            Task worker;
            lock (_locker)
            {
                _accepting = false;
                if (force)
                {
                    while (_tasks.Count > 0)
                        _tasks.Dequeue().Dispose();
                    _currentTokenSource?.Cancel();
                    _shutdownTokenSource.Cancel();
                }

                // wakes a kept-alive worker so that it sees the queue is closed
                _signal.Release();
                worker = _worker;
            }

            if (worker == null)
            {
                Unregister();
                return;
            }

            if (wait)
            {
                try
                {
                    worker.Wait();
                }
                catch (AggregateException)
                {
                    // the worker logs what it runs; nothing more to do here
                }
                Unregister();
            }
            else
            {
                worker.ContinueWith(_ => Unregister(), TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Called by the hosting environment when the application shuts down.
        /// </summary>
        public void Stop(bool immediate)
        {
            Shutdown(immediate, false);
        }

        /// <summary>
        /// Stops accepting tasks; the tasks already added still run.
        /// </summary>
        public void Dispose()
        {
            Shutdown(false, false);
        }

        private void StartWorkerLocked()
        {
            if (_worker != null)
                return;
            if (_tasks.Count == 0 && (_options.KeepAlive == false || _accepting == false))
                return;

            var creationOptions = _options.LongRunning ? TaskCreationOptions.LongRunning : TaskCreationOptions.None;
            _worker = Task.Factory.StartNew(Work, CancellationToken.None, creationOptions, TaskScheduler.Default);
        }

        private void Work()
        {
            while (true)
            {
                T task = null;
                lock (_locker)
                {
                    if (_tasks.Count > 0)
                    {
                        task = _tasks.Dequeue();
                        _currentTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_shutdownTokenSource.Token);
                    }
                    else if (_options.KeepAlive == false || _accepting == false)
                    {
                        _worker = null;
                        return;
                    }
                }

                if (task == null)
                {
                    // kept alive: wait for a task to be added, or for the shutdown
                    _signal.Wait();
                    continue;
                }

                RunTask(task, _currentTokenSource.Token);

                lock (_locker)
                {
                    _currentTokenSource.Dispose();
                    _currentTokenSource = null;
                }
            }
        }

        private void RunTask(T task, CancellationToken token)
        {
            Exception error = null;
            var httpContext = CreateHttpContext();
            try
            {
                if (httpContext != null)
                {
                    HttpContext.Current = httpContext;
                    CallContext.LogicalSetData(HttpContextCallContextKey, httpContext);
                }

                if (task.IsAsync)
                    task.RunAsync(token).GetAwaiter().GetResult();
                else
                    task.Run();
            }
            catch (Exception exception)
            {
                error = exception;
            }
            finally
            {
                if (httpContext != null)
                {
                    CallContext.FreeNamedDataSlot(HttpContextCallContextKey);
                    HttpContext.Current = null;
                }
            }

            if (error != null)
            {
                if (error is OperationCanceledException && token.IsCancellationRequested)
                    _logger?.Warn<BackgroundTaskRunner<T>>("A task of runner {Name} was cancelled.", _name);
                else
                    _logger?.Error<BackgroundTaskRunner<T>>(error, "A task of runner {Name} failed.", _name);
                Raise(TaskError, new TaskEventArgs<T>(task, error));
            }

            Raise(TaskCompleted, new TaskEventArgs<T>(task, error));

            try
            {
                task.Dispose();
            }
            catch (Exception exception)
            {
                _logger?.Error<BackgroundTaskRunner<T>>(exception, "A task of runner {Name} failed to dispose.", _name);
            }
        }

        private void Raise(TypedEventHandler<BackgroundTaskRunner<T>, TaskEventArgs<T>> handler, TaskEventArgs<T> args)
        {
            if (handler == null)
                return;
            try
            {
                handler(this, args);
            }
            catch (Exception exception)
            {
                _logger?.Error<BackgroundTaskRunner<T>>(exception, "A task event handler of runner {Name} failed.", _name);
            }
        }

        /// <summary>
        /// Creates a request-less HttpContext inside the hosted application (none outside it).
        /// </summary>
        private static HttpContext CreateHttpContext()
        {
            if (HostingEnvironment.IsHosted == false)
                return null;
            try
            {
                return new HttpContext(new SimpleWorkerRequest("", "", TextWriter.Null));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void Unregister()
        {
            lock (_locker)
            {
                if (_registered == false)
                    return;
                _registered = false;
            }
            HostingEnvironment.UnregisterObject(this);
        }

        /// <summary>
        /// Ties a runner to the main domain: it accepts tasks only while this application domain
        /// holds the main domain, and is shut down when the main domain is released.
        /// </summary>
        public class MainDomHook
        {
            private readonly IMainDom _mainDom;
            private readonly Action _install;
            private readonly Action _release;

            /// <param name="mainDom">The main domain.</param>
            /// <param name="install">Runs when the main domain is acquired.</param>
            /// <param name="release">Runs when the main domain is released, before the runner shuts down.</param>
            public MainDomHook(IMainDom mainDom, Action install, Action release)
            {
                _mainDom = mainDom ?? throw new ArgumentNullException(nameof(mainDom));
                _install = install;
                _release = release;
            }

            internal bool Register(BackgroundTaskRunner<T> runner)
            {
                return _mainDom.Register(
                    () => _install?.Invoke(),
                    () =>
                    {
                        _release?.Invoke();
                        runner.Shutdown(true, false);
                    });
            }
        }
    }
}
