/*
 * Runs each action in turn and catches any exception so that later actions still run. If at least
 * one action failed, a single AggregateException holding every collected failure is thrown once
 * all actions have run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Deploy.Core
{
    internal static class Aggregate
    {
        public static void Try(params Action[] actions)
        {
            Try(actions.ToList());
        }

        public static void Try(IEnumerable<Action> actions)
        {
            var exceptions = new List<Exception>();
            foreach (var action in actions)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    exceptions.Add(e);
                }
            }

            if (exceptions.Count > 0)
                throw new AggregateException("Some actions failed.", exceptions);
        }
    }
}
