// Stand-in for the host CMS: filters composers by runtime level and orders them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Umbraco.Core;
using Umbraco.Core.Composing;

namespace Umbraco.Web.Runtime
{
    /// <summary>
    /// Orders composers by their <see cref="ComposeAfterAttribute"/> and <see cref="ComposeBeforeAttribute"/>. An
    /// attribute naming an interface orders the composer against every composer that implements it; one naming a
    /// composer type that is not composed has no effect. Without a constraint, host (core) composers come before the
    /// others, and then the order of the type names holds.
    /// </summary>
    public static class ComposerSorter
    {
        public static IReadOnlyList<Type> Sort(IEnumerable<Type> composerTypes, RuntimeLevel level)
        {
            var types = composerTypes
                .Where(x => IsComposedAt(x, level))
                .OrderBy(x => typeof(ICoreComposer).IsAssignableFrom(x) ? 0 : 1)
                .ThenBy(x => x.FullName, StringComparer.Ordinal)
                .ToList();

            // edges: key must come before each of its values
            var before = types.ToDictionary(x => x, x => new HashSet<Type>());
            foreach (var type in types)
            {
                foreach (var after in type.GetCustomAttributes<ComposeAfterAttribute>())
                    foreach (var required in Matching(types, after.RequiredType, type))
                        before[required].Add(type);
                foreach (var beforeAttribute in type.GetCustomAttributes<ComposeBeforeAttribute>())
                    foreach (var requiring in Matching(types, beforeAttribute.RequiringType, type))
                        before[type].Add(requiring);
            }

            var incoming = types.ToDictionary(x => x, x => 0);
            foreach (var targets in before.Values)
                foreach (var target in targets)
                    incoming[target]++;

            var sorted = new List<Type>();
            var remaining = new List<Type>(types);
            while (remaining.Count > 0)
            {
                var next = remaining.FirstOrDefault(x => incoming[x] == 0);
                if (next == null)
                    throw new InvalidOperationException("The composers cannot be ordered, their ComposeAfter/ComposeBefore attributes make a cycle: "
                        + string.Join(", ", remaining.Select(x => x.FullName)) + ".");
                remaining.Remove(next);
                sorted.Add(next);
                foreach (var target in before[next])
                    incoming[target]--;
            }

            return sorted;
        }

        private static bool IsComposedAt(Type type, RuntimeLevel level)
        {
            var attribute = type.GetCustomAttribute<RuntimeLevelAttribute>(true);
            return attribute == null || (attribute.MinLevel <= level && level <= attribute.MaxLevel);
        }

        private static IEnumerable<Type> Matching(IEnumerable<Type> types, Type target, Type self)
        {
            if (target.IsInterface)
                return types.Where(x => x != self && target.IsAssignableFrom(x));
            return types.Where(x => x == target && x != self);
        }
    }
}
