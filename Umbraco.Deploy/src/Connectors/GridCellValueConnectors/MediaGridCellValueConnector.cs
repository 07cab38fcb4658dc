using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Models;
using Umbraco.Core.Models.GridValue;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.GridCellValueConnectors
{
    /// <summary>
    /// Provides a base class for media grid control value connectors.
    /// </summary>
    public class MediaGridCellValueConnector : GridCellValueConnectorBase2
    {
        /// <summary>
        /// Provides information about a grid media value.
        /// </summary>
        internal class MediaValue
        {
            /// <summary>
            /// Gets or sets the Media Id.
            /// </summary>
            /// <value>
            /// The Media Id.
            /// </value>
            /// <remarks>The id can be an Integer, Guid or Udi.
            /// Eg. { "id": 4, "image": "/media/3105/coffee.jpg" }
            /// <para>
            /// {"id": "umb://media/7f14244afe104f0a949eaeaffda73d97", "image": "/media/3105/coffee.jpg"}
            /// </para>
            /// </remarks>
            [JsonProperty("id")]
            public object Id { get; set; }

            /// <summary>
            /// Gets or sets the Image.
            /// </summary>
            /// <value>
            /// The Image.
            /// </value>
            [JsonProperty("image")]
            public string Image { get;set; }

            /// <summary>
            /// Gets or sets the Focal Point.
            /// </summary>
            /// <value>
            /// The Focal Point.
            /// </value>
            [JsonProperty("focalPoint")]
            public Focalpoint FocalPoint { get; set; }

            /// <summary>
            /// Gets or sets the Caption.
            /// </summary>
            /// <value>
            /// The Caption.
            /// </value>
            [JsonProperty("caption")]
            public string Caption { get; set; }
        }

        /// <summary>
        /// Provides information about a grid media focal point.
        /// </summary>
        internal class Focalpoint
        {
            /// <summary>
            /// Gets or sets the Focal Point Top Positon.
            /// </summary>
            /// <value>
            /// The Focal Point Top Positon.
            /// </value>
            [JsonProperty("top")]
            public float Top { get;set; }

            /// <summary>
            /// Gets or sets the Focal Point Left Positon.
            /// </summary>
            /// <value>
            /// The Focal Point Left Positon.
            /// </value>
            [JsonProperty("left")]
            public float Left { get; set; }
        }

        /// <summary>
        /// Records media ids that cannot be resolved, so they can be looked at without stopping the
        /// deploy.
        /// </summary>
        private readonly ILogger _logger;

        [Obsolete("Please use the constructor taking all parameters. This constructor will be removed in a future version.")]
        public MediaGridCellValueConnector(ILogger logger)
        {
            _logger = logger;
        }

        public MediaGridCellValueConnector(IEntityService entityService, ILocalLinkParser localLinkParser, ILogger logger)
            : base(entityService, localLinkParser)
        {
            _logger = logger;
        }

        #region Overrides of DataValueConnectorBase

        /// <summary>
        /// Get a value indicating whether this connector can connect a grid control value.
        /// </summary>
        /// <param name="view">The alias of the Grid Editor type.</param>
        /// <returns>A value indicating whether this connector can connect the grid control editor with specified alias.</returns>
        public override bool IsConnector(string view) => view == "media";

        /// <summary>
        /// Gets the value of a grid control.
        /// </summary>
        /// <param name="control">The grid control.</param>
        /// <param name="dependencies">Define artifact dependencies.</param>
        /// <param name="contextCache"></param>
        /// <returns>value of this grid control.</returns>
        public override string GetValue(GridControl control, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            var valueString = control.Value.ToString();
            // An empty value is returned as is, with no dependency added.
            if (string.IsNullOrEmpty(valueString)) return valueString;

            // Try/Catch is here because the Grid Media Editor is saving plain "umb://media/9c9c35a56ae94b63bc29e8e1eff0cf89"
            // strings like this for cropped images that have no selected media.
            try
            {

                var mediaValue = JsonConvert.DeserializeObject<MediaValue>(valueString);
                // A missing or blank id is kept as is, because there is no media item to depend
                // on.
                if (string.IsNullOrWhiteSpace(mediaValue.Id?.ToString()))
                {
                    _logger.Debug<MediaGridCellValueConnector>("No media-id to resolve for grid editor: '{controlEditorAlias}'.", control.Editor.Alias);
                    return valueString;
                }

                // The Id should always be an Integer, but we handle Guids and Udis just in case this behaviour changes.
                var nodeIdAttempt = mediaValue.Id.ToString().TryConvertTo<int>();

                // The Id is an Int.
                if (nodeIdAttempt.Success)
                {
                    // For example a stored id of 1234 becomes the media item's udi string if that
                    // item exists locally.
                    var udi = GetUdi(nodeIdAttempt.Result, UmbracoObjectTypes.Media, contextCache);
                    if (udi != null)
                    {
                        mediaValue.Id = udi.ToString();
                        valueString = JToken.FromObject(mediaValue).ToString();

                        // The media item only has to exist on the target, so the dependency mode
                        // is Exist.
                        dependencies.Add(new ArtifactDependency(udi, false, ArtifactDependencyMode.Exist));
                        return valueString;
                    }

                    _logger.Info<MediaGridCellValueConnector>("Could not convert media-id '{result}' to Udi. Please ensure that a media item with this id actually exist in the media library.", nodeIdAttempt.Result);
                    // An id that cannot be resolved is cleared, so the value never carries a
                    // site-local id that would mean something else on another site.
                    mediaValue.Id = null;
                    valueString = JToken.FromObject(mediaValue).ToString();
                    return valueString;
                }


                // The Id is a Guid or an Udi.
                GuidUdi guidUdi = null;
                if (Guid.TryParse(mediaValue.Id.ToString(), out var mediaKey))
                    guidUdi = new GuidUdi(Umbraco.Core.Constants.UdiEntityType.Media, mediaKey);
                else
                    GuidUdi.TryParse(mediaValue.Id.ToString(), out guidUdi);
                if (guidUdi != null)
                {
                    mediaValue.Id = guidUdi.ToString();
                    valueString = JToken.FromObject(mediaValue).ToString();
                    dependencies.Add(new ArtifactDependency(guidUdi, false, ArtifactDependencyMode.Exist));
                    return valueString;
                }

                // Sanity check
                throw new InvalidOperationException($"Could not read media-id as integer. Value was: '{mediaValue.Id}'");
            }
            catch (JsonReaderException ex)
            {
                // Wraps the parse error with the editor alias so the failing grid cell can be
                // found.
                throw new JsonReaderException($"Invalid JSON value for grid editor: '{control.Editor.Alias}'.", ex);
            }
        }

        /// <summary>
        /// Sets a value on a grid control.
        /// </summary>
        /// <param name="control">The grid control.</param>
        /// <param name="contextCache"></param>
        public override void SetValue(GridControl control, IContextCache contextCache)
        {
            var valueString = control.Value.ToString();
            if (string.IsNullOrWhiteSpace(valueString))
            {
                // Unlike GetValue, a blank value is left untouched rather than returned.
                return;
            }

            // Try/Catch is here because the Grid Media Editor is saving plain "umb://media/9c9c35a56ae94b63bc29e8e1eff0cf89"
            // strings like this for cropped images that have no selected media.
            try
            {
                var mediaValue = JsonConvert.DeserializeObject<MediaValue>(valueString);

                if (string.IsNullOrWhiteSpace(mediaValue.Id?.ToString()))
                {
                    _logger.Debug<MediaGridCellValueConnector>("No media-id to resolve for grid editor: '{controlEditorAlias}'.", control.Editor.Alias);
                    // The value is re-serialized through the model even when there is no id to
                    // convert.
                    control.Value = JToken.FromObject(mediaValue);
                    return;
                }

                // The Id should always be an Udi.
                var udi = GuidUdi.Parse(mediaValue.Id.ToString());
                if (udi != null)
                {
                    // A udi with no local node throws instead of clearing the id, so a missing
                    // media item stops the import.
                    var nodeId = GetNodeId(udi, contextCache);
                    if (!nodeId.HasValue)
                        throw new NullReferenceException($"Could not convert media-udi '{udi}' to id.");

                    // The id is written back as an integer, the form GetValue expects to read.
                    mediaValue.Id = int.Parse(nodeId.ToString());
                    control.Value = JToken.FromObject(mediaValue);
                    return;
                }

                // Sanity check
                throw new InvalidOperationException($"Could not read media as Udi. Value was: '{mediaValue.Id}'");
            }
            catch (JsonReaderException ex)
            {
                throw new JsonReaderException($"Invalid JSON value for grid editor: '{control.Editor.Alias}'.", ex);
            }
        }

        #endregion
    }
}
