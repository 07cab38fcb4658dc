/*
 * Extends Newtonsoft's default binder with caller-supplied resolvers for both directions: type to
 * name when type information is written, and name to type when it is read. Resolvers run in the
 * order they were added and the first non-null result wins. The default binder handles anything
 * that no resolver resolves.
 */
namespace Umbraco.Deploy.Cloud.Messaging.Serialization
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json.Serialization;

    internal class NonDefaultSerializationBinder : DefaultSerializationBinder
    {
        private readonly List<Func<Type, TypeDescriptor>> nameResolvers = new List<Func<Type, TypeDescriptor>>();
        private readonly List<Func<TypeDescriptor, Type>> typeResolvers = new List<Func<TypeDescriptor, Type>>();


        public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            foreach (var resolver in nameResolvers)
            {
                var typeInfo = resolver(serializedType);
                if (typeInfo != null)
                {
                    assemblyName = typeInfo.AssemblyName;
                    typeName = typeInfo.TypeName;
                    return;
                }
            }

            // Reached when no resolver matched or none was added, so the default
            // assembly-qualified naming applies.
            base.BindToName(serializedType, out assemblyName, out typeName);
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            if (assemblyName == null)
            {
                return base.BindToType(assemblyName, typeName);
            }

            foreach (var resolver in typeResolvers)
            {
                // A TypeDescriptor is built only once a type resolver exists. A null assemblyName
                // goes straight to the default binder above, since the constructor does not accept it.
                var name = new TypeDescriptor(assemblyName, typeName);
                // Each resolver receives the same assembly and type names, wrapped in a fresh
                // descriptor.
                var type = resolver(name);
                if (type != null)
                {
                    return type;
                }
            }

            return base.BindToType(assemblyName, typeName);
        }

        /// <summary>
        /// Name resolvers feed BindToName and are tried after any resolvers added earlier.
        /// </summary>
        public void Add(Func<Type, TypeDescriptor> resolve)
        {
            nameResolvers.Add(resolve);
        }

        /// <summary>
        /// Type resolvers feed BindToType and are consulted only when the assembly name is not
        /// null.
        /// </summary>
        public void Add(Func<TypeDescriptor, Type> resolve)
        {
            typeResolvers.Add(resolve);
        }
    }
}
