// Stand-in for the host CMS: hooks that code run before the runtime boots adds to the runtime's start.
using System;
using System.Collections.Generic;
using Umbraco.Core.Cache;
using Umbraco.Core.Composing;
using Umbraco.Core.Logging;
using Umbraco.Core.Persistence;

namespace Umbraco.Core
{
    /// <summary>
    /// Keeps the actions to run when the runtime boots and when its essentials (composition, caches, type
    /// loader, database factory) exist. The runtime runs them, in the order they were added.
    /// </summary>
    public static class RuntimeOptions
    {
        private static readonly List<Action<IProfilingLogger>> BootActions = new List<Action<IProfilingLogger>>();
        private static readonly List<Action<Composition, AppCaches, TypeLoader, IUmbracoDatabaseFactory>> EssentialsActions
            = new List<Action<Composition, AppCaches, TypeLoader, IUmbracoDatabaseFactory>>();

        /// <summary>
        /// Adds an action to run when the runtime boots, before anything is composed.
        /// </summary>
        public static void OnRuntimeBoot(Action<IProfilingLogger> action) => BootActions.Add(action);

        /// <summary>
        /// Adds an action to run once the runtime essentials exist, before the composers compose.
        /// </summary>
        public static void OnRuntimeEssentials(Action<Composition, AppCaches, TypeLoader, IUmbracoDatabaseFactory> action)
            => EssentialsActions.Add(action);

        /// <summary>
        /// Runs the boot actions (called by the runtime).
        /// </summary>
        public static void DoRuntimeBoot(IProfilingLogger logger)
        {
            foreach (var action in BootActions)
                action(logger);
        }

        /// <summary>
        /// Runs the essentials actions (called by the runtime).
        /// </summary>
        public static void DoRuntimeEssentials(Composition composition, AppCaches appCaches, TypeLoader typeLoader, IUmbracoDatabaseFactory databaseFactory)
        {
            foreach (var action in EssentialsActions)
                action(composition, appCaches, typeLoader, databaseFactory);
        }
    }
}
