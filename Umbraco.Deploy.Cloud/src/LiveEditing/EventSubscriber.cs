/*
 * Pushes backoffice edits to live-edit browser clients over SignalR. Initialize attaches handlers
 * to static FileService save and delete events for templates, partial views, scripts and
 * stylesheets, and to ContentService publishing. Each handler first calls TryGetHubAndHelper to
 * get the LiveEditHub context. It then reads each entity's VirtualPath by reflection, or the page
 * URL for published content, and broadcasts it to all connected clients. A broadcast goes out only
 * when TryGetCurrentUserName finds an authenticated backoffice claims identity on the current
 * thread, and that user's name is sent along with the message.
 */
using System;
using System.Security.Claims;
using System.Threading;
using Microsoft.AspNet.SignalR;
using Umbraco.Core;
using Umbraco.Core.Events;
using Umbraco.Core.Logging;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Core.Services.Implement;
using Umbraco.Web;

namespace Umbraco.Deploy.Cloud.LiveEditing
{
    internal class EventSubscriber
    {
        private readonly ServiceContext _services;
        private readonly ILogger _logger;
        /// <summary>
        /// Claim type whose presence on the current ClaimsIdentity marks a backoffice login;
        /// TryGetCurrentUserName requires it before any message is sent.
        /// </summary>
        private const string UmbracoSessionIdClaimType = "http://umbraco.org/2015/02/identity/claims/backoffice/sessionid";

        public EventSubscriber(ServiceContext services, ILogger logger)
        {
            _services = services;
            _logger = logger;
        }

        /// <summary>
        /// The events are static, so the handlers fire for every service instance, and each call to
        /// this method attaches every handler once more, which would repeat each broadcast.
        /// </summary>
        public void Initialize()
        {
            _logger.Info<EventSubscriber>("Subscribing to FileService and ContentService events");

            try
            {
                FileService.SavedTemplate += FileService_SavedTemplate;
                FileService.SavedPartialView += FileService_SavedPartialView;
                FileService.SavedScript += FileService_SavedScript;
                FileService.SavedStylesheet += FileService_SavedStylesheet;

                FileService.DeletedPartialView += FileService_DeletedPartialView;
                FileService.DeletedScript += FileService_DeletedScript;
                FileService.DeletedTemplate += FileService_DeletedTemplate;
                FileService.DeletedStylesheet += FileService_DeletedStylesheet;

                ContentService.Published += ContentService_Published;
            }
            catch (Exception ex)
            {
                // Handlers attached before the failure stay attached; the exception is logged here
                // and then rethrown to the caller.
                _logger.Error<EventSubscriber>(ex, "An error occurred while trying to subscribe to events");
                throw;
            }
        }

        /// <summary>
        /// Sends one backofficeDeleteReceived message per deleted stylesheet, with the VirtualPath
        /// read by reflection and passed on as returned; the next three delete handlers follow the
        /// same pattern for their entity types.
        /// </summary>
        private void FileService_DeletedStylesheet(IFileService sender, DeleteEventArgs<Stylesheet> e)
        {
            // The helper is discarded because only content publishing needs it, to resolve URLs.
            if (!TryGetHubAndHelper(out var hub, out _)) return;

            foreach (var stylesheet in e.DeletedEntities)
            {
                var path = GetPropertyValue(stylesheet, nameof(stylesheet.VirtualPath));
                SendDeletedPathToClients(path, hub);
            }
        }

        private void FileService_DeletedTemplate(IFileService sender, DeleteEventArgs<ITemplate> e)
        {
            if (!TryGetHubAndHelper(out var hub, out _)) return;

            foreach (var template in e.DeletedEntities)
            {
                var path = GetPropertyValue(template, nameof(template.VirtualPath));
                SendDeletedPathToClients(path, hub);
            }
        }

        private void FileService_DeletedScript(IFileService sender, DeleteEventArgs<Script> e)
        {
            if (!TryGetHubAndHelper(out var hub, out _)) return;

            foreach (var script in e.DeletedEntities)
            {
                var path = GetPropertyValue(script, nameof(script.VirtualPath));
                SendDeletedPathToClients(path, hub);
            }
        }

        private void FileService_DeletedPartialView(IFileService sender, DeleteEventArgs<IPartialView> e)
        {
            if (!TryGetHubAndHelper(out var hub, out _)) return;

            foreach (var partialView in e.DeletedEntities)
            {
                var path = GetPropertyValue(partialView, nameof(partialView.VirtualPath));
                SendDeletedPathToClients(path, hub);
            }
        }

        /// <summary>
        /// For each published item, SendPublishedPageToClients resolves the front-end URL through
        /// the helper, and it skips any item whose URL does not resolve.
        /// </summary>
        private void ContentService_Published(IContentService sender, PublishEventArgs<IContent> e)
        {
            if (!TryGetHubAndHelper(out var hub, out var helper)) return;

            foreach (var content in e.PublishedEntities) 
                SendPublishedPageToClients(content, hub, helper);
        }

        /// <summary>
        /// The save handlers for stylesheets, scripts, partial views and templates share this
        /// shape: get the hub, read each saved entity's VirtualPath and broadcast it as changed.
        /// </summary>
        private void FileService_SavedStylesheet(IFileService sender, SaveEventArgs<Stylesheet> e)
        {
            if (!TryGetHubAndHelper(out var hub, out _)) return;

            foreach (var stylesheet in e.SavedEntities)
            {
                var path = GetPropertyValue(stylesheet, nameof(stylesheet.VirtualPath));
                if (string.IsNullOrEmpty(path)) return;

                SendChangedPathToClients(path, hub);
            }
        }

        private void FileService_SavedScript(IFileService sender, SaveEventArgs<Script> e)
        {
            if (!TryGetHubAndHelper(out var hub, out _)) return;

            foreach (var script in e.SavedEntities)
            {
                var path = GetPropertyValue(script, nameof(script.VirtualPath));
                if (string.IsNullOrEmpty(path)) return;
                
                SendChangedPathToClients(path, hub);
            }
        }

        private void FileService_SavedPartialView(IFileService sender, SaveEventArgs<IPartialView> e)
        {
            if (!TryGetHubAndHelper(out var hub, out _)) return;

            foreach (var partialView in e.SavedEntities)
            {
                var path = GetPropertyValue(partialView, nameof(partialView.VirtualPath));
                if (string.IsNullOrEmpty(path)) return;
                
                SendChangedPathToClients(path, hub);
            }
        }

        private void FileService_SavedTemplate(IFileService sender, SaveEventArgs<ITemplate> e)
        {
            if (!TryGetHubAndHelper(out var hub, out _)) return;

            foreach (var template in e.SavedEntities)
            {
                var path = GetPropertyValue(template, nameof(template.VirtualPath));
                if (string.IsNullOrEmpty(path)) return;
                
                SendChangedPathToClients(path, hub);
            }
        }

        /// <summary>
        /// Gets the LiveEditHub context from the global SignalR connection manager and an
        /// UmbracoHelper from the container. A null hub or a null UmbracoContext is logged and
        /// thrown, and the exception propagates out of the calling event handler. A
        /// NullReferenceException from the factory instead makes this return false, so the handler
        /// sends nothing.
        /// </summary>
        private bool TryGetHubAndHelper(out IHubContext hub, out UmbracoHelper helper)
        {
            hub = GlobalHost.ConnectionManager.GetHubContext<LiveEditHub>();

            if (hub == null)
            {
                var ex = new InvalidOperationException("Could not acquire SignalR Hub context for " + typeof(LiveEditHub));
                Umbraco.Core.Composing.Current.Logger.Error(typeof(EventSubscriber), ex, ex.Message);
                throw ex;
            }

            // This is checked before the helper is resolved, and a null context throws rather than
            // returning false.
            if (Umbraco.Web.Composing.Current.UmbracoContext == null)
            {
                var ex = new InvalidOperationException("No current UmbracoContext");
                Umbraco.Core.Composing.Current.Logger.Error(typeof(EventSubscriber), ex, ex.Message);
                throw ex;
            }

            try
            {
                helper = Umbraco.Core.Composing.Current.Factory.GetInstance<UmbracoHelper>();
            }
            catch (NullReferenceException)
            {
                // Means the helper is unavailable: every caller returns at once without
                // broadcasting.
                helper = null;
                return false;
            }
            catch
            {
                throw;
            }

            return true;
        }

        /// <summary>
        /// Reads a public property by name via reflection and returns it only if it is a string, so
        /// a non-string value yields null. A property that is not found throws a
        /// NullReferenceException that names the type. For example, a script whose VirtualPath is
        /// "/scripts/app.js" returns that string.
        /// </summary>
        private string GetPropertyValue(object o, string propertyName)
        {
            if (o == null) throw new ArgumentNullException(nameof(o), "Cannot get value without an object to get value from");
            if (string.IsNullOrWhiteSpace(propertyName)) throw new ArgumentNullException(nameof(propertyName), "Cannot get value without a property name");

            var type = o.GetType();
            var property = type.GetProperty(propertyName);
            if (property == null) throw new NullReferenceException($"Property '{propertyName}' not found on '{type.FullName}'");

            return property.GetValue(o) as string;
        }

        /// <summary>
        /// Needs a backoffice user first, then looks up the item by id through the helper. If the
        /// lookup yields null or the URL is blank, nothing is sent. Otherwise all clients get the
        /// content name, the URL and the user name.
        /// </summary>
        private void SendPublishedPageToClients(IContent content, IHubContext hub, UmbracoHelper helper)
        {
            string name;
            if (!TryGetCurrentUserName(out name)) return;

            var url = helper.Content(content.Id)?.Url();
            if (string.IsNullOrWhiteSpace(url)) return;

            hub.Clients.All.contentPublished(content.Name, url, name);
        }

        /// <summary>
        /// Both path senders check the user per entity, so saving three scripts checks the
        /// principal three times and sends three messages.
        /// </summary>
        private void SendChangedPathToClients(string path, IHubContext hub)
        {
            string userName;
            if (!TryGetCurrentUserName(out userName)) return;
            hub.Clients.All.backofficeUpdateReceived(path, userName);
        }

        private void SendDeletedPathToClients(string path, IHubContext hub)
        {
            string userName;
            if (!TryGetCurrentUserName(out userName)) return;

            hub.Clients.All.backofficeDeleteReceived(path, userName);
        }

        /// <summary>
        /// Succeeds only when Thread.CurrentPrincipal has an authenticated ClaimsIdentity that
        /// carries the session id claim. In any other case, such as an anonymous principal or an
        /// identity that is not a ClaimsIdentity, name is set to an empty string and false is
        /// returned, so callers send nothing.
        /// </summary>
        private bool TryGetCurrentUserName(out string name)
        {
            if (Thread.CurrentPrincipal != null &&
                Thread.CurrentPrincipal.Identity != null &&
                Thread.CurrentPrincipal.Identity.IsAuthenticated &&
                Thread.CurrentPrincipal.Identity is ClaimsIdentity)
            {

                // This cast cannot fail, because the condition above already checked that the
                // identity is a ClaimsIdentity.
                var claimsIdentity = (ClaimsIdentity)Thread.CurrentPrincipal.Identity;

                if (claimsIdentity.HasClaim(claim => claim.Type == UmbracoSessionIdClaimType))
                {
                    // logged in as backoffice user
                    name = Thread.CurrentPrincipal.Identity.Name;
                    return true;
                }
            }

            name = string.Empty;
            return false;
        }
    }
}
