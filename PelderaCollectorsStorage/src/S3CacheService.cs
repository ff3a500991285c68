/*
 * Stores and reads JSON-serialized items in S3 as a key/value cache, mapping each key to one
 * object under a prefix built from the configured cache folder and service name. Overloads without
 * a bucket use the configured collector storage bucket. A write deletes any existing object, makes
 * sure the bucket has a lifecycle rule expiring that prefix after the configured TTL, then
 * uploads. Failures in public methods are rewrapped as S3CacheServiceException with a Get, Set or
 * Delete code, while lifecycle errors are only logged.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3.Model;
using Peldera.Collectors.Storage.Abstractions;
using Peldera.Collectors.Storage.Exceptions;
using Peldera.Logging.Abstractions.Interfaces;
using Amazon.S3;
using Amazon.S3.Transfer;
using JetBrains.Annotations;
using Amazon.S3.Model.Internal.MarshallTransformations;

namespace Peldera.Collectors.Storage
{
    public sealed class S3CacheService : IS3CacheService
    {
        private readonly IAmazonS3 _amazonS3Client;
        private readonly IExtendedLogger _logger;
        private readonly IS3CacheConfiguration _cacheConfiguration;

        public S3CacheService(
            IClientFactory<IAmazonS3> clientFactory,
            [NotNull] IS3CacheConfiguration cacheConfiguration,
            IExtendedLogger logger)
        {
            _logger = logger;
            // The client is created once here and shared by every call on this instance.
            _amazonS3Client = clientFactory.CreateClient();
            _cacheConfiguration = cacheConfiguration;
        }

        public async Task DeleteAsync(string key, CancellationToken cancellationToken)
        {
            await DeleteAsync(_cacheConfiguration.CollectorStorageBucket, key, cancellationToken);
        }

        /// <summary>
        /// The caller passes a logical key that GetPath turns into the object path. Any failure,
        /// including cancellation, becomes a DeleteError.
        /// </summary>
        public async Task DeleteAsync(string bucket, string key, CancellationToken cancellationToken)
        {
            try
            {
                var request = new DeleteObjectRequest()
                {
                    BucketName = bucket,
                    Key = GetPath(key)
                };
                await _amazonS3Client.DeleteObjectAsync(request, cancellationToken);
            }
            catch (Exception ex)
            {
                throw new S3CacheServiceException(
                     S3CacheServiceError.DeleteError,
                     $"An error occurred while trying to delete the item with the key {key}.", ex);
            }
        }

        public async Task<TItem?> GetAsync<TItem>(string key, CancellationToken cancellationToken)
        {
            return await GetAsync<TItem>(this._cacheConfiguration.CollectorStorageBucket, key, cancellationToken);
        }

        /// <summary>
        /// The whole body is read as text and deserialized with default JsonSerializer options. A
        /// missing key makes the SDK throw, which ends up as a GetError rather than a null result.
        /// Null is only returned when the stored JSON itself deserializes to null.
        /// </summary>
        public async Task<TItem?> GetAsync<TItem>(
            string bucket,
            string key,
            CancellationToken cancellationToken)
        {
            try
            {
                var request = new GetObjectRequest()
                {
                    BucketName = bucket,
                    Key = GetPath(key)
                };
                using GetObjectResponse response = await this._amazonS3Client.GetObjectAsync(request, cancellationToken);
                // The non-OK throw sits inside the try, so the catch below wraps it again, and the
                // caller gets a GetError whose inner exception is this first GetError.
                return response.HttpStatusCode == HttpStatusCode.OK
                    ? JsonSerializer.Deserialize<TItem>(
                        await new StreamReader(response.ResponseStream).ReadToEndAsync())
                    : throw new S3CacheServiceException(
                        S3CacheServiceError.GetError,
                        $"An error occurred while trying to get the item with the key {key}.");
            }
            catch (Exception ex)
            {
                throw new S3CacheServiceException(
                     S3CacheServiceError.GetError,
                     $"An error occurred while trying to get the item with the key {key}.", ex);
            }
        }

        public async Task SetAsync<TItem>(string key, [NotNull] TItem item, CancellationToken cancellationToken)
        {
            await SetAsync(_cacheConfiguration.CollectorStorageBucket, key, item, cancellationToken);
        }

        /// <summary>
        /// Existence check, delete and upload failures all surface as a SetError carrying the
        /// original exception.
        /// </summary>
        public async Task SetAsync<TItem>(string bucket, string key, [NotNull] TItem item, CancellationToken cancellationToken)
        {
            try
            {
                // Any existing object is removed before the new upload. A failing delete aborts
                // the whole set.
                if (await ExistsAsync(bucket, key, cancellationToken))
                    await DeleteAsync(bucket, key, cancellationToken);

                var itemSerialized = JsonSerializer.Serialize(item);
                // The JSON text is encoded as UTF-8 bytes, which the StreamReader in GetAsync
                // decodes by default.
                var stream = new MemoryStream(Encoding.UTF8.GetBytes(itemSerialized));

                await SaveStreamAsync(bucket, key, stream, cancellationToken);
            }
            catch (Exception ex)
            {
                throw new S3CacheServiceException(
                     S3CacheServiceError.SetError,
                     $"An error occurred while trying to save the item with the key {key}.", ex);
            }
        }

        /// <summary>
        /// The lifecycle check runs on every save. Each write therefore costs one extra lifecycle
        /// read and, when the rule is absent, a lifecycle write before the upload. Objects are
        /// uploaded with a private ACL.
        /// </summary>
        private async Task SaveStreamAsync(string bucket, string key, Stream item, CancellationToken cancellationToken)
        {
            // We need to configure the TTL.
            await EvaluateAndSetLifeCycle(bucket);
            
            var request = new TransferUtilityUploadRequest
            {
                BucketName = bucket,
                Key = GetPath(key),
                InputStream = item,
                CannedACL = S3CannedACL.Private,
            };
            TransferUtility transferUtility = new TransferUtility(this._amazonS3Client);
            await transferUtility.UploadAsync(request, cancellationToken);
        }

        /// <summary>
        /// Returns true when the metadata request succeeds. It returns false on a 404 or on an
        /// HttpRequestException, which is also logged at debug level. Any other AmazonS3Exception
        /// propagates, and SetAsync wraps it as a SetError.
        /// </summary>
        private async Task<bool> ExistsAsync(string bucket, string key, CancellationToken cancellationToken)
        {
            try
            {
                var metadataRequest = new GetObjectMetadataRequest()
                {
                    BucketName = bucket,
                    Key = GetPath(key),
                };
                await _amazonS3Client.GetObjectMetadataAsync(metadataRequest, cancellationToken);

                return true;
            }
            catch (System.Net.Http.HttpRequestException httpRequestException)
            {
                _logger.Debug($"An error occurred while getting the [{nameof(key)}={key}]", httpRequestException);

                return false;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        /// <summary>
        /// Ensures the bucket's lifecycle configuration contains this service's expiration rule.
        /// When there is no configuration, one holding only the default rule is written. When there
        /// is one without a rule of the same Id, the rule is appended. An existing rule with the
        /// same Id is left as is, even if its expiration differs from the current TTL.
        /// </summary>
        private async Task EvaluateAndSetLifeCycle(string bucket)
        {
            try
            {
                // It is only necessary to define a lifecycle and a caching mechanism, actually
                // if we re-push the same data, it does not create duplicated elements.
                // Check if we already have the lifecycle policy configured for the bucket.
                var request = new GetLifecycleConfigurationRequest();
                request.BucketName = bucket;
                GetLifecycleConfigurationResponse getLifecycleConfigurationResponse = await _amazonS3Client.GetLifecycleConfigurationAsync(request);

                var lifecycle = getLifecycleConfigurationResponse.Configuration;
                var defaultRule = GetLifecycleRule();

                // If we don't have it configured ...
                if (lifecycle is null)
                {
                    // let's configure it.
                    var addLifecycleRuleRequest = new PutLifecycleConfigurationRequest
                    {
                        BucketName = request.BucketName,
                        Configuration = new LifecycleConfiguration()
                        {
                            Rules = new List<LifecycleRule>() { defaultRule }
                        }
                    };
                    await _amazonS3Client.PutLifecycleConfigurationAsync(addLifecycleRuleRequest);
                    return;
                }

                // If it is configured let's check if our rule already exists.
                var existsCollectRule = getLifecycleConfigurationResponse.Configuration.Rules.FirstOrDefault(r => r.Id.Equals(defaultRule.Id, StringComparison.OrdinalIgnoreCase));

                if (existsCollectRule is null)
                {
                    // if it doesn't exist let's add our default rule.
                    getLifecycleConfigurationResponse.Configuration.Rules.Add(defaultRule);
                    var addLifecycleRuleRequest = new PutLifecycleConfigurationRequest
                    {
                        BucketName = request.BucketName,
                        Configuration = getLifecycleConfigurationResponse.Configuration
                    };
                    await _amazonS3Client.PutLifecycleConfigurationAsync(addLifecycleRuleRequest);
                }
            }
            catch (Exception ex)
            {
                // we can continue because this doesn't mean that we couldn't cache.
                _logger.Warning($"The cache lifecycle rule could not be set on the bucket {bucket}", ex);
            }
        }

        /// <summary>
        /// Example: folder "cache", service "collector" and key "user-42" give
        /// "cache/collector/user-42/value.json". Slashes inside the key create deeper folders.
        /// </summary>
        private string GetPath(string key)
        {
            return $"{_cacheConfiguration.S3CacheFolder}/{_cacheConfiguration.ServiceName}/{key}/value.json";
        }

        /// <summary>
        /// The rule Id is the prefix without a trailing slash, while the filter adds the slash so
        /// only objects inside that folder expire. Expiration is S3CacheTtl days after creation,
        /// and noncurrent versions left by overwrites in versioned buckets go after one day.
        /// </summary>
        private LifecycleRule GetLifecycleRule()
        {
            return new LifecycleRule()
            {
                Id = $"{_cacheConfiguration.S3CacheFolder}/{_cacheConfiguration.ServiceName}",
                Filter = new LifecycleFilter
                {
                    LifecycleFilterPredicate = new LifecyclePrefixPredicate()
                    {
                        Prefix = $"{_cacheConfiguration.S3CacheFolder}/{_cacheConfiguration.ServiceName}/"
                    }
                },
                Status = LifecycleRuleStatus.Enabled,
                Expiration = new LifecycleRuleExpiration
                {
                    Days = _cacheConfiguration.S3CacheTtl
                },
                NoncurrentVersionExpiration = new LifecycleRuleNoncurrentVersionExpiration()
                {
                    NoncurrentDays = 1
                }
            };
        }
    }
}
