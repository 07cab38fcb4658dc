/*
 * Imports back-office users from JSON ".courier" files in data/backoffice/users into the Umbraco
 * database. A user whose email is not yet in the database is created, along with its start nodes
 * and a user group, which is created if needed; an existing user is re-enabled and given the
 * file's password hash. ImportUsersFromDisk wraps InsertUsers in a database scope and sets a flag,
 * so renaming the processed files is queued rather than done at once. The queued rename runs only
 * after the scope has been completed and disposed. Renamed files get a leading underscore, which
 * later runs skip, and the static UserUpdated event reports them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NPoco;
using Umbraco.Core.Logging;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Deploy.Cloud.Configuration;
using Umbraco.Deploy.Cloud.Models;
using System.IO;
using Newtonsoft.Json;
using Umbraco.Core.Scoping;
using Umbraco.Deploy.Disk;
using Umbraco.Deploy.Events;
using Umbraco.Deploy.Work.WorkItems;

namespace Umbraco.Deploy.Cloud.Initializing
{
    internal class CloudUsersInitializer
    {
        private readonly ILogger _logger;
        private readonly string _siteRoot;
        /// <summary>
        /// Raised after renaming, with one DiskFileReference per renamed file; it is not raised
        /// when InsertUsers ran with processAll set.
        /// </summary>
        public static EventHandler<DiskFilesEventArgs> UserUpdated;
        /// <summary>
        /// True only while ImportUsersFromDisk is inside InsertUsers; it makes InsertUsers store
        /// its rename in _pendingFileHandling instead of running it.
        /// </summary>
        private bool _deferFileHandling;
        private Action _pendingFileHandling;
        private const string NodeIdFromGuidSql = @"SELECT id FROM umbracoNode WHERE uniqueID = @uniqueId";
        private const string UserGroupIdFromAlias = @"SELECT id FROM umbracoUserGroup WHERE userGroupAlias = @userGroupAlias";
        private const string UserIdSelectSql = @"SELECT id FROM umbracoUser WHERE userEmail = @0";
        /// <summary>
        /// Matched by email; besides replacing the hash, it clears the disabled and no-console
        /// flags, so the user can sign in again.
        /// </summary>
        private const string UserUpdateSql = @"UPDATE [umbracoUser] SET userDisabled = 0 , userNoConsole = 0, [userPassword] = @0 WHERE [userEmail] = @1";
        public CloudUsersInitializer(string siteRoot, ILogger logger)
        {
            _siteRoot = siteRoot;
            _logger = logger;
        }
        public void ImportUsersFromDisk(DiskReadWorkItem diskReadWorkItem, CancellationToken token)
        {
            var committed = false;
            // Clears any action left from an earlier call, so a stale rename cannot run after this
            // import.
            _pendingFileHandling = null;
            using (var scope = diskReadWorkItem.ScopeProvider.CreateScope())
            {
                bool inserted;
                // Deferring keeps files unrenamed unless the transaction is kept; renaming first
                // and then rolling back would mark files handled whose users never reached the
                // database.
                _deferFileHandling = true;
                try
                {
                    inserted = InsertUsers(scope.Database);
                }
                finally
                {
                    // Reset in finally so that an exception from InsertUsers does not leave later
                    // direct calls to InsertUsers deferring their renames.
                    _deferFileHandling = false;
                }
                // InsertUsers returns true on every path, so cancellation alone decides this;
                // without scope.Complete, disposing the scope discards the inserts.
                if (!token.IsCancellationRequested && inserted)
                {
                    scope.Complete();
                    committed = true;
                    diskReadWorkItem.AppendLogLine();
                    diskReadWorkItem.AppendLogLine("DONE INSERTING USERS.");
                    _logger.Info<CloudUsersInitializer>("Done inserting users");
                }
                else
                {
                    diskReadWorkItem.AppendLogLine();
                    diskReadWorkItem.AppendLogLine("INSERTING USES FAILED.");
                    _logger.Info<CloudUsersInitializer>("Inserting users failed");
                }
            }

            // Placed after the using block, so the scope is already disposed when the files are
            // renamed.
            if (committed)
            {
                _pendingFileHandling?.Invoke();
            }
            _pendingFileHandling = null;
        }
        /// <summary>
        /// With processAll, files that already start with "_" are read as well, and no UserUpdated
        /// event is raised. Outside ImportUsersFromDisk the rename happens immediately. It returns
        /// true whether or not the folder or any files exist.
        /// </summary>
        public bool InsertUsers(IUmbracoDatabase db, bool processAll = false)
        {
            var userConfigMgr = new BackOfficeUserConfigManager(_logger, _siteRoot);
            var storageFolder = new DirectoryInfo(Path.Combine(_siteRoot, "data", "backoffice", "users"));
            if (storageFolder.Exists)
            {
                var userFiles = storageFolder.GetFiles("*.courier").ToList();
                if (!processAll)
                {
                    // A leading underscore marks a file that an earlier run has already handled.
                    userFiles = userFiles.Where(x => !x.Name.StartsWith("_")).ToList();
                }
                if (userFiles.Any())
                {
                    var handledFiles = new List<FileInfo>();
                    foreach (var userFile in userFiles)
                    {
                        using (var r = userFile.OpenText())
                        {
                            var user = JsonConvert.DeserializeObject<BackOfficeUser>(r.ReadToEnd());
                            // A file whose JSON yields null is skipped before it is added to
                            // handledFiles, so it keeps its name and is read again next time.
                            if(user == null)
                            {
                                continue;
                            }
                            // The bool from HandleUser is not checked, so a file whose user could
                            // not be created is still added to handledFiles below.
                            HandleUser(db, user, userConfigMgr);
                        }

                        // Only underscored files, which are read only when processAll is set, are
                        // left out, so they are not renamed to "__name".
                        if (!userFile.Name.StartsWith("_"))
                        {
                            handledFiles.Add(userFile);
                        }
                    }

                    // Lists every file read, including skipped ones, without the extension; for
                    // example "jo.courier, ann.courier" becomes "jo, ann".
                    var summary = string.Join(", ", userFiles.Select(x => x.Name.Replace(".courier", "")));
                    _logger.Debug<CloudUsersInitializer>("Users updated: {summary}", summary);

                    if (_deferFileHandling)
                    {
                        // The closure captures this call's handledFiles and processAll, and
                        // ImportUsersFromDisk invokes it after commit.
                        _pendingFileHandling = () => RenameHandledFiles(handledFiles, processAll);
                    }
                    else
                    {
                        RenameHandledFiles(handledFiles, processAll);
                    }

                }
            }

            return true;
        }

        private void RenameHandledFiles(List<FileInfo> handledFiles, bool processAll)
        {
            // Each "jo.courier" becomes "_jo.courier" in the same folder; handledUsers holds the
            // new full paths. The rename happens even when processAll is set.
            var handledUsers = handledFiles.Select(x => RenameFile(x.Name, $"_{x.Name}", x.FullName)).ToList();
            if (processAll)
            {
                return;
            }
            if (handledUsers.Any())
            {
                // The name comes from the renamed path, so it keeps the underscore:
                // ".../_jo.courier" gives "_jo".
                var userFiles = handledUsers.Select(x => new DiskFileReference(GetUsernameFromPath(x), "Backoffice User", new[] {x}));
                UserUpdated?.Invoke(this, new DiskFilesEventArgs(userFiles, string.Empty, string.Empty));
            }
        }

        private string RenameFile(string name, string newName, string fullName)
        {
            // string.Replace swaps every occurrence of the file name in the full path, not only
            // the final segment.
            var newFile = fullName.Replace(name, newName);
            // File.Move throws when the destination exists, so an earlier target is deleted first.
            if(File.Exists(newFile))
                File.Delete(newFile);

            if (!File.Exists(newFile))
                File.Move(fullName, newFile);

            // Removes the source if it is still present after the move step.
            if(File.Exists(fullName))
                File.Delete(fullName);

            return newFile;
        }


        private string GetUsernameFromPath(string filePath)
        {
               // Either separator ends the folder part; with none, index is -1 and the whole
               // path is kept.
               var index = filePath.LastIndexOfAny(new[] { '\\', '/' });
                return filePath.Substring(index +1).Replace(".courier","");
        }
        /// <summary>
        /// Returns true when the user already existed (whether or not the update changed a row) or
        /// was inserted. It returns false only when the group alias is unknown and the config lists
        /// no sections to create the group with.
        /// </summary>
        private bool HandleUser(IUmbracoDatabase db, BackOfficeUser user, BackOfficeUserConfigManager userConfigMgr)
        {
            // A site setting chooses which of the two hashes stored in the file is written to the
            // database.
            var passwordHash = ConfigurationExtensions.UseLegacyEncodingForBackofficeUsers(_siteRoot) ? user.HashedPasword : user.ModernHashedPasword;
            if (UserExist(user, db))
            {
                // Counts as updated only when exactly one row matched the email; otherwise nothing
                // is logged and true is still returned.
                if (UpdateUserPassword(db, user, passwordHash))
                {
                    _logger.Info<CloudUsersInitializer>("Password updated for user: {email}", user.Email);
                }

                return true;
            }

            var userConfig = userConfigMgr.GetBackOfficeUserConfig(_logger, user);

            // -1 means no start node; InsertUser writes a start-node row only for other values. A
            // lookup that returns 0 is treated as not found and keeps -1.
            var contentStartNode = -1;
            var mediaStartNode = -1;
            if (userConfig.StartNodeContent != Guid.Empty)
            {
                var node = db.ExecuteScalar<int>(NodeIdFromGuidSql, new {uniqueId = userConfig.StartNodeContent});

                if (node != 0)
                {
                    contentStartNode = node;
                }
            }

            if (userConfig.StartNodeMedia != Guid.Empty)
            {
                var node = db.ExecuteScalar<int>(NodeIdFromGuidSql, new {uniqueId = userConfig.StartNodeMedia});

                if (node != 0)
                {
                    mediaStartNode = node;
                }

            }

            // A result of 0 is treated as no existing group with this alias.
            var userGroupId = db.ExecuteScalar<int>(UserGroupIdFromAlias, new {userGroupAlias = userConfig.UserGroup.Alias});

            if (userGroupId == 0)
            {
                // A missing group is created only when the config lists at least one allowed
                // section; otherwise the user is not inserted.
                if (!userConfig.UserGroup.AllowedSections.Any())
                {
                    _logger.Warn<CloudUsersInitializer>("Could not find user group: {alias}, the user {email} has not been created", userConfig.UserGroup.Alias, user.Email);
                    return false;
                }

                // The group's name is set to its alias, and its start nodes default to -1 until
                // the lookups below find a node.
                var dto = new UserGroupDto
                {
                    Alias = userConfig.UserGroup.Alias,
                    Name = userConfig.UserGroup.Alias,
                    DefaultPermissions = userConfig.UserGroup.DefaultPermissions,
                    StartContentId = -1,
                    StartMediaId = -1,
                    CreateDate = DateTime.UtcNow
                };

                dto.UpdateDate = dto.CreateDate;

                if (userConfig.UserGroup.StartNodeContent != Guid.Empty)
                {
                    var node = db.ExecuteScalar<int>(NodeIdFromGuidSql, new { uniqueId = userConfig.UserGroup.StartNodeContent });

                    if (node != 0)
                    {
                        dto.StartContentId = node;
                    }
                }

                if (userConfig.UserGroup.StartNodeMedia != Guid.Empty)
                {
                    var node = db.ExecuteScalar<int>(NodeIdFromGuidSql, new { uniqueId = userConfig.UserGroup.StartNodeMedia });

                    if (node != 0)
                    {
                        dto.StartMediaId = node;
                    }
                }

                db.Insert(dto);

                // The Id read after the insert becomes the new group's key for the section rows
                // and for the user's membership row.
                userGroupId = dto.Id;

                foreach (var allowedSection in userConfig.UserGroup.AllowedSections)
                {
                    db.Insert(new UserGroup2AppDto
                    {
                        AppAlias = allowedSection,
                        UserGroupId = userGroupId
                    });
                }
            }

            InsertUser(user, userConfig, userGroupId, contentStartNode, mediaStartNode, passwordHash, db);
             _logger.Info<CloudUsersInitializer>("User inserted: {email}", user.Email);
             return true;
        }

        /// <summary>
        /// Inserts the user row, an optional start-node row for content and one for media, and the
        /// group link, in that order. The start-node rows and the link use the Id read from userDto
        /// after its insert.
        /// </summary>
        private int InsertUser(BackOfficeUser user, BackOfficeUserConfigElement userConfig, int userGroupId, int contentStartNode, int mediaStartNode, string password, IUmbracoDatabase db)
        {
            var userDto = new UserDto
            {
                Disabled = false,
                SecurityStampToken = Guid.NewGuid().ToString(),
                NoConsole = userConfig.DisableBackOfficeAccess,
                UserName = user.Name,
                Login = user.Email,
                Password = password,
                Email = user.Email,
                UserLanguage = userConfig.Language,
                CreateDate = DateTime.UtcNow
            };

            userDto.UpdateDate = userDto.CreateDate;

            db.Insert(userDto);
            
            if (contentStartNode != -1)
            {
                var userContentStartNode = new UserStartNodeDto
                {
                    StartNode = contentStartNode,
                    StartNodeType = (int)UserStartNodeDto.StartNodeTypeValue.Content,
                    UserId = userDto.Id
                };

                db.Insert(userContentStartNode);
            }
            
            if (mediaStartNode != -1)
            {
                var userMediaStartNode = new UserStartNodeDto
                {
                    StartNode = mediaStartNode,
                    StartNodeType = (int)UserStartNodeDto.StartNodeTypeValue.Media,
                    UserId = userDto.Id
                };

                db.Insert(userMediaStartNode);
            }

            var user2GroupDto = new User2UserGroupDto
            {
                UserId = userDto.Id,
                UserGroupId = userGroupId
            };

            db.Insert(user2GroupDto);

            return userDto.Id;
        }

        private bool UpdateUserPassword(IUmbracoDatabase db, BackOfficeUser user, string newPassword)
        {
            // Execute returns the number of affected rows, and only exactly one counts as success.
            return db.Execute(UserUpdateSql, newPassword, user.Email) == 1;
        }

        private bool UserExist(BackOfficeUser user, IUmbracoDatabase db)
        {
            // Looks the user up by email; any id other than 0 counts as existing.
            return db.ExecuteScalar<int>(UserIdSelectSql, user.Email) != 0;
        }

   }
}
