// Stand-in for the host CMS: an allowed child content type with its sort order.
using System;

namespace Umbraco.Core.Models
{
    /// <summary>
    /// An allowed child content type, by id, with its sort order.
    /// </summary>
    public class ContentTypeSort
    {
        public ContentTypeSort()
        { }

        public ContentTypeSort(int id, int sortOrder)
        {
            Id = new Lazy<int>(() => id);
            SortOrder = sortOrder;
        }

        public ContentTypeSort(Lazy<int> id, int sortOrder, string alias)
        {
            Id = id;
            SortOrder = sortOrder;
            Alias = alias;
        }

        public Lazy<int> Id { get; set; }

        public int SortOrder { get; set; }

        public string Alias { get; set; }
    }
}
