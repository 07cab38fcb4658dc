/*
 * Describes a dictionary item for deployment: its item key, optional parent id and per-language
 * translations, each translation carrying its own key.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Deploy.Checksums;

namespace Umbraco.Deploy.Artifacts
{
    public class DictionaryItemArtifact : DeployArtifactBase<GuidUdi>
    {
        public DictionaryItemArtifact(GuidUdi udi)
            : base(udi)
        { }

        [ChecksumIgnore, JsonIgnore]
        public Guid Key => Udi.Guid;

        public string ItemKey { get; set; }
        public Guid? ParentId { get; set; }

        public IEnumerable<DictionaryTranslation> Translations { get; set; }

        /// <summary>
        /// Mirrors ItemKey and is left out of JSON and the checksum, so the value is stored and
        /// hashed only once, through ItemKey.
        /// </summary>
        [ChecksumIgnore, JsonIgnore]
        public string Name => ItemKey;

        // inner artifact class
        public class DictionaryTranslation
        {
            public Guid Key { get; set; }
            public string Value { get; set; }
            public string LanguageIsoCode { get; set; }
        }
    }
}
