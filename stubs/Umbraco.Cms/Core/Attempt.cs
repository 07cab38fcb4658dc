// Stand-in for the host CMS: the result of an operation that may fail.
using System;

namespace Umbraco.Core
{
    /// <summary>
    /// The result of an attempt: whether it succeeded, its result, and the exception if it failed.
    /// </summary>
    public struct Attempt<TResult>
    {
        public Attempt(bool success, TResult result, Exception exception)
        {
            Success = success;
            Result = result;
            Exception = exception;
        }

        public bool Success { get; }

        public TResult Result { get; }

        public Exception Exception { get; }

        /// <summary>
        /// Gets the result when the attempt succeeded, else the given value.
        /// </summary>
        public TResult ResultOr(TResult value) => Success ? Result : value;

        public static Attempt<TResult> Succeed(TResult result) => new Attempt<TResult>(true, result, null);

        public static Attempt<TResult> Fail() => new Attempt<TResult>(false, default, null);

        /// <summary>
        /// An attempt is true when it succeeded.
        /// </summary>
        public static implicit operator bool(Attempt<TResult> attempt) => attempt.Success;
    }

    /// <summary>
    /// Creates attempts.
    /// </summary>
    public static class Attempt
    {
        public static Attempt<TResult> Succeed<TResult>(TResult result) => Attempt<TResult>.Succeed(result);

        public static Attempt<TResult> Fail<TResult>() => Attempt<TResult>.Fail();
    }
}
