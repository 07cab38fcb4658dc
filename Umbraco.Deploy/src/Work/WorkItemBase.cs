/*
 * Base for work items. It holds the progress and ownership values that reports read, a fixed
 * identifier, and the execution state (context, cancellation token, stopwatch) that Initialize
 * sets and TaskComplete clears, while subclasses supply ExecuteAsync.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Umbraco.Deploy.Work
{
    public abstract class WorkItemBase : IWorkItem
    {
        // available while it's executing (between Initialize and TaskComplete)
        protected CancellationToken Token;
        protected Stopwatch Timer;

        private string _comment;
        private int _percent;
        private string _ownerName;
        private string _ownerEmail;
        private int _workCount;
        private int _processCount;
        private double _duration;
        private Exception _exception;

        /// <summary>
        /// A fresh Guid per instance unless the testing constructor sets one; Abort(Guid) and
        /// progress snapshots match on this value.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();

        public WorkStatus Status { get; set; } = WorkStatus.New;

        public string EventTrigger { get; protected set; } = string.Empty;

        protected WorkItemBase()
        { }

        // for testing purposes
        protected WorkItemBase(Guid id)
        {
            Id = id;
        }

        /// <summary>
        /// Overrides should call this base so Context, Token and Timer are set before the work
        /// reads them; the stopwatch starts here, so Timer measures from initialization.
        /// </summary>
        protected virtual void Initialize(IWorkContext context, CancellationToken token)
        {
            Context = context;
            Token = token;
            Timer = Stopwatch.StartNew();
        }

        public string Comment
        {
            get => _comment;
            set => _comment = value;
        }

        public string OwnerName
        {
            get => _ownerName;
            set => _ownerName = value;
        }

        public string OwnerEmail
        {
            get => _ownerEmail;
            set => _ownerEmail = value;
        }

        public int Percent
        {
            get => _percent;
            set => _percent = value;
        }

        public int WorkCount
        {
            get => _workCount;
            set => _workCount = value;
        }

        public int ProcessCount
        {
            get => _processCount;
            set => _processCount = value;
        }

        public double Duration
        {
            get => _duration;
            set => _duration = value;
        }

        public Exception Exception
        {
            get => _exception;
            set => _exception = value;
        }

        public abstract Task ExecuteAsync(IWorkContext context, CancellationToken token);

        /// <summary>
        /// Resets only the execution state; reported values such as Status, Percent and Exception
        /// stay in place for later reads.
        /// </summary>
        public virtual void TaskComplete()
        {
            Context = null;
            Token = CancellationToken.None;
            Timer = null;
        }

        /// <summary>
        /// Only Initialize and TaskComplete assign it, so it is null before the work starts and
        /// after TaskComplete.
        /// </summary>
        public virtual IWorkContext Context { get; private set; }

        public bool ShouldDeploySchemaFiles { get; set; }
    }
}
