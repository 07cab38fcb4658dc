// Stand-in for the host CMS: small enumerations of the content model.
using System;

namespace Umbraco.Core.Models
{
    /// <summary>
    /// How a content type or property type varies.
    /// </summary>
    [Flags]
    public enum ContentVariation : byte
    {
        Nothing = 0,
        Culture = 1,
        Segment = 2,
        CultureAndSegment = Culture | Segment
    }

    /// <summary>
    /// The action of a scheduled entry.
    /// </summary>
    public enum ContentScheduleAction
    {
        Release,
        Expire
    }

    /// <summary>
    /// How a data type stores its values.
    /// </summary>
    public enum ValueStorageType
    {
        Ntext,
        Nvarchar,
        Integer,
        Date,
        Decimal
    }

    /// <summary>
    /// The kinds of macro.
    /// </summary>
    public enum MacroTypes
    {
        Unknown = 4,
        PartialView = 7
    }
}
