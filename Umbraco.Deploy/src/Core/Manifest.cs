using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Umbraco.Core;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Lists the items that a deploy or restore session moves, with the relations between them.
    /// </summary>
    /// <remarks>
    /// <para>A manifest is built on the source, reviewed and updated by the target, then turned into a package.
    /// Entries keep the order in which they were added, and there is at most one entry per udi.</para>
    /// </remarks>
    [JsonObject(MemberSerialization.OptIn)]
    public class Manifest : IEnumerable<Manifest.Entry>
    {
        private readonly List<Entry> _entries = new List<Entry>();
        private readonly Dictionary<Udi, Entry> _index = new Dictionary<Udi, Entry>();

        /// <summary>
        /// Initializes a new instance of the <see cref="Manifest"/> class.
        /// </summary>
        public Manifest()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Manifest"/> class with entries.
        /// </summary>
        public Manifest(IEnumerable<Entry> entries)
        {
            if (entries == null) throw new ArgumentNullException(nameof(entries));
            foreach (var entry in entries)
                Add(entry);
        }

        [JsonConstructor]
        private Manifest(IEnumerable<Entry> entries, IEnumerable<Relation> relations, bool ready)
            : this(entries ?? Enumerable.Empty<Entry>())
        {
            if (relations != null)
                Relations.AddRange(relations);
            Ready = ready;
        }

        /// <summary>
        /// Represents the mode of an entry.
        /// </summary>
        public enum EntryMode
        {
            /// <summary>
            /// The item is deployed.
            /// </summary>
            Deploy,

            /// <summary>
            /// The item is not deployed.
            /// </summary>
            Skip
        }

        /// <summary>
        /// Represents an entry of the manifest.
        /// </summary>
        public class Entry
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="Entry"/> class.
            /// </summary>
            /// <param name="mode">The mode.</param>
            /// <param name="udi">The udi of the item.</param>
            /// <param name="checksum">The checksum of the item, or null if it is not known yet.</param>
            public Entry(EntryMode mode, Udi udi, string checksum)
                : this(mode, new UdiWithOptions(udi), checksum)
            { }

            /// <summary>
            /// Initializes a new instance of the <see cref="Entry"/> class.
            /// </summary>
            /// <param name="mode">The mode.</param>
            /// <param name="item">The item and its options.</param>
            /// <param name="checksum">The checksum of the item, or null if it is not known yet.</param>
            [JsonConstructor]
            public Entry(EntryMode mode, UdiWithOptions item, string checksum)
            {
                Mode = mode;
                Item = item ?? throw new ArgumentNullException(nameof(item));
                Checksum = checksum;
            }

            /// <summary>
            /// Gets or sets the mode.
            /// </summary>
            public EntryMode Mode { get; set; }

            /// <summary>
            /// Gets the item and its options.
            /// </summary>
            public UdiWithOptions Item { get; }

            /// <summary>
            /// Gets the udi of the item.
            /// </summary>
            [JsonIgnore]
            public Udi Udi => Item.Udi;

            /// <summary>
            /// Gets or sets the checksum of the item.
            /// </summary>
            public string Checksum { get; set; }

            /// <inheritdoc />
            public override string ToString()
            {
                return $"{Mode} {Udi} {Checksum ?? "(no checksum)"}";
            }
        }

        /// <summary>
        /// Gets the entries.
        /// </summary>
        [JsonProperty]
        public IEnumerable<Entry> Entries => _entries;

        /// <summary>
        /// Gets the relations.
        /// </summary>
        [JsonProperty]
        public List<Relation> Relations { get; } = new List<Relation>();

        /// <summary>
        /// Gets or sets a value indicating whether the manifest has been reviewed and needs no more work.
        /// </summary>
        [JsonProperty]
        public bool Ready { get; set; }

        /// <summary>
        /// Gets the number of entries.
        /// </summary>
        public int Count => _entries.Count;

        /// <summary>
        /// Adds an entry.
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <param name="udi">The udi of the item.</param>
        /// <param name="checksum">The checksum of the item.</param>
        /// <returns>The new entry.</returns>
        public Entry Add(EntryMode mode, Udi udi, string checksum)
        {
            return Add(new Entry(mode, udi, checksum));
        }

        /// <summary>
        /// Adds an entry with options.
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <param name="udi">The udi of the item.</param>
        /// <param name="options">The options of the item, or null for default options.</param>
        /// <param name="checksum">The checksum of the item.</param>
        /// <returns>The new entry.</returns>
        public Entry Add(EntryMode mode, Udi udi, DeployItemOptions options, string checksum)
        {
            return Add(new Entry(mode, new UdiWithOptions(udi, options), checksum));
        }

        private Entry Add(Entry entry)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            if (_index.ContainsKey(entry.Udi))
                throw new ArgumentException($"The manifest already contains an entry for {entry.Udi}.", nameof(entry));
            _index[entry.Udi] = entry;
            _entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// Gets the entry of an udi.
        /// </summary>
        /// <param name="udi">The udi.</param>
        /// <returns>The entry, or null if the manifest has no entry for that udi.</returns>
        public Entry Get(Udi udi)
        {
            if (udi == null) throw new ArgumentNullException(nameof(udi));
            return _index.TryGetValue(udi, out var entry) ? entry : null;
        }

        /// <summary>
        /// Appends a text description of the manifest to a string builder (a null one, as the log of a work item that does not log, gets nothing).
        /// </summary>
        public void ToText(StringBuilder text)
        {
            if (text == null) return;
            text.AppendLine($"Manifest: {Count} entr{(Count == 1 ? "y" : "ies")}, {Relations.Count} relation{(Relations.Count == 1 ? "" : "s")}, {(Ready ? "ready" : "not ready")}.");
            foreach (var entry in _entries)
                text.AppendLine("  " + entry);
            foreach (var relation in Relations)
                text.AppendLine("  Relation " + relation);
        }

        /// <summary>
        /// Gets a text description of the manifest.
        /// </summary>
        public string ToText()
        {
            var text = new StringBuilder();
            ToText(text);
            return text.ToString();
        }

        /// <inheritdoc />
        public IEnumerator<Entry> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
