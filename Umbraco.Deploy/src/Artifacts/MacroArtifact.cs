/*
 * Describes a macro for deployment: its type, source, editor and rendering flags, cache settings
 * and its properties, with the entity key taken from the Udi and left out of JSON and the
 * checksum.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Umbraco.Core;
using Umbraco.Core.Models;
using Umbraco.Deploy.Checksums;

namespace Umbraco.Deploy.Artifacts
{
    public class MacroArtifact : DeployArtifactBase<GuidUdi>
    {
        public MacroArtifact(GuidUdi udi)
            : base(udi)
        { }

        [ChecksumIgnore, JsonIgnore]
        public Guid Key => Udi.Guid;

        public MacroTypes MacroType { get; set; }

        public string MacroSource { get; set; }

        public bool UseInEditor { get; set; }

        public int CacheDuration { get; set; }

        public bool CacheByPage { get; set; }

        public bool CacheByMember { get; set; }

        public bool DontRender { get; set; }

        /// <summary>
        /// Each MacroProperty carries its own key, alias, name, sort order and editor alias, and is
        /// serialized along with the artifact.
        /// </summary>
        public IEnumerable<MacroProperty> Properties { get; set; }

        public class MacroProperty
        {
            public Guid Key { get; set; }
            public string Alias { get; set; }
            public string Name { get; set; }
            public int SortOrder { get; set; }
            public string EditorAlias { get; set; }
        }
    }
}
