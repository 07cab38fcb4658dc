// Stand-in for the host CMS: the annotations that describe how a DTO's table is created.
using System;

namespace Umbraco.Core.Persistence.DatabaseAnnotations
{
    /// <summary>
    /// Whether a column accepts nulls.
    /// </summary>
    public enum NullSettings
    {
        Null,
        NotNull
    }

    /// <summary>
    /// Sets whether the column of the property accepts nulls.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NullSettingAttribute : Attribute
    {
        public NullSettings NullSetting { get; set; }
    }

    /// <summary>
    /// Sets the length of a text column.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class LengthAttribute : Attribute
    {
        public LengthAttribute(int length)
        {
            Length = length;
        }

        public int Length { get; }
    }

    /// <summary>
    /// Marks the primary key column, or (with <see cref="OnColumns"/>) a key over several columns.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyColumnAttribute : Attribute
    {
        public PrimaryKeyColumnAttribute()
        {
            AutoIncrement = true;
            Clustered = true;
        }

        public string Name { get; set; }

        public bool AutoIncrement { get; set; }

        public bool Clustered { get; set; }

        /// <summary>
        /// The comma-separated columns of a key over several columns.
        /// </summary>
        public string OnColumns { get; set; }
    }
}
