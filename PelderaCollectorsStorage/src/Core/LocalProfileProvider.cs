/*
 * Supplies the region and credentials for the local-profile branch of the client factory, gated by
 * ShouldUseLocalProfile. Both properties throw S3StorageServiceException when the flag is false,
 * so callers must check the flag first. Credentials come from the held session while it is active,
 * otherwise from a named profile resolved through the SDK's profile store chain.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using Peldera.Collectors.Storage.Exceptions;

namespace Peldera.Collectors.Storage.Core
{
    internal sealed class LocalProfileProvider
    {
        private readonly CredentialProfile _profile;

        public LocalProfileProvider()
        {
            // The profile is created by name with empty options, so the credentials it yields
            // depend on what the store chain finds when Credentials is read.
            _profile = new CredentialProfile("Peldera.S3Storage", new CredentialProfileOptions());
            SessionInfo = AmazonAuthenticatedSessionWrapper.None;
        }

        private AmazonAuthenticatedSessionWrapper SessionInfo { get; }

        public bool ShouldUseLocalProfile { get; set; }

        public RegionEndpoint Region
        {
            get
            {
                if (ShouldUseLocalProfile)
                {
                    // The region is fixed to EU Central 1 whatever the profile says.
                    return RegionEndpoint.EUCentral1;
                }

                throw new S3StorageServiceException(S3StorageServiceError.CreateS3ClientError, "Called although shouldn't use local profile");
            }
        }

        public AWSCredentials Credentials
        {
            get
            {
                if (!ShouldUseLocalProfile)
                {
                    throw new S3StorageServiceException(S3StorageServiceError.CreateS3ClientError, "Called although shouldn't use local profile");
                }
                
                if(SessionInfo.IsSessionActive())
                {
                    return SessionInfo.ToSessionAwsCredentials();
                }

                // If we dont have a session, we should try to use the default profile, set with username@Role.
                return _profile.GetAWSCredentials(new CredentialProfileStoreChain());
            }
        }
    }
}
