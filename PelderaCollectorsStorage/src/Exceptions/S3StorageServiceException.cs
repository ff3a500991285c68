/*
 * Exception raised by the storage service and client factory, carrying an S3StorageServiceError
 * code next to the usual message and inner exception. Constructors without an error argument set
 * the code to Unspecified, and those taking one store it as given. The code has a private setter,
 * so it cannot change after construction.
 */
using System;

namespace Peldera.Collectors.Storage.Exceptions
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public sealed class S3StorageServiceException : Exception
    {
        public S3StorageServiceError ErrorCode { get; private set; }

        public S3StorageServiceException() : base()
        {
            this.ErrorCode = S3StorageServiceError.Unspecified;
        }

        public S3StorageServiceException(string message) : base(message)
        {
            this.ErrorCode = S3StorageServiceError.Unspecified;
        }

        public S3StorageServiceException(string message, Exception innerException) : base(message, innerException)
        {
            this.ErrorCode = S3StorageServiceError.Unspecified;
        }

        /// <summary>
        /// Calls the base parameterless constructor implicitly, so the message is the framework's
        /// default text.
        /// </summary>
        public S3StorageServiceException(S3StorageServiceError error)
        {
            this.ErrorCode = error;
        }

        public S3StorageServiceException(S3StorageServiceError error, string message) : base(message)
        {
            this.ErrorCode = error;
        }

        public S3StorageServiceException(S3StorageServiceError error, string message, Exception innerException) : base(message, innerException)
        {
            this.ErrorCode = error;
        }
    }
}
