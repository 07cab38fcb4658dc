// Stand-in for the host CMS: finds types in the assemblies that the runtime scans.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Umbraco.Core.Composing
{
    /// <summary>
    /// Finds the concrete types of the scanned assemblies (the add-on's and the host's), leaving out the types
    /// marked with <see cref="HideFromTypeFinderAttribute"/>.
    /// </summary>
    public class TypeLoader
    {
        private readonly Type[] _types;

        public TypeLoader(IEnumerable<Assembly> assemblies)
        {
            Assemblies = assemblies.Distinct().ToArray();
            _types = Assemblies.SelectMany(GetLoadableTypes).ToArray();
        }

        public IReadOnlyList<Assembly> Assemblies { get; }

        /// <summary>
        /// Gets the public and internal concrete types that are of type <typeparamref name="T"/>.
        /// </summary>
        public IEnumerable<Type> GetTypes<T>()
            => _types.Where(x => typeof(T).IsAssignableFrom(x)
                && x.IsClass && !x.IsAbstract && !x.ContainsGenericParameters
                && !x.IsDefined(typeof(HideFromTypeFinderAttribute), false));

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(x => x != null);
            }
        }
    }
}
