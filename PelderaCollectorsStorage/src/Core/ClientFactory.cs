/*
 * Builds the S3 client used by the storage and cache services, choosing one of three credential
 * sources in a fixed order. The first is an explicit key and secret against a configured service
 * URL, used when all four settings are present. The second is the local developer profile, used
 * when its flag is set. The third is the SDK's default client. Any exception thrown while building
 * the client is rewrapped as S3StorageServiceException with CreateS3ClientError, so callers only
 * see that one type.
 */
using System;
using Amazon.Runtime;
using Amazon.S3;
using Peldera.Collectors.Storage.Abstractions;
using Peldera.Collectors.Storage.Exceptions;
using Peldera.Infra;

namespace Peldera.Collectors.Storage.Core
{
    internal sealed class ClientFactory : IClientFactory<IAmazonS3>
    {
        private readonly ILocalStorageServiceConfiguration _configuration;
        private readonly LocalProfileProvider _localProfileProvider;

        public ClientFactory(
            ILocalStorageServiceConfiguration configuration,
            LocalProfileProvider localProfileProvider)
        {
            _configuration = configuration;
            _localProfileProvider = localProfileProvider;
        }

        public IAmazonS3 CreateClient()
        {
            try
            {
                // If the connection to S3's Local Service is needed, the credentials
                // passed are the Key and Secret Credentials of the S3 Local Service.
                if (IsLocalS3Service())
                {
                    BasicAWSCredentials credentials = new BasicAWSCredentials(_configuration.AccessKey, _configuration.SecretKey);
                    // Path-style addressing keeps the bucket name in the URL path instead of the
                    // host name, so requests go to the configured service URL exactly as given.
                    AmazonS3Config amazonS3Config = new AmazonS3Config()
                    {
                        RegionEndpoint = Amazon.RegionEndpoint.GetBySystemName(_configuration.Region),
                        ServiceURL = _configuration.ServiceUrl,
                        ForcePathStyle = true,
                        SignatureVersion = "4"
                    };

                    return new AmazonS3Client(credentials, amazonS3Config);
                }

                // Si estamos desarrollando en local con perfiles, podemos utilizar la sesion activa
                if (_localProfileProvider.ShouldUseLocalProfile)
                {
                    return new AmazonS3Client(_localProfileProvider.Credentials, _localProfileProvider.Region);
                }

                // The parameterless constructor lets the SDK resolve credentials and region from
                // its own default sources, such as environment variables, shared profiles or an
                // instance role.
                return new AmazonS3Client();
            }
            catch (Exception ex)
            {
                throw new S3StorageServiceException(S3StorageServiceError.CreateS3ClientError, "An error occurred while creating the AmazonS3Client.", ex);
            }
        }

        /// <summary>
        /// Returns true only when the configuration object exists and AccessKey, Region, SecretKey
        /// and ServiceUrl are all non-empty. If any one of them is missing, CreateClient falls
        /// through to the profile or default client.
        /// </summary>
        private bool IsLocalS3Service()
        {
            if (_configuration == null)
            {
                return false;
            }

            if (_configuration.AccessKey.IsNullOrEmpty())
            {
                return false;
            }

            if (_configuration.Region.IsNullOrEmpty())
            {
                return false;
            }

            if (_configuration.SecretKey.IsNullOrEmpty())
            {
                return false;
            }

            if (_configuration.ServiceUrl.IsNullOrEmpty())
            {
                return false;
            }

            return true;
        }
    }
}
