/*
 * Holds the outcome of a file deployment. The constructor is protected, so instances come from the
 * two factories or from subclasses; a success carries an empty message.
 */
using System;

namespace Umbraco.Deploy.Cloud.DeployFiles
{
    public class DeployFilesResult
    {
        public bool DidSucceed { get; protected set; }
        public string ErrorMessage { get; protected set; }

        protected DeployFilesResult(bool didSucceed, string errorMessage = "")
        {
            DidSucceed = didSucceed;
            ErrorMessage = errorMessage;
        }

        public static DeployFilesResult Success()
        {
            return new DeployFilesResult(true);
        }

        public static DeployFilesResult FailedWithMessage(string error)
        {
            // A null or empty message throws, so every failure created here has text.
            if (String.IsNullOrEmpty(error))
                throw new ArgumentNullException(nameof(error));

            return new DeployFilesResult(false, error);
        }
    }
}
