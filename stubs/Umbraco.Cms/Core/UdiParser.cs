// Stand-in for the host CMS: parses udis, knowing the kind of udi of each entity type.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Umbraco.Core
{
    /// <summary>
    /// Parses udis. Knows the host's entity types, and learns the others from the
    /// <see cref="UdiDefinitionAttribute"/>s of the loaded assemblies.
    /// </summary>
    public static class UdiParser
    {
        private const string Prefix = "umb://";
        private static readonly ConcurrentDictionary<string, UdiType> UdiTypes = new ConcurrentDictionary<string, UdiType>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<Assembly> ScannedAssemblies = new HashSet<Assembly>();

        static UdiParser()
        {
            foreach (var entityType in Constants.UdiEntityType.GuidTypes) UdiTypes[entityType] = UdiType.GuidUdi;
            foreach (var entityType in Constants.UdiEntityType.StringTypes) UdiTypes[entityType] = UdiType.StringUdi;
        }

        /// <summary>
        /// Gets the kind of udi of an entity type, or Unknown.
        /// </summary>
        public static UdiType GetUdiType(string entityType)
        {
            if (entityType == null) return UdiType.Unknown;
            if (UdiTypes.TryGetValue(entityType, out var udiType)) return udiType;
            ScanAssemblies();
            return UdiTypes.TryGetValue(entityType, out udiType) ? udiType : UdiType.Unknown;
        }

        public static Udi Parse(string s) => Parse(s, UdiType.Unknown);

        public static bool TryParse(string s, out Udi udi) => TryParse(s, UdiType.Unknown, out udi);

        internal static Udi Parse(string s, UdiType expected)
        {
            if (!TryParse(s, expected, out var udi, out var error)) throw new FormatException(error);
            return udi;
        }

        internal static bool TryParse(string s, UdiType expected, out Udi udi) => TryParse(s, expected, out udi, out _);

        private static bool TryParse(string s, UdiType expected, out Udi udi, out string error)
        {
            udi = null;
            error = null;
            if (s == null || !s.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                error = $"String \"{s}\" is not a valid udi.";
                return false;
            }

            var rest = s.Substring(Prefix.Length);
            var pos = rest.IndexOf('/');
            var entityType = pos < 0 ? rest : rest.Substring(0, pos);
            var id = pos < 0 ? string.Empty : rest.Substring(pos + 1);
            if (entityType.Length == 0)
            {
                error = $"String \"{s}\" is not a valid udi (no entity type).";
                return false;
            }

            var udiType = GetUdiType(entityType);
            // An entity type that is neither known nor declared by an attribute gets a kind here
            // (the expected kind, else guid when the id is 32 hex digits, else string), whereas
            // Umbraco's parser fails on an entity type it does not know.
            if (udiType == UdiType.Unknown)
                udiType = expected != UdiType.Unknown ? expected : (Guid.TryParseExact(id, "N", out _) ? UdiType.GuidUdi : UdiType.StringUdi);
            else if (expected != UdiType.Unknown && expected != udiType)
            {
                error = $"Entity type \"{entityType}\" does not have {expected}s.";
                return false;
            }

            if (udiType == UdiType.GuidUdi)
            {
                Guid guid;
                if (id.Length == 0) guid = Guid.Empty;
                else if (!Guid.TryParse(id, out guid))
                {
                    error = $"String \"{s}\" is not a valid guid udi.";
                    return false;
                }
                udi = new GuidUdi(entityType, guid);
                return true;
            }

            udi = new StringUdi(entityType, StringUdi.UnescapeId(id.TrimEnd('/')));
            return true;
        }

        // learns the entity types declared by the UdiDefinition attributes of the loaded assemblies
        private static void ScanAssemblies()
        {
            var self = typeof(UdiParser).Assembly;
            var selfName = self.GetName().Name;
            lock (ScannedAssemblies)
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!ScannedAssemblies.Add(assembly)) continue;
                    if (assembly != self && assembly.GetReferencedAssemblies().All(x => x.Name != selfName)) continue;

                    Type[] types;
                    try
                    {
                        types = assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        types = e.Types.Where(x => x != null).ToArray();
                    }

                    foreach (var type in types)
                    {
                        IEnumerable<UdiDefinitionAttribute> attributes;
                        try
                        {
                            attributes = type.GetCustomAttributes<UdiDefinitionAttribute>(false);
                        }
                        catch
                        {
                            continue;
                        }
                        foreach (var attribute in attributes)
                            UdiTypes.TryAdd(attribute.EntityType, attribute.UdiType);
                    }
                }
            }
        }
    }
}
