// Stand-in for the host CMS: the rows of the CMS tables that the project's SQL reads.
using System;
using NPoco;
using Umbraco.Core.Persistence.DatabaseAnnotations;

namespace Umbraco.Core.Persistence.Dtos
{
    /// <summary>
    /// A row of umbracoNode: one for every content item, media item, member, type, data type, template...
    /// </summary>
    [TableName("umbracoNode")]
    [PrimaryKey("id")]
    [ExplicitColumns]
    public class NodeDto
    {
        [Column("id")]
        [PrimaryKeyColumn(Name = "PK_umbracoNode")]
        public int NodeId { get; set; }

        /// <summary>
        /// This stub gives uniqueId no index, so a table created from it accepts two rows with the
        /// same uniqueId; the CMS's own NodeDto puts a unique index on this column and gives it a
        /// new-guid default.
        /// </summary>
        [Column("uniqueId")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public Guid UniqueId { get; set; }

        [Column("parentId")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public int ParentId { get; set; }

        [Column("level")]
        public int Level { get; set; }

        [Column("path")]
        [Length(150)]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string Path { get; set; }

        [Column("sortOrder")]
        public int SortOrder { get; set; }

        [Column("trashed")]
        public bool Trashed { get; set; }

        [Column("nodeUser")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public int? UserId { get; set; }

        [Column("text")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public string Text { get; set; }

        [Column("nodeObjectType")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public Guid? NodeObjectType { get; set; }

        [Column("createDate")]
        public DateTime CreateDate { get; set; }
    }

    /// <summary>
    /// A row of cmsDataType: the editor and configuration of a data type node.
    /// </summary>
    [TableName("cmsDataType")]
    [PrimaryKey("nodeId", AutoIncrement = false)]
    [ExplicitColumns]
    public class DataTypeDto
    {
        [Column("nodeId")]
        [PrimaryKeyColumn(AutoIncrement = false)]
        public int NodeId { get; set; }

        [Column("propertyEditorAlias")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string EditorAlias { get; set; }

        [Column("dbType")]
        [Length(50)]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string DbType { get; set; }

        [Column("config")]
        [Length(4000)]
        [NullSetting(NullSetting = NullSettings.Null)]
        public string Configuration { get; set; }
    }

    /// <summary>
    /// A row of umbracoRelationType.
    /// </summary>
    [TableName("umbracoRelationType")]
    [PrimaryKey("id")]
    [ExplicitColumns]
    public class RelationTypeDto
    {
        [Column("id")]
        [PrimaryKeyColumn]
        public int Id { get; set; }

        [Column("typeUniqueId")]
        public Guid UniqueId { get; set; }

        [Column("dual")]
        public bool Dual { get; set; }

        [Column("parentObjectType")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public Guid? ParentObjectType { get; set; }

        [Column("childObjectType")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public Guid? ChildObjectType { get; set; }

        [Column("name")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string Name { get; set; }

        [Column("alias")]
        [Length(100)]
        [NullSetting(NullSetting = NullSettings.Null)]
        public string Alias { get; set; }
    }

    /// <summary>
    /// A row of umbracoRelation: a relation between two nodes.
    /// </summary>
    [TableName("umbracoRelation")]
    [PrimaryKey("id")]
    [ExplicitColumns]
    public class RelationDto
    {
        [Column("id")]
        [PrimaryKeyColumn]
        public int Id { get; set; }

        [Column("parentId")]
        public int ParentId { get; set; }

        [Column("childId")]
        public int ChildId { get; set; }

        [Column("relType")]
        public int RelationType { get; set; }

        [Column("datetime")]
        public DateTime Datetime { get; set; }

        [Column("comment")]
        [Length(1000)]
        [NullSetting(NullSetting = NullSettings.Null)]
        public string Comment { get; set; }
    }

    /// <summary>
    /// A row of cmsDictionary: a dictionary item.
    /// </summary>
    [TableName("cmsDictionary")]
    [PrimaryKey("pk")]
    [ExplicitColumns]
    public class DictionaryDto
    {
        [Column("pk")]
        [PrimaryKeyColumn]
        public int PrimaryKey { get; set; }

        [Column("id")]
        public Guid UniqueId { get; set; }

        [Column("parent")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public Guid? Parent { get; set; }

        [Column("key")]
        [Length(450)]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string Key { get; set; }
    }

    /// <summary>
    /// A row of cmsLanguageText: the translation of a dictionary item in a language.
    /// </summary>
    [TableName("cmsLanguageText")]
    [PrimaryKey("pk")]
    [ExplicitColumns]
    public class LanguageTextDto
    {
        [Column("pk")]
        [PrimaryKeyColumn]
        public int PrimaryKey { get; set; }

        [Column("languageId")]
        public int LanguageId { get; set; }

        [Column("UniqueId")]
        public Guid UniqueId { get; set; }

        [Column("value")]
        [Length(1000)]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string Value { get; set; }
    }

    /// <summary>
    /// A row of umbracoKeyValue.
    /// </summary>
    [TableName("umbracoKeyValue")]
    [PrimaryKey("key", AutoIncrement = false)]
    [ExplicitColumns]
    public class KeyValueDto
    {
        [Column("key")]
        [Length(256)]
        [PrimaryKeyColumn(AutoIncrement = false, Clustered = true)]
        public string Key { get; set; }

        [Column("value")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public string Value { get; set; }

        [Column("updated")]
        public DateTime Updated { get; set; }
    }

    /// <summary>
    /// A row of umbracoLock: a named lock.
    /// </summary>
    [TableName("umbracoLock")]
    [PrimaryKey("id", AutoIncrement = false)]
    [ExplicitColumns]
    public class LockDto
    {
        [Column("id")]
        [PrimaryKeyColumn(AutoIncrement = false)]
        public int Id { get; set; }

        [Column("value")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public int Value { get; set; } = 1;

        [Column("name")]
        [Length(64)]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string Name { get; set; }
    }
}
