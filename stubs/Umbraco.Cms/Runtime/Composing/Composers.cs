// Stand-in for the host CMS: composers, components and the attributes that order and filter them.
using System;

namespace Umbraco.Core.Composing
{
    /// <summary>
    /// Registers services and collections with the composition at start.
    /// </summary>
    public interface IComposer : IDiscoverable
    {
        void Compose(Composition composition);
    }

    /// <summary>
    /// A composer of the host itself.
    /// </summary>
    public interface ICoreComposer : IComposer
    { }

    /// <summary>
    /// A composer of the site or of an add-on, composed after the host's composers.
    /// </summary>
    public interface IUserComposer : IComposer
    { }

    /// <summary>
    /// A component: initialized once the container is built, terminated at shutdown.
    /// </summary>
    public interface IComponent
    {
        void Initialize();

        void Terminate();
    }

    /// <summary>
    /// A composer that appends its component.
    /// </summary>
    public abstract class ComponentComposer<TComponent> : IComposer
        where TComponent : IComponent
    {
        public virtual void Compose(Composition composition)
        {
            composition.Components().Append<TComponent>();
        }
    }

    /// <summary>
    /// Marks the types that the type loader finds.
    /// </summary>
    public interface IDiscoverable
    { }

    /// <summary>
    /// Hides a type from the type loader.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class HideFromTypeFinderAttribute : Attribute
    { }

    /// <summary>
    /// The runtime levels at which a composer is composed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class RuntimeLevelAttribute : Attribute
    {
        public RuntimeLevel MinLevel { get; set; } = RuntimeLevel.Boot;

        public RuntimeLevel MaxLevel { get; set; } = RuntimeLevel.Run;
    }

    /// <summary>
    /// Composes this composer after the given composer type, or after every composer that implements the given
    /// interface.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class ComposeAfterAttribute : Attribute
    {
        public ComposeAfterAttribute(Type requiredType) => RequiredType = requiredType;

        public Type RequiredType { get; }
    }

    /// <summary>
    /// Composes this composer before the given composer type, or before every composer that implements the given
    /// interface.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class ComposeBeforeAttribute : Attribute
    {
        public ComposeBeforeAttribute(Type requiringType) => RequiringType = requiringType;

        public Type RequiringType { get; }
    }
}
