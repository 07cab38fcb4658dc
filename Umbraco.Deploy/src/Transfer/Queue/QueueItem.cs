/*
 * Holds one immutable transfer queue entry: a named UDI range, an optional culture and an optional
 * release date.
 */
using System;
using Umbraco.Core;

namespace Umbraco.Deploy.Transfer.Queue
{
    public class QueueItem
    {
        public QueueItem(NamedUdiRange udiRange, string culture, DateTime? releaseDate)
        {
            UdiRange = udiRange;
            Culture = culture;
            ReleaseDate = releaseDate;
        }

        public NamedUdiRange UdiRange { get; }
        public string Culture { get; }
        public DateTime? ReleaseDate { get; }

        /// <summary>
        /// True only for a real culture name, since null, empty and "*" all count as no specific
        /// culture.
        /// </summary>
        public bool HasSpecificCulture => !string.IsNullOrEmpty(Culture) && Culture != "*";
    }
}
