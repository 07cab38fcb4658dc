using System;
using Umbraco.Core;
using Umbraco.Core.Models;

namespace Umbraco.Deploy
{
	/// <summary>
	/// Used for caching media item lookups &lt;7.8.0 before the cmsMedia table was implemented.
	/// </summary>
    [System.Obsolete("Used for caching media item lookups <7.8.0 before the cmsMedia table was implemented.")]
    public class MediaIdent
    {
		/// <summary>
		/// Pairs an integer media id with its Udi so a lookup in either direction can be cached.
		/// </summary>
		public MediaIdent(int id, GuidUdi udi)
		{
			Id = id;
			Udi = udi;
		}

		/// <summary>
		/// Takes both values from the media item; media must not be null.
		/// </summary>
		public MediaIdent(IMedia media)
		{
			Id = media.Id;
			Udi = media.GetUdi();
		}

		public int Id { get; }

		public GuidUdi Udi { get; }
    }
}
