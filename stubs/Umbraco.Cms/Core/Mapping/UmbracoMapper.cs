// Stand-in for the host CMS: maps objects of one type to another, by the maps that definitions declare.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Composing;

namespace Umbraco.Core.Mapping
{
    /// <summary>
    /// Declares maps on a mapper.
    /// </summary>
    public interface IMapDefinition
    {
        void DefineMaps(UmbracoMapper mapper);
    }

    /// <summary>
    /// The map definitions.
    /// </summary>
    public class MapDefinitionCollection : BuilderCollectionBase<IMapDefinition>
    {
        public MapDefinitionCollection(IEnumerable<IMapDefinition> items)
            : base(items)
        { }
    }

    /// <summary>
    /// Builds the map definitions.
    /// </summary>
    public class MapDefinitionCollectionBuilder : SetCollectionBuilderBase<MapDefinitionCollectionBuilder, MapDefinitionCollection, IMapDefinition>
    {
        protected override MapDefinitionCollectionBuilder This => this;
    }

    /// <summary>
    /// The context of a mapping, passed to the maps so that they can map nested objects.
    /// </summary>
    public class MapperContext
    {
        private readonly UmbracoMapper _mapper;
        private IDictionary<string, object> _items;

        public MapperContext(UmbracoMapper mapper)
        {
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        }

        /// <summary>
        /// Gets items shared by the maps of a mapping.
        /// </summary>
        public IDictionary<string, object> Items => _items ?? (_items = new Dictionary<string, object>());

        public TTarget Map<TTarget>(object source) => _mapper.Map<TTarget>(source, this);

        public TTarget Map<TSource, TTarget>(TSource source, TTarget target) => _mapper.Map(source, target, this);
    }

    /// <summary>
    /// Maps objects: each map is defined for a source type and a target type, by a constructor of the target
    /// and an action that fills the target. Collections are mapped item by item.
    /// </summary>
    public class UmbracoMapper
    {
        private readonly ConcurrentDictionary<(Type Source, Type Target), Func<object, MapperContext, object>> _ctors
            = new ConcurrentDictionary<(Type, Type), Func<object, MapperContext, object>>();
        private readonly ConcurrentDictionary<(Type Source, Type Target), Action<object, object, MapperContext>> _maps
            = new ConcurrentDictionary<(Type, Type), Action<object, object, MapperContext>>();

        public UmbracoMapper(MapDefinitionCollection profiles)
        {
            foreach (var profile in profiles ?? Enumerable.Empty<IMapDefinition>())
                profile.DefineMaps(this);
        }

        /// <summary>
        /// Defines a map from <typeparamref name="TSource"/> to <typeparamref name="TTarget"/>.
        /// </summary>
        public void Define<TSource, TTarget>(Func<TSource, MapperContext, TTarget> ctor, Action<TSource, TTarget, MapperContext> map)
        {
            if (ctor == null) throw new ArgumentNullException(nameof(ctor));
            var key = (typeof(TSource), typeof(TTarget));
            _ctors[key] = (source, context) => ctor((TSource) source, context);
            _maps[key] = map == null
                ? (Action<object, object, MapperContext>) ((source, target, context) => { })
                : (source, target, context) => map((TSource) source, (TTarget) target, context);
        }

        /// <summary>
        /// Maps a source object to a new target object.
        /// </summary>
        public TTarget Map<TTarget>(object source) => Map<TTarget>(source, new MapperContext(this));

        /// <summary>
        /// Maps a source object into an existing target object.
        /// </summary>
        public TTarget Map<TSource, TTarget>(TSource source, TTarget target) => Map(source, target, new MapperContext(this));

        internal TTarget Map<TTarget>(object source, MapperContext context)
        {
            if (source == null) return default;
            return (TTarget) Map(source, typeof(TTarget), context);
        }

        internal TTarget Map<TSource, TTarget>(TSource source, TTarget target, MapperContext context)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (target == null) throw new ArgumentNullException(nameof(target));
            var map = GetMap(source.GetType(), target.GetType(), _maps) ?? GetMap(source.GetType(), typeof(TTarget), _maps)
                ?? throw new InvalidOperationException($"Don't know how to map {source.GetType().FullName} to {typeof(TTarget).FullName}.");
            map(source, target, context);
            return target;
        }

        private object Map(object source, Type targetType, MapperContext context)
        {
            var ctor = GetMap(source.GetType(), targetType, _ctors);
            if (ctor != null)
            {
                var target = ctor(source, context);
                GetMap(source.GetType(), targetType, _maps)?.Invoke(source, target, context);
                return target;
            }

            // collections are mapped item by item
            var targetItemType = GetEnumerableItemType(targetType);
            if (targetItemType != null && source is IEnumerable items && !(source is string))
            {
                var list = (IList) Activator.CreateInstance(typeof(List<>).MakeGenericType(targetItemType));
                foreach (var item in items)
                    list.Add(item == null ? null : Map(item, targetItemType, context));
                if (targetType.IsArray)
                {
                    var array = Array.CreateInstance(targetItemType, list.Count);
                    list.CopyTo(array, 0);
                    return array;
                }
                return list;
            }

            throw new InvalidOperationException($"Don't know how to map {source.GetType().FullName} to {targetType.FullName}.");
        }

        private static T GetMap<T>(Type sourceType, Type targetType, ConcurrentDictionary<(Type Source, Type Target), T> maps)
            where T : class
        {
            if (maps.TryGetValue((sourceType, targetType), out var map)) return map;
            return maps.FirstOrDefault(x => x.Key.Target == targetType && x.Key.Source.IsAssignableFrom(sourceType)).Value;
        }

        private static Type GetEnumerableItemType(Type type)
        {
            if (type.IsArray) return type.GetElementType();
            if (type.IsGenericType)
            {
                var definition = type.GetGenericTypeDefinition();
                if (definition == typeof(IEnumerable<>) || definition == typeof(IList<>) || definition == typeof(List<>)
                    || definition == typeof(ICollection<>) || definition == typeof(IReadOnlyList<>) || definition == typeof(IReadOnlyCollection<>))
                    return type.GetGenericArguments()[0];
            }
            return null;
        }
    }
}
