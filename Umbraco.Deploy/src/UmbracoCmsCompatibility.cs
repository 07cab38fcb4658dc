/*
 * Bridges differences between Umbraco CMS versions at runtime by comparing the running version
 * with fixed thresholds and reaching members by reflection where their shape varies. Relation type
 * object types are read through cached getters typed Guid or Guid?, and relation types are built
 * through one of two emitted constructors; RelationObjectTypesCanBeNull picks between them.
 * Optional members of property types, property groups and content types are read and written by
 * name, and each read passes a default. ConvertArtifacts patches incoming content type artifacts
 * in place, and the UDI range helpers retry with a placeholder selector when a constructor throws
 * ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Web.Configuration;
using Newtonsoft.Json;
using NPoco;
using Semver;
using Umbraco.Core;
using Umbraco.Core.Configuration;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Persistence;
using Umbraco.Core.PropertyEditors;
using Umbraco.Core.Serialization;
using Umbraco.Deploy.Artifacts.ContentType;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Environments;

namespace Umbraco.Deploy
{
    public static class UmbracoCmsCompatibility
    {
        /// <summary>
        /// Running CMS version, read once at type initialization; every version check in this class
        /// compares against it, so each branch below stays the same for the life of the process.
        /// </summary>
        public static SemVersion Version { get; } = UmbracoVersion.SemanticVersion;

        /// <summary>
        /// Of these thresholds, only VERSION_8_6_0 and the private VERSION_8_17_0 are compared
        /// against within this class.
        /// </summary>
        public static SemVersion VERSION_7_6_5 { get; } = SemVersion.Parse("7.6.5");
        public static SemVersion VERSION_7_6_6 { get; } = SemVersion.Parse("7.6.6");
        public static SemVersion VERSION_7_8_0 { get; } = SemVersion.Parse("7.8.0");
        public static SemVersion VERSION_8_6_0 { get; } = SemVersion.Parse("8.6.0");
        /// <summary>
        /// At or above this version, SetPropertyGroupAlias derives a missing group alias from the
        /// group name instead of leaving it empty.
        /// </summary>
        private static SemVersion VERSION_8_17_0 { get; } = SemVersion.Parse("8.17.0");

        /// <summary>
        /// Each of ParentObjectType and ChildObjectType has two getters: the Guid variants are used
        /// below 8.6.0 and the Guid? variants from 8.6.0 on. Lazy defers each reflection lookup to
        /// first use, and Version is fixed, so the methods here only ever build the variants for
        /// the running version.
        /// </summary>
        private static readonly Lazy<Func<IRelationType, Guid>> ParentObjectTypeGetter1
            = new Lazy<Func<IRelationType, Guid>>(() => ReflectionUtility.GetPropertyGetter<IRelationType, Guid>("ParentObjectType"));
        private static readonly Lazy<Func<IRelationType, Guid?>> ParentObjectTypeGetter2
            = new Lazy<Func<IRelationType, Guid?>>(() => ReflectionUtility.GetPropertyGetter<IRelationType, Guid?>("ParentObjectType"));
        private static readonly Lazy<Func<IRelationType, Guid>> ChildObjectTypeGetter1
            = new Lazy<Func<IRelationType, Guid>>(() => ReflectionUtility.GetPropertyGetter<IRelationType, Guid>("ChildObjectType"));
        private static readonly Lazy<Func<IRelationType, Guid?>> ChildObjectTypeGetter2
            = new Lazy<Func<IRelationType, Guid?>>(() => ReflectionUtility.GetPropertyGetter<IRelationType, Guid?>("ChildObjectType"));

        /// <summary>
        /// Emitted delegate over the constructor taking two Guids and two strings, non-public
        /// constructors included; CreateRelationType uses it below 8.6.0.
        /// </summary>
        private static readonly Lazy<Func<Guid, Guid, string, string, RelationType>> RelationTypeCtor1
            = new Lazy<Func<Guid, Guid, string, string, RelationType>>(() => typeof(RelationType)
                .GetConstructor(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(Guid), typeof(Guid), typeof(string), typeof(string) }, null)
                .EmitConstructor<Func<Guid, Guid, string, string, RelationType>>());
        /// <summary>
        /// Emitted delegate over the five-argument constructor with nullable object types and a
        /// bidirectional flag; CreateRelationType uses it from 8.6.0 on.
        /// </summary>
        private static readonly Lazy<Func<string, string, bool, Guid?, Guid?, RelationType>> _relationTypeCtor2
            = new Lazy<Func<string, string, bool, Guid?, Guid?, RelationType>>(() => typeof(RelationType)
                .GetConstructor(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string), typeof(string), typeof(bool), typeof(Guid?), typeof(Guid?) }, null)
                .EmitConstructor<Func<string, string, bool, Guid?, Guid?, RelationType>>());
        public const string MediaPicker3Alias = "Umbraco.MediaPicker3";
        /// <summary>
        /// Member name looked up by reflection on content types, which may or may not expose it.
        /// </summary>
        private const string HistoryCleanupPropertyName = "HistoryCleanup";

        // cannot be blindly used - see notes below
        // but fine if the check is done
        public static bool RelationObjectTypesCanBeNull => Version.ComparePrecedenceTo(VERSION_8_6_0) >= 0;

        /// <summary>
        /// Patches the list in place. An artifact has its null group aliases filled when its
        /// runtime type is ContentTypeArtifactBase or derives from it; all other artifacts are left
        /// untouched, and an empty list does nothing.
        /// </summary>
        internal static void ConvertArtifacts(List<IArtifact> artifacts)
        {
            foreach (var artifact in artifacts)
            {
                if (typeof(ContentTypeArtifactBase).IsAssignableFrom(artifact.GetType()))
                {
                    // Handle artifacts that were created on an earlier version of Umbraco but created on a later version
                    // We will get a NullReferenceException when comparing to the Live version
                    SetPropertyGroupAlias((ContentTypeArtifactBase) artifact);
                }
            }
        }

        /// <summary>
        /// Both branches yield Guid?. The Guid getter's result converts implicitly, so below 8.6.0
        /// the result is never null.
        /// </summary>
        internal static Guid? GetParentObjectType(this IRelationType relationType)
        {
            // cannot use ReflectionUtility.EmitInvoker because emitted setters cannot
            // really handle conflicting member definitions, and here we have IRelationType.X
            // and RelationType.X where X is what we want
            return RelationObjectTypesCanBeNull
                ? ParentObjectTypeGetter2.Value(relationType)
                : ParentObjectTypeGetter1.Value(relationType);
        }

        /// <summary>
        /// Same version split as GetParentObjectType, applied to the child side.
        /// </summary>
        internal static Guid? GetChildObjectType(this IRelationType relationType)
        {
            return RelationObjectTypesCanBeNull
                ? ChildObjectTypeGetter2.Value(relationType)
                : ChildObjectTypeGetter1.Value(relationType);
        }

        /// <summary>
        /// Below 8.6.0 both object types must have values, because .Value on a null Guid? throws
        /// InvalidOperationException. The older constructor takes no bidirectional flag, so
        /// biDirectional has no effect in that branch.
        /// </summary>
        internal static RelationType CreateRelationType(string name, string alias, bool biDirectional, Guid? parentObjectType, Guid? childObjectType)
        {
            return RelationObjectTypesCanBeNull
                ? _relationTypeCtor2.Value(name, alias, biDirectional, parentObjectType, childObjectType)

                // order of arguments is different, because of different ctor implementations
                : RelationTypeCtor1.Value(childObjectType.Value, parentObjectType.Value, alias, name);
        }

        /// <summary>
        /// Reads LabelOnTop by name with false as the default argument; this accessor and the ones
        /// below go through GetOptionalPropertyValue and SetOptionalPropertyValue rather than typed
        /// members.
        /// </summary>
        internal static bool GetLabelOnTop(this PropertyType propertyType)
        {
            return propertyType.GetOptionalPropertyValue("LabelOnTop", false);
        }

        internal static void SetLabelOnTop(this PropertyType propertyType, bool value)
        {
            propertyType.SetOptionalPropertyValue("LabelOnTop", value);
        }

        internal static string GetMandatoryMessage(this PropertyType propertyType)
        {
            return propertyType.GetOptionalPropertyValue("MandatoryMessage", string.Empty);
        }

        internal static void SetMandatoryMessage(this PropertyType propertyType, string value)
        {
            propertyType.SetOptionalPropertyValue("MandatoryMessage", value);
        }

        internal static string GetValidationRegExpMessage(this PropertyType propertyType)
        {
            return propertyType.GetOptionalPropertyValue("ValidationRegExpMessage", string.Empty);
        }

        internal static void SetValidationRegExpMessage(this PropertyType propertyType, string value)
        {
            propertyType.SetOptionalPropertyValue("ValidationRegExpMessage", value);
        }

        // propertygroup.alias was only introduced in Umbraco v8.6
        // before this it was simply name
        internal static string GetAlias(this PropertyGroup propertyGroup)
        {
            return propertyGroup.GetOptionalPropertyValue("Alias", string.Empty);
        }

        internal static void SetAlias(this PropertyGroup propertyGroup, string value)
        {
            propertyGroup.SetOptionalPropertyValue("Alias", value);
        }

        /// <summary>
        /// Only MediaKey takes part in serialization, under the name mediaKey, because the class
        /// opts in with DataContract.
        /// </summary>
        [DataContract]
        internal class MediaWithCropsDto
        {
            [DataMember(Name = "mediaKey")]
            public Guid MediaKey { get; set; }
        }

        /// <summary>
        /// Fills only groups whose Alias is null; a group that already has an alias, even an empty
        /// one, keeps it. For example, on 8.18.0 ComparePrecedenceTo(8.17.0) is positive, so the
        /// alias comes from the group name; on 8.16.2 it is negative, so the alias becomes empty.
        /// </summary>
        private static void SetPropertyGroupAlias(ContentTypeArtifactBase artifact)
        {
            foreach (var groupArtifact in artifact.PropertyGroups)
            {
                if (groupArtifact.Alias == null)
                {
                    // It's not clear/standard when this changed but this is the version that was used to test this 
                    if (Version.ComparePrecedenceTo(VERSION_8_17_0) >= 0)
                    {
                        // The from / to name may have been localized but we cannot access that information,
                        // therefore just make the safe alias a localized version of the name, else a technical name
                        groupArtifact.Alias = groupArtifact.Name.ToSafeAlias(true);
                    }
                    else
                    {
                        // An empty string rather than null, so no group alias is left null after
                        // conversion.
                        groupArtifact.Alias = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the group Type by name with (short)0 as the default argument.
        /// </summary>
        internal static short GetPropertyGroupType(this PropertyGroup propertyGroup)
        {
            return propertyGroup.GetOptionalPropertyValue("Type", (short)0);
        }

        internal static void SetPropertyGroupType(this PropertyGroup propertyGroup, short value)
        {
            propertyGroup.SetOptionalPropertyValue("Type", value);
        }

        /// <summary>
        /// Returns null when the content type has no HistoryCleanup member or its value is null;
        /// otherwise it copies the three settings by name into a new artifact settings object. The
        /// (bool) unboxing needs a non-null PreventCleanup, while the two int? casts accept null.
        /// </summary>
        internal static DocumentTypeArtifact.ContentVersionCleanupPolicySettings GetHistoryCleanupPolicy(IContentType contentType)
        {
            if (!ReflectionUtility.HasProperty(contentType, HistoryCleanupPropertyName))
            {
                return null;
            }

            var policySettings = ReflectionUtility.GetPropertyValue(contentType, HistoryCleanupPropertyName);
            if (policySettings == null)
            {
                return null;
            }

            return new DocumentTypeArtifact.ContentVersionCleanupPolicySettings
            {
                PreventCleanup = (bool)ReflectionUtility.GetPropertyValue(policySettings, nameof(DocumentTypeArtifact.ContentVersionCleanupPolicySettings.PreventCleanup)),
                KeepAllVersionsNewerThanDays = (int?)ReflectionUtility.GetPropertyValue(policySettings, nameof(DocumentTypeArtifact.ContentVersionCleanupPolicySettings.KeepAllVersionsNewerThanDays)),
                KeepLatestVersionPerDayForDays = (int?)ReflectionUtility.GetPropertyValue(policySettings, nameof(DocumentTypeArtifact.ContentVersionCleanupPolicySettings.KeepLatestVersionPerDayForDays))
            };
        }

        /// <summary>
        /// Does nothing for a null policy or when the content type lacks HistoryCleanup. Otherwise
        /// it builds a fresh instance of that member's declared type, copies the three values onto
        /// it by name and only then assigns it, so the content type is never given a partly filled
        /// object.
        /// </summary>
        internal static void SetHistoryCleanupPolicy(this IContentType contentType, DocumentTypeArtifact.ContentVersionCleanupPolicySettings historyCleanupPolicy)
        {
            if (historyCleanupPolicy == null
                || ReflectionUtility.HasProperty(contentType, HistoryCleanupPropertyName) == false)
            {
                return;
            }

            // Activator.CreateInstance with only a type needs a public parameterless constructor
            // on the declared member type.
            var policySettings = Activator.CreateInstance(ReflectionUtility.GetPropertyType(contentType, HistoryCleanupPropertyName));
            ReflectionUtility.SetPropertyValue(policySettings, nameof(DocumentTypeArtifact.ContentVersionCleanupPolicySettings.PreventCleanup), historyCleanupPolicy.PreventCleanup);
            ReflectionUtility.SetPropertyValue(policySettings, nameof(DocumentTypeArtifact.ContentVersionCleanupPolicySettings.KeepAllVersionsNewerThanDays), historyCleanupPolicy.KeepAllVersionsNewerThanDays);
            ReflectionUtility.SetPropertyValue(policySettings, nameof(DocumentTypeArtifact.ContentVersionCleanupPolicySettings.KeepLatestVersionPerDayForDays), historyCleanupPolicy.KeepLatestVersionPerDayForDays);
            ReflectionUtility.SetPropertyValue(contentType, HistoryCleanupPropertyName, policySettings);
        }

        // created in [7.6.5, 7.8.2[, not in earlier/later versions
        internal static NamedUdiRange CreateNamedUdiRange(GuidUdi guidUdi, string name, string selector)
        {
            // When the constructor rejects the arguments with ArgumentException, the range is
            // built with the selector "this", and Selector is then overwritten by reflection with
            // the requested value.
            try
            {
                return new NamedUdiRange(guidUdi, name, selector);
            }
            catch (ArgumentException)
            {
                var range = new NamedUdiRange(guidUdi, name, "this");
                range.SetPropertyValue(nameof(NamedUdiRange.Selector), selector, true);
                return range;
            }
            catch
            {
                // Any other exception propagates with its original stack trace.
                throw;
            }
        }

        // created in [7.6.5, 7.8.2[, not in earlier/later versions
        // in [7.6.5, 7.8.0[ the ctor disallows selector === 'this'
        internal static UdiRange CreateUdiRange(Udi udi, string selector)
        {
            // Same fallback as CreateNamedUdiRange: build with "this", then set Selector by
            // reflection.
            try
            {
                return new UdiRange(udi, selector);
            }
            catch (ArgumentException)
            {
                var range = new UdiRange(udi, "this");
                range.SetPropertyValue(nameof(UdiRange.Selector), selector, true);
                return range;
            }
            catch
            {
                throw;
            }
        }
    }
}
