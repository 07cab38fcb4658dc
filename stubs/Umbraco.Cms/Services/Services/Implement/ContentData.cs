// Stand-in for the host CMS: the data of a document, media item or member that umbracoNode has no column for,
// kept as JSON by the services.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Umbraco.Core.Models;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// The stored data of a content item: content type, culture names, property values (edited and published),
    /// and the document or member fields.
    /// </summary>
    internal class ContentData
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Decimal,
            NullValueHandling = NullValueHandling.Ignore
        };

        private static readonly FieldInfo PublishedCulturesField = typeof(Content).GetField("_publishedCultures", BindingFlags.Instance | BindingFlags.NonPublic);

        public int ContentTypeId { get; set; }

        public int WriterId { get; set; }

        public DateTime UpdateDate { get; set; }

        public List<CultureData> Cultures { get; set; } = new List<CultureData>();

        public List<PropertyData> Properties { get; set; } = new List<PropertyData>();

        // documents
        public int? TemplateId { get; set; }

        public bool Published { get; set; }

        public bool Edited { get; set; }

        public DateTime? PublishDate { get; set; }

        public string PublishName { get; set; }

        public Dictionary<string, DateTime> PublishedCultures { get; set; }

        public List<ScheduleData> Schedule { get; set; }

        // members
        public string Username { get; set; }

        public string Email { get; set; }

        public string RawPasswordValue { get; set; }

        public string Comments { get; set; }

        public bool IsApproved { get; set; }

        public bool IsLockedOut { get; set; }

        /// <summary>
        /// Gets or sets the ids of the member groups of a member.
        /// </summary>
        public List<int> Groups { get; set; }

        /// <summary>
        /// Umbraco keeps property values as rows of its property data table, but this stub keeps
        /// them in one JSON text together with the culture names and the document and member
        /// fields; blank or whitespace text parses to null rather than to empty data.
        /// </summary>
        public static ContentData Parse(string json)
            => string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<ContentData>(json, Settings);

        public string Serialize() => JsonConvert.SerializeObject(this, Settings);

        /// <summary>
        /// Reads the data of a content item.
        /// </summary>
        public static ContentData From(IContentBase item)
        {
            var data = new ContentData
            {
                ContentTypeId = item.ContentTypeId,
                WriterId = item.WriterId,
                UpdateDate = item.UpdateDate,
                Cultures = item.CultureInfos.Select(x => new CultureData { Culture = x.Culture, Name = x.Name, Date = x.Date }).ToList(),
                Properties = item.Properties.Select(p => new PropertyData
                {
                    Alias = p.Alias,
                    Values = p.Values.Select(v => new ValueData
                    {
                        Culture = v.Culture,
                        Segment = v.Segment,
                        Edited = StoredValue.From(v.EditedValue),
                        Published = StoredValue.From(v.PublishedValue)
                    }).ToList()
                }).ToList()
            };

            if (item is IContent content)
            {
                data.TemplateId = content.TemplateId;
                data.Published = content.Published;
                data.Edited = content.Edited;
                data.PublishDate = content.PublishDate;
                data.PublishName = content.PublishName;
                data.PublishedCultures = content.PublishedCultures.ToDictionary(x => x, x => content.GetPublishDate(x) ?? DateTime.Now);
                data.Schedule = content.ContentSchedule.FullSchedule
                    .Select(x => new ScheduleData { Id = x.Id, Culture = x.Culture, Date = x.Date, Action = x.Action }).ToList();
            }

            if (item is IMember member)
            {
                data.Username = member.Username;
                data.Email = member.Email;
                data.RawPasswordValue = member.RawPasswordValue;
                data.Comments = member.Comments;
                data.IsApproved = member.IsApproved;
                data.IsLockedOut = member.IsLockedOut;
            }

            return data;
        }

        /// <summary>
        /// Writes the data onto a content item built from its row; values of property types that no longer
        /// accept them are dropped.
        /// </summary>
        public void ApplyTo(IContentBase item)
        {
            item.WriterId = WriterId;
            foreach (var culture in Cultures ?? Enumerable.Empty<CultureData>())
                item.CultureInfos.AddOrUpdate(culture.Culture, culture.Name, culture.Date);

            foreach (var pdata in Properties ?? Enumerable.Empty<PropertyData>())
            {
                if (!item.Properties.TryGetValue(pdata.Alias, out var property)) continue;
                foreach (var vdata in pdata.Values ?? Enumerable.Empty<ValueData>())
                {
                    try
                    {
                        property.SetValue(vdata.Edited?.ToValue(), vdata.Culture, vdata.Segment);
                    }
                    catch (NotSupportedException)
                    {
                        continue;
                    }
                    var pvalue = property.Values.First(x => string.Equals(x.Culture, vdata.Culture, StringComparison.OrdinalIgnoreCase)
                                                            && string.Equals(x.Segment, vdata.Segment, StringComparison.OrdinalIgnoreCase));
                    pvalue.PublishedValue = vdata.Published?.ToValue();
                }
            }

            if (item is IContent content)
            {
                content.TemplateId = TemplateId;
                content.Published = Published;
                content.Edited = Edited;
                content.PublishDate = PublishDate;
                content.PublishName = PublishName;
                // the published cultures have no setter on the model; they are restored with their dates
                if (PublishedCultures != null && PublishedCulturesField?.GetValue(content) is Dictionary<string, DateTime> published)
                {
                    foreach (var culture in PublishedCultures)
                        published[culture.Key] = culture.Value;
                }
                foreach (var schedule in Schedule ?? Enumerable.Empty<ScheduleData>())
                    content.ContentSchedule.Add(new ContentSchedule(schedule.Id, schedule.Culture, schedule.Date, schedule.Action));
            }

            if (item is IMember member)
            {
                member.Username = Username;
                member.Email = Email;
                member.RawPasswordValue = RawPasswordValue;
                member.Comments = Comments;
                member.IsApproved = IsApproved;
                member.IsLockedOut = IsLockedOut;
            }

            // last, as setting values does not touch the date
            item.UpdateDate = UpdateDate;
        }

        public class CultureData
        {
            public string Culture { get; set; }

            public string Name { get; set; }

            public DateTime Date { get; set; }
        }

        public class PropertyData
        {
            public string Alias { get; set; }

            public List<ValueData> Values { get; set; }
        }

        public class ValueData
        {
            public string Culture { get; set; }

            public string Segment { get; set; }

            public StoredValue Edited { get; set; }

            public StoredValue Published { get; set; }
        }

        public class ScheduleData
        {
            public Guid Id { get; set; }

            public string Culture { get; set; }

            public DateTime Date { get; set; }

            public ContentScheduleAction Action { get; set; }
        }

        /// <summary>
        /// A property value with its type: numbers, dates, booleans and guids come back as they were;
        /// anything else comes back as its text (objects as their JSON), as the host's value columns hold them.
        /// </summary>
        public class StoredValue
        {
            private static readonly Type[] KeptTypes =
            {
                typeof(string), typeof(int), typeof(long), typeof(short), typeof(decimal), typeof(double), typeof(float),
                typeof(bool), typeof(DateTime), typeof(Guid)
            };

            public string Type { get; set; }

            public JToken Value { get; set; }

            public static StoredValue From(object value)
            {
                if (value == null) return null;
                var type = value.GetType();
                if (KeptTypes.Contains(type))
                    return new StoredValue { Type = type.FullName, Value = JToken.FromObject(value) };
                var text = value is JToken token ? token.ToString(Formatting.None) : JsonConvert.SerializeObject(value);
                return new StoredValue { Type = typeof(string).FullName, Value = new JValue(text) };
            }

            public object ToValue()
            {
                if (Value == null || Value.Type == JTokenType.Null) return null;
                var type = KeptTypes.FirstOrDefault(x => x.FullName == Type) ?? typeof(string);
                return Value.ToObject(type);
            }
        }
    }
}
