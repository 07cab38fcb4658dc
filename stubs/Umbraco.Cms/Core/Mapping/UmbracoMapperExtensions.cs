// Stand-in for the host CMS: the other ways of defining maps on the mapper.
using System;

namespace Umbraco.Core.Mapping
{
    public static class UmbracoMapperExtensions
    {
        /// <summary>
        /// Defines a map from <typeparamref name="TSource"/> to <typeparamref name="TTarget"/> by a constructor
        /// only (e.g. a value converted to another type).
        /// </summary>
        public static void Define<TSource, TTarget>(this UmbracoMapper mapper, Func<TSource, MapperContext, TTarget> ctor)
            => mapper.Define(ctor, null);

        /// <summary>
        /// Defines the same map from <typeparamref name="TSource1"/> and from <typeparamref name="TSource2"/> to
        /// <typeparamref name="TTarget"/>.
        /// </summary>
        public static void Define<TSource1, TSource2, TTarget>(this UmbracoMapper mapper,
            Func<TSource1, MapperContext, TTarget> ctor, Action<TSource1, TTarget, MapperContext> map)
            where TSource2 : TSource1
        {
            mapper.Define(ctor, map);
            mapper.Define<TSource2, TTarget>((source, context) => ctor(source, context),
                map == null ? (Action<TSource2, TTarget, MapperContext>) null : (source, target, context) => map(source, target, context));
        }

        /// <summary>
        /// Defines the same map from <typeparamref name="TSource"/> to <typeparamref name="TTarget1"/> and to
        /// <typeparamref name="TTarget2"/>; the constructor creates a <typeparamref name="TTarget2"/> for both.
        /// </summary>
        public static void DefineMap<TSource, TTarget1, TTarget2>(this UmbracoMapper mapper,
            Func<TSource, MapperContext, TTarget2> ctor, Action<TSource, TTarget1, MapperContext> map)
            where TTarget2 : TTarget1
        {
            mapper.Define<TSource, TTarget1>((source, context) => ctor(source, context), map);
            mapper.Define<TSource, TTarget2>(ctor,
                map == null ? (Action<TSource, TTarget2, MapperContext>) null : (source, target, context) => map(source, target, context));
        }
    }
}
