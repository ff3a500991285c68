/*
 * Holds temporary session credentials and turns them into SDK session credentials only while the
 * expiration date is still in the future. A wrapper with no expiration date counts as inactive, so
 * the empty instance from None never yields credentials.
 */
using System;
using Amazon.Runtime;

namespace Peldera.Collectors.Storage.Core
{
    public sealed class AmazonAuthenticatedSessionWrapper
    {
        public string AccessKeyId { get; set; }

        public string SessionToken { get; set; }

        public string SecretAccessKey { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public SessionAWSCredentials ToSessionAwsCredentials()
        {
            if (IsSessionActive())
            {
                return new SessionAWSCredentials(AccessKeyId, SecretAccessKey, SessionToken);
            }

            throw new InvalidOperationException("Can't create credentials for an inactive session");
        }

        public bool IsSessionActive()
        {
            if (ExpirationDate.HasValue)
            {
                // The comparison uses local time, so ExpirationDate must also be in local time for
                // the check to mean what it says.
                return ExpirationDate.Value > DateTime.Now;
            }

            return false;
        }

        internal static AmazonAuthenticatedSessionWrapper None => new AmazonAuthenticatedSessionWrapper();
    }
}
