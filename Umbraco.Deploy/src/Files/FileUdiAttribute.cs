using System;

namespace Umbraco.Deploy.Files
{
    /// <summary>
    /// Attribute used to associate <see cref="Umbraco.Core.Deploy.IFileType"/> with the appropriate file udi type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class FileUdiAttribute : Attribute
    {
        /// <summary>
        /// The entity type string is matched against a udi's entity type; several attributes may
        /// sit on one class.
        /// </summary>
        public FileUdiAttribute(string entityType)
        {
            EntityType = entityType;
        }

        public string EntityType { get; }
    }
}
