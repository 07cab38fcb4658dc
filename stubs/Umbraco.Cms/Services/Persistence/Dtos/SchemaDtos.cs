// Stand-in for the host CMS: the rows of the schema entities (types, templates, languages, macros).
using System;
using NPoco;
using Umbraco.Core.Persistence.DatabaseAnnotations;

namespace Umbraco.Core.Persistence.Dtos
{
    /// <summary>
    /// A row of the stand-in's own table: the data of a type or template node (umbracoNode holds its
    /// identity, name and place in the tree), as json.
    /// </summary>
    [TableName("standInNodeData")]
    [PrimaryKey("nodeId", AutoIncrement = false)]
    [ExplicitColumns]
    public class NodeDataDto
    {
        [Column("nodeId")]
        [PrimaryKeyColumn(AutoIncrement = false)]
        public int NodeId { get; set; }

        [Column("data")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public string Data { get; set; }
    }

    /// <summary>
    /// A row of cmsPropertyTypeGroup: gives a property group of a content type its id.
    /// </summary>
    [TableName("cmsPropertyTypeGroup")]
    [PrimaryKey("id")]
    [ExplicitColumns]
    public class PropertyTypeGroupDto
    {
        [Column("id")]
        [PrimaryKeyColumn]
        public int Id { get; set; }

        [Column("contenttypeNodeId")]
        public int ContentTypeNodeId { get; set; }

        [Column("uniqueID")]
        public Guid UniqueId { get; set; }

        [Column("text")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public string Text { get; set; }
    }

    /// <summary>
    /// A row of cmsPropertyType: gives a property type of a content type its id.
    /// </summary>
    [TableName("cmsPropertyType")]
    [PrimaryKey("id")]
    [ExplicitColumns]
    public class PropertyTypeDto
    {
        [Column("id")]
        [PrimaryKeyColumn]
        public int Id { get; set; }

        [Column("contentTypeId")]
        public int ContentTypeId { get; set; }

        [Column("dataTypeId")]
        public int DataTypeId { get; set; }

        [Column("uniqueID")]
        public Guid UniqueId { get; set; }

        [Column("Alias")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string Alias { get; set; }
    }

    /// <summary>
    /// A row of umbracoLanguage.
    /// </summary>
    [TableName("umbracoLanguage")]
    [PrimaryKey("id")]
    [ExplicitColumns]
    public class LanguageDto
    {
        [Column("id")]
        [PrimaryKeyColumn]
        public int Id { get; set; }

        [Column("languageISOCode")]
        [Length(14)]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string IsoCode { get; set; }

        [Column("languageCultureName")]
        [Length(100)]
        [NullSetting(NullSetting = NullSettings.Null)]
        public string CultureName { get; set; }

        [Column("isDefaultVariantLang")]
        public bool IsDefault { get; set; }

        [Column("mandatory")]
        public bool IsMandatory { get; set; }

        [Column("fallbackLanguageId")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public int? FallbackLanguageId { get; set; }
    }

    /// <summary>
    /// A row of cmsMacro.
    /// </summary>
    [TableName("cmsMacro")]
    [PrimaryKey("id")]
    [ExplicitColumns]
    public class MacroDto
    {
        [Column("id")]
        [PrimaryKeyColumn]
        public int Id { get; set; }

        [Column("uniqueId")]
        public Guid UniqueId { get; set; }

        [Column("macroUseInEditor")]
        public bool UseInEditor { get; set; }

        [Column("macroRefreshRate")]
        public int RefreshRate { get; set; }

        [Column("macroAlias")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string Alias { get; set; }

        [Column("macroName")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public string Name { get; set; }

        [Column("macroCacheByPage")]
        public bool CacheByPage { get; set; }

        [Column("macroCachePersonalized")]
        public bool CachePersonalized { get; set; }

        [Column("macroDontRender")]
        public bool DontRender { get; set; }

        [Column("macroSource")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public string MacroSource { get; set; }

        [Column("macroType")]
        public int MacroType { get; set; }
    }

    /// <summary>
    /// A row of cmsMacroProperty: a parameter of a macro.
    /// </summary>
    [TableName("cmsMacroProperty")]
    [PrimaryKey("id")]
    [ExplicitColumns]
    public class MacroPropertyDto
    {
        [Column("id")]
        [PrimaryKeyColumn]
        public int Id { get; set; }

        [Column("uniquePropertyId")]
        public Guid UniqueId { get; set; }

        [Column("editorAlias")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string EditorAlias { get; set; }

        [Column("macro")]
        public int Macro { get; set; }

        [Column("macroPropertySortOrder")]
        public int SortOrder { get; set; }

        [Column("macroPropertyAlias")]
        [Length(50)]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string Alias { get; set; }

        [Column("macroPropertyName")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string Name { get; set; }
    }
}
