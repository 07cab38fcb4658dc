// Stand-in for the host CMS: the builders of the collections that composers fill.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Core.Composing
{
    /// <summary>
    /// A builder that registers its collection with the container.
    /// </summary>
    public interface ICollectionBuilder
    {
        void RegisterWith(IRegister register);
    }

    /// <summary>
    /// Builds a collection of items of type <typeparamref name="TItem"/>: the item types are configured while
    /// composing; at <see cref="RegisterWith"/> they are registered, and the collection is created once, from the
    /// container, when it is first asked for.
    /// </summary>
    public abstract class CollectionBuilderBase<TBuilder, TCollection, TItem> : ICollectionBuilder
        where TBuilder : CollectionBuilderBase<TBuilder, TCollection, TItem>
        where TCollection : class, IEnumerable<TItem>
    {
        private readonly List<Type> _types = new List<Type>();
        private Type[] _registeredTypes;

        /// <summary>
        /// The builder itself, typed, for chained calls.
        /// </summary>
        protected abstract TBuilder This { get; }

        /// <summary>
        /// The lifetime of the collection.
        /// </summary>
        protected virtual Lifetime CollectionLifetime => Lifetime.Singleton;

        /// <summary>
        /// Changes the item types; fails once the collection is registered.
        /// </summary>
        protected void Configure(Action<List<Type>> action)
        {
            if (_registeredTypes != null)
                throw new InvalidOperationException("The collection builder has already been registered and cannot be changed.");
            action(_types);
        }

        /// <summary>
        /// Gives the types to register, from the configured ones.
        /// </summary>
        protected virtual IEnumerable<Type> GetRegisteringTypes(IEnumerable<Type> types) => types;

        public virtual void RegisterWith(IRegister register)
        {
            if (_registeredTypes != null)
                throw new InvalidOperationException("The collection builder has already been registered.");

            _registeredTypes = GetRegisteringTypes(_types).ToArray();
            foreach (var type in _registeredTypes)
                register.Register(type);
            register.Register(CreateCollection, CollectionLifetime);
        }

        /// <summary>
        /// Creates the items, from the container, in order.
        /// </summary>
        protected virtual IEnumerable<TItem> CreateItems(IFactory factory)
        {
            if (_registeredTypes == null)
                throw new InvalidOperationException("The collection builder has not been registered yet.");
            return _registeredTypes.Select(x => (TItem) factory.GetInstance(x)).ToArray();
        }

        /// <summary>
        /// Creates the collection through its constructor that takes the items.
        /// </summary>
        public virtual TCollection CreateCollection(IFactory factory)
            => (TCollection) Activator.CreateInstance(typeof(TCollection), CreateItems(factory));

        protected static void EnsureType(Type type)
        {
            if (!typeof(TItem).IsAssignableFrom(type))
                throw new InvalidOperationException($"Type {type.FullName} is not of type {typeof(TItem).FullName}.");
        }
    }

    /// <summary>
    /// A collection builder whose items keep the order in which they were appended; an item type appended again
    /// keeps its first place.
    /// </summary>
    public abstract class OrderedCollectionBuilderBase<TBuilder, TCollection, TItem> : CollectionBuilderBase<TBuilder, TCollection, TItem>
        where TBuilder : OrderedCollectionBuilderBase<TBuilder, TCollection, TItem>
        where TCollection : class, IEnumerable<TItem>
    {
        public TBuilder Append<T>()
            where T : TItem
            => Append(typeof(T));

        public TBuilder Append(Type type)
        {
            EnsureType(type);
            Configure(types =>
            {
                if (!types.Contains(type))
                    types.Add(type);
            });
            return This;
        }
    }

    /// <summary>
    /// A collection builder of distinct item types.
    /// </summary>
    public abstract class SetCollectionBuilderBase<TBuilder, TCollection, TItem> : CollectionBuilderBase<TBuilder, TCollection, TItem>
        where TBuilder : SetCollectionBuilderBase<TBuilder, TCollection, TItem>
        where TCollection : class, IEnumerable<TItem>
    {
        public TBuilder Add<T>()
            where T : TItem
        {
            Configure(types =>
            {
                if (!types.Contains(typeof(T)))
                    types.Add(typeof(T));
            });
            return This;
        }
    }

    /// <summary>
    /// A collection builder whose items are ordered by their <see cref="WeightAttribute"/> (lightest first; no
    /// attribute weighs <see cref="DefaultWeight"/>), then in the order they were added.
    /// </summary>
    public abstract class WeightedCollectionBuilderBase<TBuilder, TCollection, TItem> : CollectionBuilderBase<TBuilder, TCollection, TItem>
        where TBuilder : WeightedCollectionBuilderBase<TBuilder, TCollection, TItem>
        where TCollection : class, IEnumerable<TItem>
    {
        protected virtual int DefaultWeight => 100;

        public TBuilder Add<T>()
            where T : TItem
            => Add(typeof(T));

        public TBuilder Add(Type type)
        {
            EnsureType(type);
            Configure(types =>
            {
                if (!types.Contains(type))
                    types.Add(type);
            });
            return This;
        }

        public TBuilder Add(IEnumerable<Type> types)
        {
            foreach (var type in types)
                Add(type);
            return This;
        }

        public TBuilder Remove<T>()
            where T : TItem
        {
            Configure(types => types.Remove(typeof(T)));
            return This;
        }

        protected override IEnumerable<Type> GetRegisteringTypes(IEnumerable<Type> types)
            => types.Select((type, index) => new { type, index })
                .OrderBy(x => GetWeight(x.type))
                .ThenBy(x => x.index)
                .Select(x => x.type);

        protected virtual int GetWeight(Type type)
            => ((WeightAttribute) Attribute.GetCustomAttribute(type, typeof(WeightAttribute)))?.Weight ?? DefaultWeight;
    }

    /// <summary>
    /// A collection builder whose item types may come from functions that are run only when the collection is
    /// registered (e.g. a type scan).
    /// </summary>
    public abstract class LazyCollectionBuilderBase<TBuilder, TCollection, TItem> : CollectionBuilderBase<TBuilder, TCollection, TItem>
        where TBuilder : LazyCollectionBuilderBase<TBuilder, TCollection, TItem>
        where TCollection : class, IEnumerable<TItem>
    {
        private readonly List<Func<IEnumerable<Type>>> _producers = new List<Func<IEnumerable<Type>>>();

        public TBuilder Add(Func<IEnumerable<Type>> producer)
        {
            Configure(types => _producers.Add(producer));
            return This;
        }

        protected override IEnumerable<Type> GetRegisteringTypes(IEnumerable<Type> types)
        {
            var result = new List<Type>();
            foreach (var type in types.Concat(_producers.SelectMany(x => x())))
            {
                if (result.Contains(type))
                    continue;
                EnsureType(type);
                result.Add(type);
            }

            return result;
        }
    }

    /// <summary>
    /// Gives the weight of a type in a weighted collection: lighter types come first.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class WeightAttribute : Attribute
    {
        public WeightAttribute(int weight) => Weight = weight;

        public int Weight { get; }
    }
}
