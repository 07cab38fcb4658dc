using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.PublishedCache;
using Umbraco.Deploy.Checksums;
using Umbraco.Deploy.Connectors.ServiceConnectors.Wrappers;

namespace Umbraco.Deploy.Artifacts.Content
{
    /// <summary>
    /// Represents a member artifact.
    /// </summary>
    public class MemberArtifact : ContentArtifactBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MemberArtifact"/> class.
        /// </summary>
        /// <param name="udi">The entity Udi.</param>
        public MemberArtifact(GuidUdi udi)
            : base(udi)
        { }

        /// <summary>
        /// Gets or sets the alias.
        /// </summary>
        public string Alias => Name;

        /// <summary>
        /// Gets or sets the comments.
        /// </summary>
        public string Comments { get; set; }

        /// <summary>
        /// Gets or sets the email.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the member is approved.
        /// </summary>
        public bool IsApproved { get; set; }

        /// <summary>
        /// Gets or sets the raw password value.
        /// </summary>
        public string RawPasswordValue { get; set; }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the member groups.
        /// </summary>
        public IList<MemberGroup> Groups { get; set; }

        /// <summary>
        /// Gets or sets the properties for all/invariant cultures, and segments.
        /// </summary>
        /// <remarks>
        /// <para>Indexed by property type alias + segment, then by culture.</para>
        /// <para>The invariant culture is represented by a null culture.</para>
        /// </remarks>
        public IDictionary<string, IDictionary<string, PropertyValueWithSegments>> Properties { get; set; }

        /// <summary>
        /// Represents a member group.
        /// </summary>
        /// <remarks>Local, no need for a Udi.</remarks>
        public class MemberGroup
        {
            /// <summary>
            /// Gets or sets the key of the member group.
            /// </summary>
            public Guid Key { get; set; }

            /// <summary>
            /// Gets or sets the name of the member group.
            /// </summary>
            public string Name { get; set; }
        }
    }
}
