// Stand-in for the host CMS: helpers on uris, versions, reflection and xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Xml;
using Semver;

namespace Umbraco.Core
{
    public static class UriExtensions
    {
        private static readonly string[] ClientSideExtensions =
        {
            ".js", ".css", ".map", ".png", ".jpg", ".jpeg", ".gif", ".svg", ".ico", ".woff", ".woff2", ".ttf", ".eot", ".html", ".htm", ".txt", ".json", ".xml"
        };

        /// <summary>
        /// Gets the path and query of an uri, unescaped, without a trailing '?' and with a leading '/'.
        /// </summary>
        public static string CleanPathAndQuery(this Uri uri)
        {
            var pathAndQuery = uri.GetComponents(UriComponents.PathAndQuery, UriFormat.Unescaped).TrimEnd('?');
            return pathAndQuery.StartsWith("/") ? pathAndQuery : "/" + pathAndQuery;
        }

        /// <summary>
        /// Tells whether an uri requests a static client-side file (script, stylesheet, image, font...).
        /// </summary>
        public static bool IsClientSideRequest(this Uri uri)
        {
            var extension = Path.GetExtension(uri.AbsolutePath);
            return !string.IsNullOrEmpty(extension) && ClientSideExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }
    }

    public static class VersionExtensions
    {
        /// <summary>
        /// Gets the semantic version as a string, without its build metadata.
        /// </summary>
        public static string ToSemanticString(this SemVersion semVersion) => semVersion.WithoutMetadata().ToString();
    }

    public static class ReflectionExtensions
    {
        /// <summary>
        /// Compiles a constructor into a delegate whose parameters are the constructor's, in order, and whose
        /// result is the constructed object.
        /// </summary>
        public static TLambda EmitConstructor<TLambda>(this ConstructorInfo ctor)
        {
            if (ctor == null) throw new ArgumentNullException(nameof(ctor));
            var invoke = typeof(TLambda).GetMethod("Invoke") ?? throw new ArgumentException("Not a delegate type.", nameof(TLambda));
            var lambdaParameters = invoke.GetParameters().Select(x => Expression.Parameter(x.ParameterType, x.Name)).ToArray();
            var ctorParameters = ctor.GetParameters();
            if (ctorParameters.Length != lambdaParameters.Length)
                throw new ArgumentException("The delegate and the constructor have different parameters.", nameof(TLambda));
            var arguments = ctorParameters.Select((x, i) => (Expression) Expression.Convert(lambdaParameters[i], x.ParameterType));
            Expression body = Expression.New(ctor, arguments);
            if (body.Type != invoke.ReturnType) body = Expression.Convert(body, invoke.ReturnType);
            return Expression.Lambda<TLambda>(body, lambdaParameters).Compile();
        }
    }

    public static class TypeExtensions
    {
        /// <summary>
        /// Gets the attributes of type <typeparamref name="T"/> of a type, with those it inherits or not.
        /// </summary>
        public static IEnumerable<T> GetCustomAttributes<T>(this Type type, bool inherited)
            where T : Attribute
            => type == null ? Enumerable.Empty<T>() : type.GetCustomAttributes(typeof(T), inherited).OfType<T>();
    }

    public static class XmlExtensions
    {
        /// <summary>
        /// Gets the value of an attribute, converted to a type, or the default value of the type.
        /// </summary>
        public static T AttributeValue<T>(this XmlNode xml, string attributeName)
        {
            var attribute = xml?.Attributes?[attributeName];
            if (attribute == null) return default;
            var attempt = attribute.Value.TryConvertTo<T>();
            return attempt.Success ? attempt.Result : default;
        }
    }
}
