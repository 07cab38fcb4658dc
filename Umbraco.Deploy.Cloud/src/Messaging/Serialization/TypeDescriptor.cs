/*
 * Holds an assembly name and a type name, both required to be non-null and fixed after
 * construction. Empty strings are accepted.
 */
using System;

namespace Umbraco.Deploy.Cloud.Messaging.Serialization
{
    public class TypeDescriptor
    {
        public TypeDescriptor(string assemblyName, string typeName)
        {
            if (assemblyName == null) throw new ArgumentNullException("assemblyName");
            if (typeName == null) throw new ArgumentNullException("typeName");

            AssemblyName = assemblyName;
            TypeName = typeName;
        }

        public string AssemblyName { get; private set; }
        public string TypeName { get; private set; }
    }
}
