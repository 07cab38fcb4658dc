// Stand-in for the host CMS: the back-office user and sign-in managers of a request's OWIN context, and the
// back-office sessions that a sign-in opens.
using System;
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Owin;
using Umbraco.Core.Composing;
using Umbraco.Core.Models.Identity;
using Umbraco.Core.Services;

namespace Umbraco.Web.Security
{
    /// <summary>
    /// Finds back-office users in the user service.
    /// </summary>
    public class BackOfficeUserManager
    {
        private readonly IUserService _userService;

        public BackOfficeUserManager(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Finds the user with this e-mail address, or null.
        /// </summary>
        public Task<BackOfficeIdentityUser> FindByEmailAsync(string email)
        {
            var user = string.IsNullOrWhiteSpace(email) ? null : _userService.GetByEmail(email);
            return Task.FromResult(user == null ? null : new BackOfficeIdentityUser(user));
        }
    }

    /// <summary>
    /// Signs a back-office user in: records the sign-in, makes the user the authenticated user of the request, and
    /// opens a back-office session whose cookie signs the browser's later requests in.
    /// </summary>
    public class BackOfficeSignInManager
    {
        private readonly IOwinContext _owinContext;
        private readonly IUserService _userService;

        public BackOfficeSignInManager(IOwinContext owinContext, IUserService userService)
        {
            _owinContext = owinContext;
            _userService = userService;
        }

        /// <summary>
        /// Signs the user in. A persistent session's cookie outlives the browser session (for
        /// <see cref="BackOfficeSessions.PersistentDays"/> days); the host has no second factor, so there is no browser to remember.
        /// </summary>
        public Task SignInAsync(BackOfficeIdentityUser user, bool isPersistent, bool rememberBrowser)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));

            user.User.LastLoginDate = DateTime.Now;
            _userService.Save(user.User);

            var identity = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new Claim(ClaimTypes.Name, user.UserName ?? string.Empty),
                new Claim(ClaimTypes.Email, user.Email ?? string.Empty)
            }, WebSecurity.BackOfficeAuthenticationType);
            _owinContext.Request.User = new ClaimsPrincipal(identity);

            var cookie = new HttpCookie(BackOfficeSessions.CookieName, BackOfficeSessions.Open(user.Id)) { HttpOnly = true, Path = "/" };
            if (isPersistent)
                cookie.Expires = DateTime.Now.AddDays(BackOfficeSessions.PersistentDays);
            ((OwinContext) _owinContext).HttpContext.Response.Cookies.Add(cookie);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The back-office sessions that sign-ins have opened, kept in memory while the site runs: a session's cookie
    /// holds a random key, which names the signed-in user.
    /// </summary>
    public static class BackOfficeSessions
    {
        public const string CookieName = "backoffice-session";

        public const int PersistentDays = 14;

        private static readonly ConcurrentDictionary<string, int> Sessions = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Opens a session of the user and returns its key.
        /// </summary>
        public static string Open(int userId)
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            var key = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Sessions[key] = userId;
            return key;
        }

        /// <summary>
        /// Gets the id of the user whose session has this key, or null.
        /// </summary>
        public static int? GetUserId(string key)
            => key != null && Sessions.TryGetValue(key, out var userId) ? userId : (int?) null;
    }

    public static class OwinContextSecurityExtensions
    {
        public static BackOfficeUserManager GetBackOfficeUserManager(this IOwinContext owinContext)
            => new BackOfficeUserManager(Current.Services.UserService);

        public static BackOfficeSignInManager GetBackOfficeSignInManager(this IOwinContext owinContext)
            => new BackOfficeSignInManager(owinContext, Current.Services.UserService);
    }
}
