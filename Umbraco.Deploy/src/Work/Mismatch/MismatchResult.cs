/*
 * Carries the outcome of resolving schema mismatches. It is built through Success, which leaves
 * ErrorMessage as the empty string, through FailedWithMessage, which needs text, or by subclasses
 * using the protected constructor.
 */
using System;

namespace Umbraco.Deploy.Work.Mismatch
{
    public class MismatchResult
    {
        public bool DidSucceed { get; protected set; }
        public string ErrorMessage { get; protected set; }

        protected MismatchResult(bool didSucceed, string errorMessage = "")
        {

            DidSucceed = didSucceed;
            ErrorMessage = errorMessage;
        }

        public static MismatchResult Success()
        {
            return new MismatchResult(true);
        }

        public static MismatchResult FailedWithMessage(string error)
        {
            // Both null and "" throw ArgumentNullException, so every failed result carries an
            // error message.
            if (string.IsNullOrEmpty(error))
                throw new ArgumentNullException(nameof(error));
            return new MismatchResult(false, error);
        }
    }
}
