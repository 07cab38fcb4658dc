/*
 * Translates member group picker values between local integer ids and group names, so a value can
 * move to an environment where the ids differ. ToArtifact turns a comma-separated id string into a
 * comma-separated name string. FromArtifact looks up each name on the target and writes back that
 * environment's ids. Both lookups go through the context cache with the member group service.
 */
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.ValueConnectors
{
    public class MemberGroupPickerValueConnector : ValueConnectorBase
    {
        private readonly IMemberGroupService _memberGroupService;

        public MemberGroupPickerValueConnector(IMemberGroupService memberGroupService)
        {
            _memberGroupService = memberGroupService;
        }

        public sealed override IEnumerable<string> PropertyEditorAliases { get; } = new[] { Constants.PropertyEditors.Aliases.MemberGroupPicker };

        public sealed override string ToArtifact(object value, PropertyType propertyType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            if (!IsValidInputValue(value))
            {
                return string.Empty;
            }

            // Every piece must be an integer, for example "3,7" gives [3, 7]. An empty piece, as
            // in "3,,7", makes int.Parse throw.
            var ids = value.ToString().Split(',').Select(int.Parse).ToList();
            if (!ids.Any())
            {
                return string.Empty;
            }

            var memberGroups = contextCache.GetMemberGroupsByIds(_memberGroupService, ids);
            return string.Join(",", memberGroups.Select(x => x.Name));
        }

        public sealed override object FromArtifact(string value, PropertyType propertyType, object currentValue, IContextCache contextCache)
        {
            if (value.IsNullOrWhiteSpace())
            {
                // Got nothing to map
                return null;
            }

            // Names are used exactly as split, without trimming.
            var memberGroupNames = value.Split(',');
            var memberGroups = new List<IMemberGroup>();
            foreach (var memberGroupName in memberGroupNames)
            {
                var memberGroup = contextCache.GetMemberGroupByName(_memberGroupService, memberGroupName);
                if (memberGroup == null)
                {
                    // The first name that is missing on the target aborts the whole value with
                    // this exception, so a partial id list is never returned.
                    throw new System.NotSupportedException("Target does not contain a MemberGroup with the name: " + memberGroupName);
                }
                memberGroups.Add(memberGroup);
            }

            // The ids belong to the target, so "Editors,Members" might come back as "12,15".
            return string.Join(",", memberGroups.Select(x => x.Id));
        }

        /// <summary>
        /// Only a non-null value whose runtime type is exactly string and that has non-whitespace
        /// content passes. Any other type gives an empty artifact.
        /// </summary>
        private static bool IsValidInputValue(object value)
        {
            if (value == null)
            {
                return false;
            }

            if (value.GetType() != typeof(string))
            {
                return false;
            }

            if (value.ToString().IsNullOrWhiteSpace())
            {
                return false;
            }

            return true;
        }
    }
}
