/*
 * Exception raised by the cache service, carrying an S3CacheServiceError code next to the usual
 * message and inner exception. Constructors without an error argument set the code to Unspecified,
 * and those taking one store it as given. The code has a private setter, so it is fixed once
 * construction ends.
 */
using System;

namespace Peldera.Collectors.Storage.Exceptions
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public sealed class S3CacheServiceException : Exception
    {
        public S3CacheServiceError ErrorCode { get; private set; }

        public S3CacheServiceException() : base()
        {
            this.ErrorCode = S3CacheServiceError.Unspecified;
        }

        public S3CacheServiceException(string message) : base(message)
        {
            this.ErrorCode = S3CacheServiceError.Unspecified;
        }

        public S3CacheServiceException(string message, Exception innerException) : base(message, innerException)
        {
            this.ErrorCode = S3CacheServiceError.Unspecified;
        }

        /// <summary>
        /// Calls the base parameterless constructor implicitly, so the message is the framework's
        /// default text.
        /// </summary>
        public S3CacheServiceException(S3CacheServiceError error)
        {
            this.ErrorCode = error;
        }

        public S3CacheServiceException(S3CacheServiceError error, string message) : base(message)
        {
            this.ErrorCode = error;
        }

        public S3CacheServiceException(S3CacheServiceError error, string message, Exception innerException) : base(message, innerException)
        {
            this.ErrorCode = error;
        }
    }
}
