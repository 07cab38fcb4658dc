/*
 * Reads back-office users stored as JSON ".courier" files under data/backoffice/users in the site
 * root and writes them into the Umbraco database. For each file, HandleUser either updates the
 * password of a user matched by email and re-enables it, or creates the user with its start nodes
 * and group membership. When no group has the configured alias, it first creates that group and
 * its section rows. After all files are handled, a commit callback decides whether handled files
 * get a leading underscore, which keeps them out of later normal runs. Renamed files are then
 * reported through the static UserUpdated event. ImportUsersFromDisk runs this inside a deploy
 * scope that it completes only on an uncancelled, successful run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Umbraco.Core.Logging;
using Umbraco.Core.Models.Rdbms;
using Umbraco.Core.Persistence;
using Umbraco.Core.Scoping;
using Umbraco.Deploy.Cloud.Config;
using Umbraco.Deploy.Cloud.Models;
using Umbraco.Deploy.Disk;
using Umbraco.Deploy.Events;
using Umbraco.Deploy.WorkItems;

namespace Umbraco.Deploy.Cloud
{
    internal class CloudUserDatabaseHelper
    {
        private readonly ILogger _logger;
        private readonly string _siteRoot;

        private const string NodeIdFromGuidSql = "SELECT id FROM umbracoNode WHERE uniqueID = @uniqueId";
        private const string UserGroupIdFromAlias = "SELECT id FROM umbracoUserGroup WHERE userGroupAlias = @userGroupAlias";
        private const string UserIdSelectSql = "SELECT id FROM umbracoUser WHERE userEmail = @0";
        /// <summary>
        /// Besides setting the password, this re-enables the user and restores back-office access
        /// for every row with that email.
        /// </summary>
        private const string UserUpdateSql = "UPDATE [umbracoUser] SET userDisabled = 0 , userNoConsole = 0, [userPassword] = @0 WHERE [userEmail] = @1";

        /// <summary>
        /// Static, so every instance raises the same event. It is raised only on runs without
        /// processAll that renamed at least one file.
        /// </summary>
        public static EventHandler<DiskFilesEventArgs> UserUpdated;

        public CloudUserDatabaseHelper(ILogger logger, string siteRoot)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            if (siteRoot == null)
            {
                throw new ArgumentNullException("siteRoot");
            }

            _logger = logger;
            _siteRoot = siteRoot;
        }

        public void ImportUsersFromDisk(DiskReadWorkItem diskReadWorkItem, CancellationToken token)
        {
            // Writes for all users share this scope and are kept only if scope.Complete runs
            // before disposal.
            using (var scope = diskReadWorkItem.DatabaseContext.CreateDeployScope(false))
            {
                var cancelled = false;
                // The callback stores whether the token was cancelled at the moment InsertUsers
                // asks to commit, and returns the inverse. A cancellation requested while users
                // are still being handled is only noticed then.
                var userUpdateResult = InsertUsers(scope.Database, false, () => !(cancelled = token.IsCancellationRequested));

                // InsertUsers also returns true when there is no folder or no files, so that case
                // completes an empty scope.
                if (!cancelled && userUpdateResult)
                {
                    scope.Complete();

                    diskReadWorkItem.AppendLogLine();
                    diskReadWorkItem.AppendLogLine("DONE INSERTING USERS.");
                }
                else
                {
                    diskReadWorkItem.AppendLogLine();
                    diskReadWorkItem.AppendLogLine("INSERTING USES FAILED.");
                }
            }
        }

        /// <summary>
        /// Uses a callback that always agrees, so handled files are always renamed. With
        /// processAll, files already prefixed with "_" are read too and no event is raised.
        /// </summary>
        public bool InsertUsers(UmbracoDatabase db, bool processAll = false)
        {
            return InsertUsers(db, processAll, () => true);
        }

        private bool InsertUsers(UmbracoDatabase db, bool processAll, Func<bool> commit)
        {
            var userConfigMgr = new BackOfficeUserConfigManager(_logger, _siteRoot);
            var dInfo = new DirectoryInfo(Path.Combine(_siteRoot, "data", "backoffice", "users"));
            // A missing folder or an empty file list counts as success.
            if (dInfo.Exists == false) return true;

            var usersFiles = dInfo.GetFiles("*.courier").ToList();
            // Files starting with "_" were handled by an earlier run and are skipped unless
            // processAll is set.
            if (!processAll)
                usersFiles = usersFiles.Where(x => !x.Name.StartsWith("_")).ToList();

            if (usersFiles.Any() == false) return true;

            var handledFiles = new List<string>();
            var filesToRename = new List<FileInfo>();
            foreach (var file in usersFiles)
            {
                using (var file1 = file.OpenText())
                {
                    var user = JsonConvert.DeserializeObject<BackOfficeUser>(file1.ReadToEnd());
                    // A file whose JSON deserializes to null is skipped and keeps its name.
                    if (user == null) continue;
                    HandleUser(db, user, userConfigMgr);

                }
                // Files already prefixed, present only with processAll, are not renamed again.
                if (!file.Name.StartsWith("_"))
                    filesToRename.Add(file);
            }

            // Files are renamed only once every user has been handled and the caller agrees.
            if (!commit()) return false;
            // Each new full path is collected for the UserUpdated references.
            foreach (var file in filesToRename)
                handledFiles.Add(RenameFile(file.Name, "_" + file.Name, file.FullName));

            //summary log message...
            var summary = String.Join(", ", usersFiles.Select(x => x.Name.Replace(".courier", "")));
            // The summary lists every file read, including ones skipped because they deserialized
            // to null.
            _logger.Debug<CloudUserDatabaseHelper>(() => $"Users updated: {summary}");

            // processAll runs stop here without raising UserUpdated.
            if (processAll) return true;


            if (handledFiles.Any())
            {
                // One reference per renamed file, named by GetUsernameFromPath: a path ending in
                // "\_editor.courier" gives "_editor".
                IEnumerable<DiskFileReference> references = (from x in handledFiles
                                                             let username = GetUsernameFromPath(x)
                                                             select new DiskFileReference(username, "Backoffice User",
                                                                 new[] { x }));


                UserUpdated?.Invoke(this, new DiskFilesEventArgs(references, string.Empty, string.Empty));
            }

            return true;
        }

        /// <summary>
        /// Builds the target by replacing the name within the full path. An existing target is
        /// deleted first, because File.Move fails when the destination exists; the source is
        /// removed if it still remains.
        /// </summary>
        private string RenameFile(string name, string newName, string fullName)
        {
            var newFullName = fullName.Replace(name, newName);

            if (File.Exists(newFullName))
                File.Delete(newFullName);

            if (File.Exists(newFullName) == false)
                File.Move(fullName, newFullName);

            if (File.Exists(fullName))
                File.Delete(fullName);

            return newFullName;
        }

        private string GetUsernameFromPath(string filePath)
        {
            // Takes the text after the last backslash, then strips ".courier".
            var lastIndexOf = filePath.LastIndexOf(@"\", StringComparison.OrdinalIgnoreCase);
            var username = filePath.Substring(lastIndexOf + 1).Replace(".courier", "");
            return username;
        }

        private bool HandleUser(UmbracoDatabase db, BackOfficeUser user, BackOfficeUserConfigManager userConfigMgr)
        {
            // A site-level setting picks which stored hash, legacy or modern, is written to the
            // database.
            var password = _siteRoot.UseLegacyEncodingForBackofficeUsers()
                ? user.HashedPasword
                : user.ModernHashedPasword;

            // For an existing user only the password and access flags change; group, start nodes
            // and name in the file are ignored. It returns true even if no row was updated.
            if (UserExist(user, db))
            {
                // User already exists.. just update the password

                var pwUpdated = UpdateUserPassword(db, user, password);
                if (pwUpdated)
                    _logger.Info<CloudUserDatabaseHelper>($"Password updated for user: {user.Email}");

                return true;
            }

            var userConfig = userConfigMgr.GetBackOfficeUserConfig(_logger, user);

            var contentStartNode = -1;
            var mediaStartNode = -1;

            // Guid.Empty means no start node. A lookup result of 0 counts as not found and leaves
            // -1, so no start-node row is written.
            if (userConfig.StartNodeContent != Guid.Empty)
            {
                var id = db.ExecuteScalar<int>(NodeIdFromGuidSql, new { uniqueId = userConfig.StartNodeContent });
                if (id != 0)
                    contentStartNode = id;
            }

            if (userConfig.StartNodeMedia != Guid.Empty)
            {
                var id = db.ExecuteScalar<int>(NodeIdFromGuidSql, new { uniqueId = userConfig.StartNodeMedia });
                if (id != 0)
                    mediaStartNode = id;
            }

            var userGroupId = db.ExecuteScalar<int>(UserGroupIdFromAlias, new { userGroupAlias = userConfig.UserGroup.Alias });
            // A missing group is created only when the config lists allowed sections; otherwise
            // the user is not created and false is returned.
            if (userGroupId == 0)
            {            
                //does not exist 
                if (!userConfig.UserGroup.AllowedSections.Any())
                {
                    _logger.Warn<CloudUserDatabaseHelper>($"Could not find user group: {userConfig.UserGroup.Alias}, the user {user.Email} has not been created");
                    return false;
                }


                // The group name reuses the alias, and the group start nodes default to -1 unless
                // their GUIDs resolve below.
                var group = new UserGroupDto
                {
                    Alias = userConfig.UserGroup.Alias,
                    Name = userConfig.UserGroup.Alias,
                    DefaultPermissions = userConfig.UserGroup.DefaultPermissions,
                    StartContentId = -1,
                    StartMediaId = -1,
                    CreateDate = DateTime.UtcNow
                };
                group.UpdateDate = group.CreateDate;

                if (userConfig.UserGroup.StartNodeContent != Guid.Empty)
                {
                    var id = db.ExecuteScalar<int>(NodeIdFromGuidSql, new { uniqueId = userConfig.UserGroup.StartNodeContent });
                    if (id != 0)
                        group.StartContentId = id;
                }

                if (userConfig.UserGroup.StartNodeMedia != Guid.Empty)
                {
                    var id = db.ExecuteScalar<int>(NodeIdFromGuidSql, new { uniqueId = userConfig.UserGroup.StartNodeMedia });
                    if (id != 0)
                        group.StartMediaId = id;
                }

                db.Insert(group);
                // Relies on Insert filling the generated Id, which the section rows and the user
                // membership then use.
                userGroupId = group.Id;

                foreach (var allowedSection in userConfig.UserGroup.AllowedSections)
                {
                    db.Insert(new UserGroup2AppDto
                    {
                        AppAlias = allowedSection,
                        UserGroupId = userGroupId
                    });
                }
            }           

            InsertUser(user, userConfig, userGroupId, contentStartNode, mediaStartNode, password, db);
            _logger.Info<CloudUserDatabaseHelper>($"User inserted: {user.Email}");

            return true;
        }

        /// <summary>
        /// Inserts the user row with a fresh security stamp and with NoConsole taken from the
        /// config. It then adds optional start-node rows, type 1 for content and 2 for media, and a
        /// group membership, all using the dto.Id set by the first Insert.
        /// </summary>
        private int InsertUser(BackOfficeUser user, BackOfficeUserConfigElement userConfig, int userGroupId, int contentStartNode, int mediaStartNode, string password, UmbracoDatabase db)
        {
            var dto = new UserDto
            {
                Disabled = false,
                NoConsole = userConfig.DisableBackOfficeAccess,
                UserName = user.Name,
                Login = user.Email,
                Password = password,
                Email = user.Email,
                UserLanguage = userConfig.Language,
                SecurityStampToken = Guid.NewGuid().ToString(),
                CreateDate = DateTime.UtcNow
            };
            dto.UpdateDate = dto.CreateDate;

            db.Insert(dto);

            if (contentStartNode != -1)
            {
                var startNodeDto = new UserStartNodeDto { StartNode = contentStartNode, StartNodeType = 1, UserId = dto.Id };
                db.Insert(startNodeDto);
            }

            if (mediaStartNode != -1)
            {
                var startNodeDto = new UserStartNodeDto { StartNode = mediaStartNode, StartNodeType = 2, UserId = dto.Id };
                db.Insert(startNodeDto);
            }

            var user2UserGroupDto = new User2UserGroupDto { UserGroupId = userGroupId, UserId = dto.Id };
            db.Insert(user2UserGroupDto);

            return dto.Id;
        }

        private bool UpdateUserPassword(UmbracoDatabase db, BackOfficeUser user, string newPassword)
        {
            // True only when exactly one row changed, so no match or several users sharing an
            // email both return false.
            return db.Execute(UserUpdateSql, newPassword, user.Email) == 1;
        }

        private bool UserExist(BackOfficeUser user, UmbracoDatabase db)
        {
            // A result of 0 means no user has that email.
            var id = db.ExecuteScalar<int>(UserIdSelectSql, user.Email);
            if (id != 0) return true;

            return false;
        }
    }
}
