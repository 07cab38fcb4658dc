// Stand-in for the host CMS: the configurations of the host and of its add-ons.
using System;
using System.Collections.Generic;
using Umbraco.Core.Composing;
using Umbraco.Core.Configuration.Grid;
using Umbraco.Core.Configuration.UmbracoSettings;

namespace Umbraco.Core.Configuration
{
    /// <summary>
    /// Holds configurations by type. A configuration is added as a factory, called on first request.
    /// </summary>
    public class Configs
    {
        private readonly Dictionary<Type, Lazy<object>> _configs = new Dictionary<Type, Lazy<object>>();
        private readonly Dictionary<Type, Action<IRegister>> _registerings = new Dictionary<Type, Action<IRegister>>();

        /// <summary>
        /// Adds a configuration, as a factory called on first request; replaces any configuration of that type.
        /// </summary>
        public void Add<TConfig>(Func<TConfig> configFactory)
            where TConfig : class
        {
            if (configFactory == null) throw new ArgumentNullException(nameof(configFactory));
            lock (_configs)
            {
                _configs[typeof(TConfig)] = new Lazy<object>(() => configFactory());
                _registerings[typeof(TConfig)] = register => register.Register(_ => GetConfig<TConfig>(), Lifetime.Singleton);
            }
        }

        /// <summary>
        /// Gets a configuration.
        /// </summary>
        /// <exception cref="InvalidOperationException">No configuration of that type was added.</exception>
        public TConfig GetConfig<TConfig>()
            where TConfig : class
        {
            Lazy<object> config;
            lock (_configs)
            {
                if (!_configs.TryGetValue(typeof(TConfig), out config))
                    throw new InvalidOperationException($"No configuration of type {typeof(TConfig).FullName} has been added.");
            }
            return (TConfig) config.Value;
        }

        /// <summary>
        /// Adds the configurations of the host: global settings, settings and grids.
        /// </summary>
        public void AddCoreConfigs()
        {
            Add<IGlobalSettings>(() => new GlobalSettings());
            Add<IUmbracoSettingsSection>(() => new UmbracoSettingsSection());
            Add<IGridConfig>(() => new GridConfig());
        }

        /// <summary>
        /// Registers every configuration with the container, as a singleton served by this object.
        /// </summary>
        public void RegisterWith(IRegister register)
        {
            List<Action<IRegister>> registerings;
            lock (_configs)
            {
                registerings = new List<Action<IRegister>>(_registerings.Values);
            }
            foreach (var registering in registerings)
                registering(register);
        }
    }
}
