/*
 * Records a failed unit of deployment work, adding to the completion details the error that caused
 * it and the environment it is credited to.
 */
using System;
using Newtonsoft.Json;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Mvc;

namespace Umbraco.Deploy
{
    public class FailInfos : CompleteInfos
    {
        /// <summary>
        /// Used by Json.NET when deserialising; Exception and ExceptionEnvironment are then filled
        /// through their public setters instead of in this constructor.
        /// </summary>
        [JsonConstructorAttribute]
        public FailInfos(Guid workId, string workItemType, string workItemEnvironment, int workCount, int processCount, double duration, string metadata = null)
            : base(workId, workItemType, workItemEnvironment, workCount, processCount, duration, metadata)
        { }

        public FailInfos(Guid workId, string workItemType, string workItemEnvironment, Exception exception, int workCount, int processCount, double duration, string metadata = null)
            : base(workId, workItemType, workItemEnvironment, workCount, processCount, duration, metadata)
        {
            // An error relayed from a remote call already carries an error model, so it is passed
            // through unchanged and ExceptionEnvironment is left null.
            if (exception is RemoteApiException remoteApiException)
            {
                Exception = remoteApiException.Error;
                ExceptionEnvironment = null;
            }
            else
            {
                // Any other exception is converted into a model here and credited to the work
                // item's environment.
                Exception = ExceptionModel.Create(exception);
                ExceptionEnvironment = workItemEnvironment;
            }
        }

        public ExceptionModel Exception { get; set; }
        public string ExceptionEnvironment { get; set; }
    }
}
