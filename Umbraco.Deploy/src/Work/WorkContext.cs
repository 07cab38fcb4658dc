/*
 * Work context that forwards Executing, Touch, TryDo and Report to the WorkTask given at
 * construction, so a work item reaches its running task through this interface. Items is a
 * dictionary private to this context, created on first access and not held by the task.
 */
using System;
using System.Collections.Generic;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Work
{
    internal class WorkContext : IWorkContext
    {
        private readonly WorkTask _task;
        private Dictionary<string, object> _items;

        public WorkContext(WorkTask task)
        {
            _task = task;
        }

        public void Executing()
        {
            _task.Executing();
        }

        public bool Touch()
        {
            return _task.Touch();
        }

        public bool TryDo(Action action)
        {
            return _task.TryDo(action);
        }

        public void Report(string comment, int percent = -1, IEnumerable<SchemaMismatchException.MismatchDetails> mismatchList = null)
        {
            _task.Report(comment, percent, mismatchList);
        }

        public IDictionary<string, object> Items => _items ?? (_items = new Dictionary<string, object>());
    }
}
