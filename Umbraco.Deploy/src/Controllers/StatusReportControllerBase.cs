/*
 * Serves work progress reports from the current environment's worker through two GET actions.
 * GetCurrent sends Guid.Empty to Get. Get checks the licence on every call, then awaits the
 * worker's report for the id. An InvalidOperationException from the worker becomes a
 * NotFoundReport, a fixed placeholder with Unknown status, so the caller gets a normal JSON body
 * instead of an error. Any other exception propagates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using Umbraco.Core.Composing;
using Umbraco.Web.WebApi;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Work;

namespace Umbraco.Deploy.Controllers
{
    [JsonOnlyConfiguration]
    public abstract class StatusReportControllerBase : UmbracoApiController
    {
        private readonly CurrentEnvironment _currentEnvironment;
        private readonly ILicensing _licensing;

        /// <summary>
        /// currentEnvironment is null-checked. The factory is used only to resolve ILicensing.
        /// </summary>
        protected StatusReportControllerBase(CurrentEnvironment currentEnvironment, IFactory factory)
        {
            if (currentEnvironment == null) throw new ArgumentNullException("currentEnvironment");
            _currentEnvironment = currentEnvironment;
            _licensing = factory.GetInstance<ILicensing>();
        }

        /// <summary>
        /// An API method for getting the current work progress, this will just return the last one queued.
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public virtual async Task<IWorkProgressReport> GetCurrent()
        {
            // Guid.Empty is the id for the current item. If the worker throws
            // InvalidOperationException, the NotFoundReport comment reads "No existing work item".
            return await Get(Guid.Empty);
        }

        /// <summary>
        /// An API method for getting the specified work progress
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        public virtual async Task<IWorkProgressReport> Get(Guid id)
        {
            // Runs for GetCurrent too, because it goes through this method.
            _licensing.ValidateWithStatus();

            try
            {
                return await _currentEnvironment.Worker.GetProgressAsync(id);
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException is mapped to this placeholder. Other failures
                // from the worker still propagate.
                return new NotFoundReport(id);
            }
        }

        /// <summary>
        /// A placeholder with fixed values: zero percent, Unknown status, null exception, log and
        /// type. MismatchList is an empty sequence rather than null, so callers can enumerate it
        /// safely.
        /// </summary>
        private class NotFoundReport : IWorkProgressReport
        {
            public NotFoundReport(Guid id)
            {
                Id = id;
            }
            /// <summary>
            /// Example: Guid.Empty gives "No existing work item", and any other id gives "No work
            /// item found with the specified Id".
            /// </summary>
            public string Comment => Id != Guid.Empty ? "No work item found with the specified Id" : "No existing work item";
            public Exception Exception => null;
            public Guid Id { get; }
            public bool IsHeartbeat => false;
            public string Log => null;
            public IEnumerable<SchemaMismatchException.MismatchDetails> MismatchList => Enumerable.Empty<SchemaMismatchException.MismatchDetails>();
            public int Percent => 0;
            public WorkStatus Status => WorkStatus.Unknown;
            public Type Type => null;
        }
    }
}
