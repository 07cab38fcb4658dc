/*
 * Registers a JSON serializer for Rebus. Its name resolver gives every type whose full name starts
 * with "Concorde.Messaging.Contracts" the fixed assembly name "Concorde.Messaging.Contracts"
 * together with its own full type name.
 */
namespace Umbraco.Deploy.Cloud.Messaging.Msmq
{
    using System;
    using Rebus.Config;
    using Rebus.Injection;
    using Rebus.Serialization;
    using Umbraco.Deploy.Cloud.Messaging.Serialization;

    internal static class JsonConfigurationExtensions
    {
        public static void UseJsonSerializer(this StandardConfigurer<ISerializer> configurer)
        {
            if (configurer == null)
            {
                throw new ArgumentNullException(nameof(configurer));
            }

            RegisterSerializer(configurer);
        }

        private static void RegisterSerializer(StandardConfigurer<ISerializer> configurer)
        {
            if (configurer == null)
            {
                throw new ArgumentNullException(nameof(configurer));
            }

            var serializer = new JsonSerializer();

            serializer.AddNameResolver(t =>
            {
                if (!t.FullName.StartsWith("Concorde.Messaging.Contracts"))
                {
                    // Returning null gives the type no descriptor from this resolver.
                    return null;
                }
                else
                {
                    return new TypeDescriptor("Concorde.Messaging.Contracts", t.FullName);
                }
            });

            // The single serializer instance built above is returned for every resolution.
            configurer.Register(c => serializer);
        }
    }
}
