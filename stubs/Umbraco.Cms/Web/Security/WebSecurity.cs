// Stand-in for the host CMS: who the back-office user of the current request is.
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Http;
using Umbraco.Core;
using Umbraco.Core.Models.Membership;
using Umbraco.Core.Security;
using Umbraco.Core.Services;

namespace Umbraco.Web.Security
{
    /// <summary>
    /// The back-office security of a request. A request is signed in as a back-office user when it
    /// carries that user's credentials (HTTP Basic: user name and password of a user held by the
    /// user service, approved and not locked out), the cookie of a back-office session that a sign-in
    /// opened (<see cref="BackOfficeSessions"/>), or when it arrives with an authenticated back-office
    /// principal; nothing else signs a request in.
    /// </summary>
    public class WebSecurity
    {
        /// <summary>
        /// The authentication type of the principal given to a request signed in as a back-office user.
        /// </summary>
        internal const string BackOfficeAuthenticationType = "UmbracoBackOffice";

        private readonly IUserService _userService;
        private readonly Func<string> _authorization;
        private readonly Func<IPrincipal> _principal;
        private readonly Func<string> _session;
        private readonly object _locker = new object();
        private bool _resolved;
        private IUser _currentUser;

        /// <summary>
        /// Creates the security of a request run by the hosting runtime (with no HTTP context, as
        /// for background work, nobody is signed in).
        /// </summary>
        public WebSecurity(HttpContextBase httpContext, IUserService userService)
        {
            _userService = userService ?? throw new ArgumentNullException(nameof(userService));
            _authorization = () => httpContext?.Request?.Headers?["Authorization"];
            _principal = () => httpContext?.User;
            _session = () => httpContext?.Request?.Cookies[BackOfficeSessions.CookieName]?.Value;
        }

        /// <summary>
        /// Creates the security of a Web API request.
        /// </summary>
        internal WebSecurity(HttpRequestMessage request, IUserService userService)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            _userService = userService ?? throw new ArgumentNullException(nameof(userService));
            _authorization = () => request.Headers.Authorization?.ToString();
            _principal = () => request.GetRequestContext()?.Principal;
            _session = () => request.Headers.GetCookies(BackOfficeSessions.CookieName).FirstOrDefault()?[BackOfficeSessions.CookieName]?.Value;
        }

        /// <summary>
        /// Gets the back-office user the request is signed in as, or null.
        /// </summary>
        public IUser CurrentUser
        {
            get
            {
                lock (_locker)
                {
                    if (_resolved == false)
                    {
                        _currentUser = ResolveCurrentUser();
                        _resolved = true;
                    }
                    return _currentUser;
                }
            }
        }

        /// <summary>
        /// Gets whether the request is signed in as a back-office user.
        /// </summary>
        public bool IsAuthenticated() => CurrentUser != null;

        /// <summary>
        /// Gets the id of the back-office user the request is signed in as.
        /// </summary>
        public Attempt<int> GetUserId()
        {
            var user = CurrentUser;
            return user == null ? Attempt<int>.Fail() : Attempt.Succeed(user.Id);
        }

        /// <summary>
        /// Checks the credentials of a back-office user: the user exists in the user service, is
        /// approved, is not locked out, and the password is the user's.
        /// </summary>
        public bool ValidateBackOfficeCredentials(string username, string password)
        {
            if (string.IsNullOrEmpty(username) || password == null)
                return false;

            var user = _userService.GetByUsername(username);
            if (user == null || user.IsApproved == false || user.IsLockedOut)
                return false;

            return _userService.ValidateCredentials(username, password);
        }

        /// <summary>
        /// Creates the principal of a request signed in as the given user.
        /// </summary>
        internal static IPrincipal CreatePrincipal(IUser user)
        {
            // the host's back-office identity, which the back-office hubs require
            return new ClaimsPrincipal(new Umbraco.Core.Security.UmbracoBackOfficeIdentity(user.Id, user.Username));
        }

        private IUser ResolveCurrentUser()
        {
            // a back-office principal set before (by the pipeline or by a previous sign-in)
            var identity = _principal()?.Identity;
            if (identity != null && identity.IsAuthenticated)
            {
                if (identity is UmbracoBackOfficeIdentity backOfficeIdentity)
                    return int.TryParse(Convert.ToString(backOfficeIdentity.Id, System.Globalization.CultureInfo.InvariantCulture), out var backOfficeId)
                        ? GetValidUser(_userService.GetUserById(backOfficeId))
                        : null;

                if (identity.AuthenticationType == BackOfficeAuthenticationType && identity is ClaimsIdentity claimsIdentity
                    && int.TryParse(claimsIdentity.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var id))
                    return GetValidUser(_userService.GetUserById(id));
            }

            // the session that a sign-in opened
            var sessionUserId = BackOfficeSessions.GetUserId(_session());
            if (sessionUserId.HasValue)
                return GetValidUser(_userService.GetUserById(sessionUserId.Value));

            // the credentials the request carries
            if (TryGetBasicCredentials(_authorization(), out var username, out var password)
                && ValidateBackOfficeCredentials(username, password))
                return _userService.GetByUsername(username);

            return null;
        }

        private static IUser GetValidUser(IUser user)
        {
            return user != null && user.IsApproved && user.IsLockedOut == false ? user : null;
        }

        private static bool TryGetBasicCredentials(string authorization, out string username, out string password)
        {
            username = password = null;
            if (string.IsNullOrWhiteSpace(authorization) || AuthenticationHeaderValue.TryParse(authorization, out var header) == false)
                return false;
            if (string.Equals(header.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) == false || string.IsNullOrWhiteSpace(header.Parameter))
                return false;

            string decoded;
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter.Trim()));
            }
            catch (FormatException)
            {
                return false;
            }

            var colon = decoded.IndexOf(':');
            if (colon <= 0)
                return false;

            username = decoded.Substring(0, colon);
            password = decoded.Substring(colon + 1);
            return true;
        }
    }
}
