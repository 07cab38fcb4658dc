// Stand-in for the host CMS: the user service, kept in the users tables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Umbraco.Core.Models.Membership;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Implements <see cref="IUserService"/> over umbracoUser, umbracoUserGroup and their link tables. A user's
    /// password is kept as a salted PBKDF2 hash in the user row's password column.
    /// </summary>
    public class UserService : IUserService
    {
        private const string HashPrefix = "PBKDF2-SHA256";
        private const int HashIterations = 10000;
        private const int SaltLength = 16;
        private const int HashLength = 32;

        private readonly IScopeProvider _scopeProvider;

        public UserService(IScopeProvider scopeProvider)
        {
            _scopeProvider = scopeProvider;
        }

        public IUser GetByUsername(string username)
            => Read(db => db.Fetch<UserDto>("SELECT * FROM umbracoUser WHERE userLogin = @0", username).Select(x => ToUser(db, x)).FirstOrDefault());

        public IUser GetByEmail(string email)
            => Read(db => db.Fetch<UserDto>("SELECT * FROM umbracoUser WHERE userEmail = @0", email).Select(x => ToUser(db, x)).FirstOrDefault());

        public IUser GetUserById(int id)
            => Read(db => db.Fetch<UserDto>("SELECT * FROM umbracoUser WHERE id = @0", id).Select(x => ToUser(db, x)).FirstOrDefault());

        public IEnumerable<IUserGroup> GetAllUserGroups(params int[] ids)
            => Read(db => db.Fetch<UserGroupDto>("SELECT * FROM umbracoUserGroup ORDER BY id")
                .Where(x => ids == null || ids.Length == 0 || ids.Contains(x.Id))
                .Select(x => ToUserGroup(db, x))
                .ToList());

        public IUserGroup GetUserGroupByAlias(string alias)
            => Read(db => db.Fetch<UserGroupDto>("SELECT * FROM umbracoUserGroup WHERE userGroupAlias = @0", alias).Select(x => ToUserGroup(db, x)).FirstOrDefault());

        public void Save(IUserGroup userGroup, int[] userIds = null, bool raiseEvents = true)
        {
            // raiseEvents is ignored and no events are raised; the CMS service raises saving and
            // saved events for the group when it is true. The group's start nodes are also never
            // written here: a new group gets -1 for both, and an existing one keeps its stored
            // values, whereas the CMS saves the group's own start nodes.
            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                userGroup.UpdateDate = DateTime.Now;
                var dto = userGroup.HasIdentity
                    ? db.SingleOrDefault<UserGroupDto>("SELECT * FROM umbracoUserGroup WHERE id = @0", userGroup.Id)
                    : null;
                if (dto == null)
                {
                    dto = new UserGroupDto { CreateDate = userGroup.CreateDate, StartContentId = -1, StartMediaId = -1 };
                }

                dto.Alias = userGroup.Alias;
                dto.Name = userGroup.Name;
                dto.DefaultPermissions = string.Concat(userGroup.Permissions ?? Enumerable.Empty<string>());
                dto.UpdateDate = userGroup.UpdateDate;
                if (dto.Id == 0)
                {
                    db.Insert(dto);
                    userGroup.Id = dto.Id;
                }
                else
                {
                    db.Update(dto);
                }

                db.Execute("DELETE FROM umbracoUserGroup2App WHERE userGroupId = @0", dto.Id);
                foreach (var section in userGroup.AllowedSections)
                    db.Insert(new UserGroup2AppDto { UserGroupId = dto.Id, AppAlias = section });

                if (userIds != null)
                {
                    db.Execute("DELETE FROM umbracoUser2UserGroup WHERE userGroupId = @0", dto.Id);
                    foreach (var userId in userIds)
                        db.Insert(new User2UserGroupDto { UserGroupId = dto.Id, UserId = userId });
                }

                scope.Complete();
            }
        }

        public void Save(IUser user)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                // A user with no stored row throws here, whereas the CMS's Save inserts a new
                // user. Only the columns below are written, so the user's group memberships are
                // left unchanged, unlike the CMS, which also saves changed groups.
                var dto = db.SingleOrDefault<UserDto>("SELECT * FROM umbracoUser WHERE id = @0", user.Id)
                    ?? throw new InvalidOperationException($"There is no user with id {user.Id}.");
                user.UpdateDate = DateTime.Now;
                dto.UserName = user.Name;
                dto.Login = user.Username;
                dto.Email = user.Email;
                dto.Disabled = user.IsApproved == false;
                dto.NoConsole = user.IsLockedOut;
                dto.LastLoginDate = user.LastLoginDate == default(DateTime) ? (DateTime?) null : user.LastLoginDate;
                dto.UpdateDate = user.UpdateDate;
                db.Update(dto);
                scope.Complete();
            }
        }

        public bool ValidateCredentials(string username, string password)
        {
            if (string.IsNullOrEmpty(username) || password == null)
                return false;
            var stored = Read(db => db.Fetch<string>("SELECT userPassword FROM umbracoUser WHERE userLogin = @0", username).FirstOrDefault());
            return VerifyPassword(password, stored);
        }

        /// <summary>
        /// Gets whether any user is held.
        /// </summary>
        public bool HasUsers()
            => Read(db => db.ExecuteScalar<long>("SELECT COUNT(*) FROM umbracoUser") > 0);

        /// <summary>
        /// Creates an approved user with the given password, in the user groups with the given aliases.
        /// </summary>
        public IUser CreateUser(string name, string username, string email, string password, params string[] groupAliases)
        {
            if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("A user name is required.", nameof(username));
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("A password is required.", nameof(password));

            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                if (db.ExecuteScalar<long>("SELECT COUNT(*) FROM umbracoUser WHERE userLogin = @0", username) > 0)
                    throw new InvalidOperationException($"A user with user name \"{username}\" exists already.");

                var now = DateTime.Now;
                var dto = new UserDto
                {
                    UserName = string.IsNullOrWhiteSpace(name) ? username : name,
                    Login = username,
                    Email = email ?? string.Empty,
                    Password = HashPassword(password),
                    SecurityStampToken = Guid.NewGuid().ToString(),
                    CreateDate = now,
                    UpdateDate = now
                };
                db.Insert(dto);

                foreach (var alias in groupAliases ?? Array.Empty<string>())
                {
                    var groupId = db.Fetch<int>("SELECT id FROM umbracoUserGroup WHERE userGroupAlias = @0", alias).FirstOrDefault();
                    if (groupId == 0)
                        throw new InvalidOperationException($"There is no user group with alias \"{alias}\".");
                    db.Insert(new User2UserGroupDto { UserId = dto.Id, UserGroupId = groupId });
                }

                var user = ToUser(db, dto);
                scope.Complete();
                return user;
            }
        }

        private static string HashPassword(string password)
        {
            var salt = new byte[SaltLength];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(salt);
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, HashIterations, HashAlgorithmName.SHA256))
                return string.Join("$", HashPrefix, HashIterations.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Convert.ToBase64String(salt), Convert.ToBase64String(pbkdf2.GetBytes(HashLength)));
        }

        private static bool VerifyPassword(string password, string stored)
        {
            var parts = stored?.Split('$');
            if (parts == null || parts.Length != 4 || parts[0] != HashPrefix
                || int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var iterations) == false || iterations <= 0)
                return false;

            byte[] salt, expected;
            try
            {
                salt = Convert.FromBase64String(parts[2]);
                expected = Convert.FromBase64String(parts[3]);
            }
            catch (FormatException)
            {
                return false;
            }

            byte[] actual;
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256))
                actual = pbkdf2.GetBytes(expected.Length);

            // compare in constant time
            var difference = actual.Length ^ expected.Length;
            for (var i = 0; i < actual.Length && i < expected.Length; i++)
                difference |= actual[i] ^ expected[i];
            return difference == 0;
        }

        private T Read<T>(Func<IUmbracoDatabase, T> read)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var result = read(scope.Database);
                scope.Complete();
                return result;
            }
        }

        private static IUserGroup ToUserGroup(IUmbracoDatabase db, UserGroupDto dto)
        {
            // each permission is one letter of the permissions string
            var group = new UserGroup(dto.Alias, dto.Name, (dto.DefaultPermissions ?? string.Empty).Select(x => x.ToString()).ToList())
            {
                Id = dto.Id,
                CreateDate = dto.CreateDate,
                UpdateDate = dto.UpdateDate
            };
            foreach (var app in db.Fetch<string>("SELECT app FROM umbracoUserGroup2App WHERE userGroupId = @0", dto.Id))
                group.AddAllowedSection(app);
            return group;
        }

        private static IUser ToUser(IUmbracoDatabase db, UserDto dto)
        {
            var user = new User(dto.UserName, dto.Email, dto.Login)
            {
                Id = dto.Id,
                CreateDate = dto.CreateDate,
                UpdateDate = dto.UpdateDate,
                IsApproved = dto.Disabled == false,
                IsLockedOut = dto.NoConsole,
                LastLoginDate = dto.LastLoginDate ?? default(DateTime)
            };
            var groups = db.Fetch<UserGroupDto>("SELECT g.* FROM umbracoUserGroup g INNER JOIN umbracoUser2UserGroup u ON u.userGroupId = g.id WHERE u.userId = @0", dto.Id);
            foreach (var group in groups)
                user.AddGroup(ToUserGroup(db, group));
            return user;
        }
    }
}
