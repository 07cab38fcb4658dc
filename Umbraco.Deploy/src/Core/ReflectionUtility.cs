using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Reflection helpers for the version-compatibility code: members that exist, or have another type,
    /// in some versions of the host only are reached by name on the runtime type of the object.
    /// </summary>
    public static class ReflectionUtility
    {
        private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public;
        private const BindingFlags AllInstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Gets a getter for a property, looked up by name on the runtime type of the object it is given.
        /// </summary>
        /// <remarks>
        /// <para>When a type declares the name more than once (a property hiding an interface's or a base's),
        /// the property whose type is <typeparamref name="TValue"/> is used.</para>
        /// </remarks>
        public static Func<T, TValue> GetPropertyGetter<T, TValue>(string propertyName)
        {
            return obj =>
            {
                // as reading the property of a null reference does (callers take it for "not found")
                if (obj == null) throw new NullReferenceException();
                var property = FindProperty(obj.GetType(), propertyName, typeof(TValue), InstanceFlags)
                    ?? FindProperty(typeof(T), propertyName, typeof(TValue), InstanceFlags);
                if (property == null || property.CanRead == false)
                    throw new MissingMemberException(obj.GetType().FullName, propertyName);
                return (TValue) property.GetValue(obj);
            };
        }

        /// <summary>
        /// Gets a setter for a property, looked up by name on the runtime type of the object it is given.
        /// </summary>
        public static Action<T, TValue> GetPropertySetter<T, TValue>(string propertyName)
        {
            return (obj, value) =>
            {
                if (obj == null) throw new ArgumentNullException(nameof(obj));
                var property = FindProperty(obj.GetType(), propertyName, typeof(TValue), InstanceFlags)
                    ?? FindProperty(typeof(T), propertyName, typeof(TValue), InstanceFlags);
                var setter = property?.GetSetMethod(true);
                if (setter == null)
                    throw new MissingMemberException(obj.GetType().FullName, propertyName);
                setter.Invoke(obj, new object[] { value });
            };
        }

        /// <summary>
        /// Determines whether the runtime type of an object has a public instance property.
        /// </summary>
        public static bool HasProperty(object obj, string propertyName)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            return FindProperty(obj.GetType(), propertyName, null, InstanceFlags) != null;
        }

        /// <summary>
        /// Gets the type of a public instance property of an object.
        /// </summary>
        public static Type GetPropertyType(object obj, string propertyName)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            return GetRequiredProperty(obj, propertyName, InstanceFlags).PropertyType;
        }

        /// <summary>
        /// Gets the value of a public instance property of an object.
        /// </summary>
        public static object GetPropertyValue(this object obj, string propertyName)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            return GetRequiredProperty(obj, propertyName, InstanceFlags).GetValue(obj);
        }

        /// <summary>
        /// Sets the value of an instance property of an object.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="value">The value.</param>
        /// <param name="nonPublic">Whether a non-public setter, or the backing field of a property without setter, may be used.</param>
        public static void SetPropertyValue(this object obj, string propertyName, object value, bool nonPublic = false)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            var property = GetRequiredProperty(obj, propertyName, nonPublic ? AllInstanceFlags : InstanceFlags);
            var setter = property.GetSetMethod(nonPublic);
            if (setter != null)
            {
                setter.Invoke(obj, new[] { value });
                return;
            }

            if (nonPublic)
            {
                // a get-only auto-property keeps its value in a compiler-generated field
                var field = GetHierarchy(obj.GetType())
                    .Select(t => t.GetField("<" + propertyName + ">k__BackingField", AllInstanceFlags | BindingFlags.DeclaredOnly))
                    .FirstOrDefault(f => f != null);
                if (field != null)
                {
                    field.SetValue(obj, value);
                    return;
                }
            }

            throw new InvalidOperationException($"Property {obj.GetType().FullName}.{propertyName} cannot be set.");
        }

        /// <summary>
        /// Gets the value of a property that only some versions have, or a default value when the object has no such property.
        /// </summary>
        public static T GetOptionalPropertyValue<T>(this object obj, string propertyName, T defaultValue)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            var property = FindProperty(obj.GetType(), propertyName, null, InstanceFlags);
            if (property == null || property.CanRead == false)
                return defaultValue;
            var value = property.GetValue(obj);
            return value is T typed ? typed : defaultValue;
        }

        /// <summary>
        /// Sets the value of a property that only some versions have; does nothing when the object has no such property.
        /// </summary>
        public static void SetOptionalPropertyValue<T>(this object obj, string propertyName, T value)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            var property = FindProperty(obj.GetType(), propertyName, null, InstanceFlags);
            var setter = property?.GetSetMethod();
            setter?.Invoke(obj, new object[] { value });
        }

        /// <summary>
        /// Creates an instance of a type with constructor arguments, then copies into it the instance fields
        /// of the source that the type shares with it.
        /// </summary>
        /// <typeparam name="T">The type of the copy, the type of the source or a type derived from one of its base types.</typeparam>
        /// <param name="source">The source object.</param>
        /// <param name="ctorArgs">The arguments of the constructor of <typeparamref name="T"/>.</param>
        public static T GetShallowCopy<T>(object source, params object[] ctorArgs)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            var copy = (T) Activator.CreateInstance(typeof(T), AllInstanceFlags, null, ctorArgs, null);

            var sourceTypes = new HashSet<Type>(GetHierarchy(source.GetType()));
            foreach (var type in GetHierarchy(typeof(T)).Where(sourceTypes.Contains))
            {
                foreach (var field in type.GetFields(AllInstanceFlags | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(copy, field.GetValue(source));
                }
            }

            return copy;
        }

        /// <summary>
        /// Calls an instance method of an object, chosen by name and by the arguments given.
        /// </summary>
        public static object CallMethod(object obj, string methodName, object[] args)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            args = args ?? new object[0];
            return CallMethod(obj, methodName, methods => methods.SingleOrDefault(m => ParametersMatch(m.GetParameters(), args)), args);
        }

        /// <summary>
        /// Calls an instance method of an object, chosen by name and by a selector among the methods with that name.
        /// </summary>
        public static object CallMethod(this object obj, string methodName, Func<IEnumerable<MethodInfo>, MethodInfo> selectMethod, params object[] args)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            var methods = obj.GetType().GetMethods(InstanceFlags).Where(m => m.Name == methodName);
            var method = selectMethod(methods);
            if (method == null)
                throw new MissingMethodException(obj.GetType().FullName, methodName);

            try
            {
                return method.Invoke(obj, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw; // not reached
            }
        }

        /// <summary>
        /// Subscribes a handler to an event of a service, converting the handler to the event's delegate type.
        /// </summary>
        /// <param name="serviceType">The type that declares the event.</param>
        /// <param name="eventArgsType">The type of the event arguments.</param>
        /// <param name="service">The service instance, or null for a static event.</param>
        /// <param name="eventName">The name of the event.</param>
        /// <param name="handler">The handler, a delegate.</param>
        public static void AddEventHandler(Type serviceType, Type eventArgsType, object service, string eventName, object handler)
        {
            if (serviceType == null) throw new ArgumentNullException(nameof(serviceType));
            if (!(handler is Delegate handlerDelegate)) throw new ArgumentException("Handler is not a delegate.", nameof(handler));

            var eventInfo = serviceType.GetEvent(eventName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public)
                ?? throw new MissingMemberException(serviceType.FullName, eventName);

            var invoke = eventInfo.EventHandlerType.GetMethod("Invoke");
            var parameters = invoke?.GetParameters();
            if (eventArgsType != null && (parameters == null || parameters.Length == 0 || parameters[parameters.Length - 1].ParameterType.IsAssignableFrom(eventArgsType) == false))
                throw new ArgumentException($"Event {serviceType.FullName}.{eventName} does not take {eventArgsType.FullName} arguments.", nameof(eventArgsType));

            var eventDelegate = eventInfo.EventHandlerType.IsInstanceOfType(handlerDelegate)
                ? handlerDelegate
                : Delegate.CreateDelegate(eventInfo.EventHandlerType, handlerDelegate.Target, handlerDelegate.Method);

            eventInfo.AddEventHandler(service, eventDelegate);
        }

        private static PropertyInfo GetRequiredProperty(object obj, string propertyName, BindingFlags flags)
        {
            return FindProperty(obj.GetType(), propertyName, null, flags)
                ?? throw new MissingMemberException(obj.GetType().FullName, propertyName);
        }

        // finds a property by name, walking up from the most derived type, so that a property hiding
        // another one with the same name does not make the lookup ambiguous
        private static PropertyInfo FindProperty(Type type, string propertyName, Type propertyType, BindingFlags flags)
        {
            var types = type.IsInterface
                ? new[] { type }.Concat(type.GetInterfaces())
                : GetHierarchy(type).Concat(type.GetInterfaces());
            foreach (var t in types)
            {
                var property = t.GetProperties(flags | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(p => p.Name == propertyName && p.GetIndexParameters().Length == 0
                        && (propertyType == null || p.PropertyType == propertyType));
                if (property != null)
                    return property;
            }
            return null;
        }

        private static IEnumerable<Type> GetHierarchy(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
                yield return t;
        }

        private static bool ParametersMatch(ParameterInfo[] parameters, object[] args)
        {
            if (parameters.Length != args.Length) return false;
            for (var i = 0; i < parameters.Length; i++)
            {
                var parameterType = parameters[i].ParameterType;
                if (args[i] == null)
                {
                    if (parameterType.IsValueType && Nullable.GetUnderlyingType(parameterType) == null) return false;
                }
                else if (parameterType.IsInstanceOfType(args[i]) == false)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
