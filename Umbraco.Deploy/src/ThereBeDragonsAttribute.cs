/*
 * Marks a class with a free-text description; several may be applied to one class, and subclasses
 * do not inherit them.
 */
using System;

namespace Umbraco.Deploy
{

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class ThereBeDragonsAttribute : Attribute
    {
        public string Description { get; }

        public ThereBeDragonsAttribute(string description)
        {
            Description = description;
        }

    }

}
