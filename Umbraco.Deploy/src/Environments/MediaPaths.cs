using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Umbraco.Core;
using Umbraco.Core.Logging;
using Umbraco.Core.Models;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.DatabaseModelDefinitions;
using Umbraco.Core.Services;
using Constants = Umbraco.Core.Constants;

namespace Umbraco.Deploy.Environments
{
    [Obsolete("Used for caching media item lookups <7.8.0 before the cmsMedia table was implemented.")]
    internal class MediaPaths : IMediaPaths
    {
        private readonly DatabaseContext _dbContext;
        private readonly ILogger _logger;
        private Dictionary<string, MediaIdent> _mediaPathCache;
        private readonly object _mediaPathCacheLock = new object();
        private Dictionary<int, string> _mediaPathXCache;

        public MediaPaths(DatabaseContext dbContext, ILogger logger)
        {
            // Both dependencies are required up front. The database is not queried until the first
            // Get call.
            _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public MediaIdent Get(string mediaPath)
        {
            lock (_mediaPathCacheLock)
            {
                // Lazy fill on first lookup. Both maps are created together under the lock, so the
                // event handlers never see one map without the other.
                if (_mediaPathCache == null)
                {
                    _mediaPathCache = new Dictionary<string, MediaIdent>();
                    _mediaPathXCache = new Dictionary<int, string>();

                    // Handlers are attached once, on first use, and stay attached for the life of
                    // this instance. They are attached before the fill, while this lock is held,
                    // so their changes wait until the fill ends.
                    RegisterMediaPathCacheRefreshers();
                    PopulateCache();
                }

                // A path that is not cached gives null rather than throwing. Keys are compared
                // case-sensitively.
                return _mediaPathCache.TryGetValue(mediaPath, out var ident) ? ident : null;
            }
        }

        private void PopulateCache()
        {
            // from PropertyEditors.MediaPickerPropertyEditor+MediaSubscriber
            const string getAllMediaNodesSql = @"SELECT cmsPropertyData.dataNvarchar, cmsPropertyData.dataNtext, umbracoNode.id, umbracoNode.uniqueID 
                            FROM cmsPropertyData
                            INNER JOIN cmsPropertyType ON cmsPropertyType.id = cmsPropertyData.propertytypeid
                            INNER JOIN umbracoNode ON umbracoNode.id = cmsPropertyData.contentNodeId
                            WHERE cmsPropertyType.Alias = (@alias)
                                AND umbracoNode.id IN (SELECT umbracoNode.id
                                    FROM umbracoNode 
		                            INNER JOIN cmsContent ON cmsContent.nodeId = umbracoNode.id
		                            INNER JOIN cmsContentType ON cmsContentType.nodeId = cmsContent.contentType
		                            INNER JOIN cmsPropertyType ON cmsPropertyType.contentTypeId = cmsContentType.nodeId
		                            WHERE cmsPropertyType.Alias = (@alias) AND umbracoNode.nodeObjectType = (@nodeObjectType))
                                AND (cmsPropertyData.dataNvarchar IS NOT NULL OR cmsPropertyData.dataNtext IS NOT NULL)";

            // for some reason.. some medias don't have a url = scanning all properties whatever their value
            foreach (var mediaNodeRow in _dbContext.Database.Query<dynamic>(getAllMediaNodesSql, new { alias = Constants.Conventions.Media.File, nodeObjectType = Constants.ObjectTypes.Media }))
            {
                // Each row is one file property value. The id and unique id make up the MediaIdent
                // stored against the path.
                var id = (int) mediaNodeRow.id;
                var uniqueId = (Guid) mediaNodeRow.uniqueID;

                // dataNvarchar will be the default value for resolved url 
                // On select query above, the database seems to be trimming whitespace, not sure why as we aren't using "Trim".
                if (mediaNodeRow.dataNvarchar != null && TryMatch(id, uniqueId, (string) mediaNodeRow.dataNvarchar)) continue;

                // otherwise check for dataNtext which the RTE will use since we've stored all media links like {locallink:1044}
                if (mediaNodeRow.dataNtext != null)
                    TryMatch(id, uniqueId, (string) mediaNodeRow.dataNtext);
            }

            // The count is of distinct paths. Rows whose text held no "/media/" path, or whose
            // path was taken over by another row, add nothing.
            _logger.Info<MediaPaths>($"Cached {_mediaPathCache.Count} media paths.");
        }

        // see ImageCropperPropertyValueEditor.Deserialize and RTE (from 6.2, but should work for earlier versions)
        // path may not have a leading slash, eg it may be 'media/123/image.png' where '123/image.png' is its Path
        private static readonly Regex MediaPathPattern = new Regex("(/media/.+?)(?:['\"]|$)", RegexOptions.Compiled);
        /// <summary>
        /// Stores the first "/media/..." run found in the text, ending at a quote or at end of
        /// text. For "&lt;img src=\"/media/1050/a.png\" /&gt;" the key is "/media/1050/a.png". A
        /// later row or save with the same path overwrites the earlier owner.
        /// </summary>
        private bool TryMatch(int id, Guid uniqueId, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            var match = MediaPathPattern.Match(text);
            if (!match.Success || match.Groups.Count != 2) return false;
            var mediaIdent = new MediaIdent(id, new GuidUdi(Constants.UdiEntityType.Media, uniqueId));
            var mediaPath = match.Groups[1].Value;
            _mediaPathCache[mediaPath] = mediaIdent;
            // Reverse map from media id to its cached path, so a save or delete can find and drop
            // the old path key without scanning the forward map.
            _mediaPathXCache[mediaIdent.Id] = mediaPath;
            return true;
        }

        private void RegisterMediaPathCacheRefreshers()
        {
            MediaService.Saved += (sender, args) =>
            {
                lock (_mediaPathCacheLock)
                {
                    foreach (var media in args.SavedEntities)
                    {
                        // remove the previous entry if any
                        if (_mediaPathXCache.TryGetValue(media.Id, out var mediaPath))
                            _mediaPathCache.Remove(mediaPath);

                        // this gets the media file url using the property editor
                        // so what we get here is the "current" url, based upon the current property value,
                        // not some auto-replaced value
                        mediaPath = media.GetUrl(Constants.Conventions.Media.File, _logger);

                        // Whatever path GetUrl returns is used as the key as it stands, without
                        // the pattern match used when filling from the database.
                        _mediaPathCache[mediaPath] = new MediaIdent(media);
                        _mediaPathXCache[media.Id] = mediaPath;
                    }
                }
            };

            MediaService.Deleted += (sender, args) =>
            {
                lock (_mediaPathCacheLock)
                {
                    foreach (var media in args.DeletedEntities)
                    {
                        // note - when a media is trashed, its url does not change - it only changes
                        // when it is moved back under an non-trashed node, so don't do anything to the
                        // cache here because either the media has already been removed from the cache
                        // or - the media that is being trashed is not here anymore because someone changed
                        // the file url on the media picker and it's already gone

                        // until we rebuild the cache, deploy would assume media in the recycle bin do not exist

                        // remove this media
                        if (_mediaPathXCache.TryGetValue(media.Id, out var mediaPath))
                        {
                            _mediaPathXCache.Remove(media.Id);
                            _mediaPathCache.Remove(mediaPath);
                        }
                    }
                }
            };

            MediaService.EmptiedRecycleBin += (sender, args) =>
            {
                lock (_mediaPathCacheLock)
                {
                    // Only ids that were cached have anything to remove. Other ids are ignored.
                    foreach (var id in args.Ids)
                    {
                        // remove all entries
                        if (_mediaPathXCache.TryGetValue(id, out var mediaPath))
                        {
                            _mediaPathXCache.Remove(id);
                            _mediaPathCache.Remove(mediaPath);
                        }
                    }
                }
            };
        }
    }
}
