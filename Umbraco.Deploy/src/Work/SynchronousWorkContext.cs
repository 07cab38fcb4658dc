/*
 * Work context for running an item inline: Touch always succeeds, TryDo runs the action
 * immediately and returns true, reports are dropped, and Items is created on first access.
 */
using System;
using System.Collections.Generic;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Work
{
    internal class SynchronousWorkContext : IWorkContext
    {
        private Dictionary<string, object> _items;

        public void Executing() { }

        public bool Touch()
        {
            return true;
        }

        public bool TryDo(Action action)
        {
            action();
            return true;
        }

        public void Report(string comment, int percent = -1, IEnumerable<SchemaMismatchException.MismatchDetails> mismatchList = null) {}

        public IDictionary<string, object> Items => _items ?? (_items = new Dictionary<string, object>());
    }
}
