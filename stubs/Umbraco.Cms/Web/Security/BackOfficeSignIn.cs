// Stand-in for the host CMS: the back-office user and sign-in managers of a request's OWIN context.
using System;
using System.Security.Claims;
using System.Threading.Tasks;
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
    /// Signs a back-office user in for the request of an OWIN context.
    /// </summary>
    public class BackOfficeSignInManager
    {
        private readonly IOwinContext _owinContext;

        public BackOfficeSignInManager(IOwinContext owinContext)
        {
            _owinContext = owinContext;
        }

        /// <summary>
        /// Makes the user the authenticated user of the request. The stand-in host authenticates each later
        /// request from its own credentials, so neither a persistent sign-in nor a remembered browser
        /// outlives the request.
        /// </summary>
        public Task SignInAsync(BackOfficeIdentityUser user, bool isPersistent, bool rememberBrowser)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));
            var identity = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new Claim(ClaimTypes.Name, user.UserName ?? string.Empty),
                new Claim(ClaimTypes.Email, user.Email ?? string.Empty)
            }, "UmbracoBackOffice");
            _owinContext.Request.User = new ClaimsPrincipal(identity);
            return Task.CompletedTask;
        }
    }

    public static class OwinContextSecurityExtensions
    {
        public static BackOfficeUserManager GetBackOfficeUserManager(this IOwinContext owinContext)
            => new BackOfficeUserManager(Current.Services.UserService);

        public static BackOfficeSignInManager GetBackOfficeSignInManager(this IOwinContext owinContext)
            => new BackOfficeSignInManager(owinContext);
    }
}
