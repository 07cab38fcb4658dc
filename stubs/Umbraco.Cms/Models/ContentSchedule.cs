// Stand-in for the host CMS: scheduled release and expiry of content, per culture.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Core.Models
{
    /// <summary>
    /// One scheduled action on a content item; an empty culture is the invariant schedule.
    /// </summary>
    public class ContentSchedule
    {
        public ContentSchedule(string culture, DateTime date, ContentScheduleAction action)
            : this(Guid.NewGuid(), culture, date, action)
        { }

        public ContentSchedule(Guid id, string culture, DateTime date, ContentScheduleAction action)
        {
            Id = id;
            Culture = culture ?? string.Empty;
            Date = date;
            Action = action;
        }

        public Guid Id { get; internal set; }

        public string Culture { get; }

        public DateTime Date { get; }

        public ContentScheduleAction Action { get; }
    }

    /// <summary>
    /// The schedule of a content item.
    /// </summary>
    public class ContentScheduleCollection
    {
        private readonly List<ContentSchedule> _schedule = new List<ContentSchedule>();

        /// <summary>
        /// Gets every entry, ordered by date.
        /// </summary>
        public IReadOnlyList<ContentSchedule> FullSchedule => _schedule.OrderBy(x => x.Date).ToList();

        /// <summary>
        /// Adds an entry; an entry with an empty id gets a new id.
        /// </summary>
        public void Add(ContentSchedule schedule)
        {
            if (schedule == null) throw new ArgumentNullException(nameof(schedule));
            if (schedule.Id == Guid.Empty) schedule.Id = Guid.NewGuid();
            _schedule.Add(schedule);
        }

        public bool Add(string culture, DateTime? releaseDate, DateTime? expireDate)
        {
            if (releaseDate.HasValue && expireDate.HasValue && releaseDate.Value >= expireDate.Value)
                return false;
            if (releaseDate.HasValue) Add(new ContentSchedule(culture, releaseDate.Value, ContentScheduleAction.Release));
            if (expireDate.HasValue) Add(new ContentSchedule(culture, expireDate.Value, ContentScheduleAction.Expire));
            return true;
        }

        public void Remove(ContentSchedule schedule) => _schedule.Remove(schedule);

        /// <summary>
        /// Removes the entries of a culture and action, optionally only those up to a date.
        /// </summary>
        public void Clear(string culture, ContentScheduleAction action, DateTime? date = null)
        {
            culture = culture ?? string.Empty;
            _schedule.RemoveAll(x => string.Equals(x.Culture, culture, StringComparison.OrdinalIgnoreCase)
                                     && x.Action == action
                                     && (date == null || x.Date <= date.Value));
        }

        public void Clear() => _schedule.Clear();

        public IEnumerable<ContentSchedule> GetSchedule(string culture, ContentScheduleAction? action = null)
        {
            culture = culture ?? string.Empty;
            return _schedule.Where(x => string.Equals(x.Culture, culture, StringComparison.OrdinalIgnoreCase)
                                        && (action == null || x.Action == action.Value))
                .OrderBy(x => x.Date).ToList();
        }
    }
}
