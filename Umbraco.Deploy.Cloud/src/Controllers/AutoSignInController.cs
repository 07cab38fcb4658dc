/*
 * Signs a project owner into the back office once, using a one-time file under App_Data/TEMP that
 * holds a project id and an email. Login reads the file and compares both values with the request,
 * then empties and deletes the file, so each file backs at most one attempt. On a match it gets
 * the OWIN managers, finds the user by the file's email, checks the last login date and signs in.
 * Every outcome redirects to the back office path, so the response does not show whether sign-in
 * happened.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using Microsoft.Owin;
using Umbraco.Core;
using Umbraco.Core.Configuration;
using Umbraco.Core.Logging;
using Umbraco.Core.Models.Identity;
using Umbraco.Core.IO;
using Umbraco.Web;
using Umbraco.Web.Mvc;
using Umbraco.Web.Security;

namespace Umbraco.Deploy.Cloud.Controllers
{
    [PluginController("UmbracoCloud")]
    public sealed class AutoSignInController : SurfaceController
    {
        private readonly ILogger _logger;
        private readonly IGlobalSettings _globalSettings;
        private const string AppRelativeConfigPath = "~/App_Data/TEMP/UmbracoCloud/ProjectOwner.config";

        /// <summary>
        /// Absolute path of the one-time file, mapped from AppRelativeConfigPath when the
        /// controller is built.
        /// </summary>
        public string ConfigPath;

        public AutoSignInController(ILogger logger, IGlobalSettings globalSettings)
        {
            _logger = logger;
            _globalSettings = globalSettings;
            ConfigPath = IOHelper.MapPath(AppRelativeConfigPath);
        }

        [RequireHttps]
        [System.Web.Http.HttpGet]
        public async Task<ActionResult> Login(SignInModel model)
        {
            if (model == null)
            {
                // The file is invalidated even for a bad request, so a malformed call still uses
                // up the one-time file.
                TryInvalidateLoginConfigFile();
                throw new ArgumentNullException(nameof(model));
            }

            var returnUrl = _globalSettings.Path;
            // E.g. a configured path of /umbraco becomes /umbraco/.
            if (!returnUrl.EndsWith("/")) returnUrl += "/";
            var redirect = new RedirectResult(returnUrl);

            var success = true;
            var config = await TryReadCloudConfigFile();
            if (!config)
            {
                success = false;
            }
            else if (config.Result.ProjectId != model.ProjectId || config.Result.Email != model.Email)
            {
                _logger.Warn<AutoSignInController>("Invalid config {ConfigPath}", ConfigPath);
                success = false;
            }

            // Runs whether or not the values matched and before any sign-in, so a later request
            // never sees the same file.
            TryInvalidateLoginConfigFile();

            if (!success)
            {
                return redirect;
            }

            var owinContext = Request.GetOwinContext();
            if (owinContext == null)
            {
                _logger.Warn<AutoSignInController>("Could not acquire an OwinContext, this is an old version of Umbraco");
                return redirect;
            }

            var mgr = owinContext.GetBackOfficeUserManager();
            if (mgr == null)
            {
                _logger.Warn<AutoSignInController>("Could not acquire an BackOfficeUserManager, this is an old version of Umbraco");
                return redirect;
            }

            var signInMgr = owinContext.GetBackOfficeSignInManager();
            if (signInMgr == null)
            {
                _logger.Warn<AutoSignInController>("Could not acquire an BackOfficeSignInManager, this is an old version of Umbraco");
                return redirect;
            }
            
            // The lookup uses the email from the file, which has already been checked against the
            // request's email.
            var user = await mgr.FindByEmailAsync(config.Result.Email);
            if (user == null)
            {
                // if the email has changed, then we cannot authorize
                _logger.Warn<AutoSignInController>("User by email {email} could not be found, this login method is no longer allowed.", config.Result.Email);
                return redirect;
            }

            if (user.LastLoginDateUtc.HasValue == false || user.LastLoginDateUtc != default(DateTime))
            {
                // if the user has already logged in this login path is not allowed
                _logger.Warn<AutoSignInController>("User {email} has logged in before, this login method is no longer allowed.", user.Email);
                return redirect;
            }            

            // The sign-in is persistent (second argument), and the browser is not remembered for
            // two-factor (third argument).
            await signInMgr.SignInAsync(user, true, false);                     

            return redirect;
        }
        
        /// <summary>
        /// Expects the first line to be a project GUID and the second an email address. Any
        /// failure, I/O errors included, is logged and returned as a failed Attempt rather than
        /// thrown.
        /// </summary>
        private async Task<Attempt<SignInModel>> TryReadCloudConfigFile()
        {
            if (!System.IO.File.Exists(ConfigPath))
            {
                _logger.Warn<AutoSignInController>("Config file {configPath} doesn't exist", ConfigPath);
                return Attempt<SignInModel>.Fail();
            }

            try
            {
                using (var reader = new StreamReader(System.IO.File.OpenRead(ConfigPath)))
                {
                    var loginModel = new SignInModel();

                    if (!Guid.TryParse(await reader.ReadLineAsync(), out var projectId))
                    {
                        _logger.Warn<AutoSignInController>("Config file is not formatted correctly, the first line is not a GUID");
                        return Attempt<SignInModel>.Fail();
                    }
                    loginModel.ProjectId = projectId;

                    var email = await reader.ReadLineAsync();
                    var attr = new EmailAddressAttribute();
                    // An empty second line skips validation and becomes an empty Email, which then
                    // has to equal the request's email.
                    if (email != string.Empty && !attr.IsValid(email))
                    {
                        _logger.Warn<AutoSignInController>("Config file is not formatted correctly, the second line is not an email address");
                        return Attempt<SignInModel>.Fail();
                    }
                    loginModel.Email = email;

                    return Attempt.Succeed(loginModel);
                }
            }
            catch (Exception ex)
            {
                _logger.Error<AutoSignInController>(ex, "Error reading config file {configPath}", ConfigPath);
                return Attempt<SignInModel>.Fail();
            }
        }
        
        /// <summary>
        /// The file is overwritten with nothing before it is deleted, so if the delete fails, the
        /// leftover file fails the GUID check on its next read. Each step catches and logs its own
        /// errors, so a failed write does not stop the delete.
        /// </summary>
        private void TryInvalidateLoginConfigFile()
        {
            if (System.IO.File.Exists(ConfigPath))
            {
                try
                {
                    using (var sw = new StreamWriter(ConfigPath, false))
                    {
                        sw.Write(string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error<AutoSignInController>(ex, "Error invalidating temporary file {configPath}", ConfigPath);
                }
            }

            if (System.IO.File.Exists(ConfigPath))
            {
                try
                {
                    System.IO.File.Delete(ConfigPath);
                }
                catch (Exception ex)
                {
                    _logger.Error<AutoSignInController>(ex, "Error deleting temporary file {configPath}", ConfigPath);
                }
            }
        }

        public class SignInModel
        {
            public Guid ProjectId { get; set; }
            public string Email { get; set; }
        }
    }
}
