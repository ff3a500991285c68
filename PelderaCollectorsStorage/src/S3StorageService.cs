/*
 * Wraps a single S3 client for general file operations on any bucket and key. It lists keys by
 * prefix, downloads into a seekable memory stream, checks existence and metadata, uploads with
 * optional overwrite, public ACL and tags, copies, deletes and builds presigned links. Existence
 * checks go through GetFileMetadataAsync, where only a 404 means missing. Upload and copy use that
 * check to choose between skipping and delete-then-write. Most failures are rewrapped as
 * S3StorageServiceException with a code picked from the exception type, but DeleteFileAsync logs
 * and returns false. GenerateCachePathFromUri derives a key from a URL without calling S3.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3.Model;
using Peldera.Collectors.Extensions;
using Peldera.Collectors.Storage.Abstractions;
using Peldera.Collectors.Storage.Exceptions;
using Peldera.FileHashing.Extensions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Amazon.S3;
using System.Linq;
using Amazon.S3.Transfer;
using JetBrains.Annotations;

namespace Peldera.Collectors.Storage
{
    internal sealed class S3StorageService : IS3StorageService
    {
        /// <summary>
        /// The placeholder is filled with the method name, for example "An error occurred while
        /// performing the GetFileAsync."
        /// </summary>
        private const string MessageError = "An error occurred while performing the {0}.";

        private readonly IAmazonS3 _amazonS3Client;
        private readonly IExtendedLogger _logger;

        public S3StorageService(
            IClientFactory<IAmazonS3> clientFactory,
            IExtendedLogger logger)
        {
            _logger = logger;
            // The client is created once and reused for every operation.
            _amazonS3Client = clientFactory.CreateClient();
        }

        #region Public

        /// <summary>
        /// Get all file paths existing within a bucket
        /// </summary>
        public async Task<IReadOnlyCollection<string>> GetDirectoriesListAsync(string relativePath,
            string bucketName,
            int listObjectsMaxKeys,
            CancellationToken cancellationToken = default)
        {
            // Returns every object key under the prefix, files included, not only folders.
            var bucketFiles = new List<string>();

            try
            {
                // MaxKeys limits one page, not the total: the loop keeps requesting until the
                // listing is no longer truncated. For example, 2500 keys with MaxKeys 1000 take
                // three calls and return all 2500 keys.
                var request = new ListObjectsV2Request
                {
                    BucketName = bucketName,
                    Prefix = relativePath,
                    MaxKeys = listObjectsMaxKeys,
                };

                ListObjectsV2Response response;

                do
                {
                    response = await _amazonS3Client.ListObjectsV2Async(request, cancellationToken);
                    response.S3Objects.ForEach(x => bucketFiles.Add(x.Key));

                    // If response is truncated, set the marker to get the next 
                    // set of keys.
                    request.ContinuationToken = response.NextContinuationToken;
                }
                while (response.IsTruncated);
            }
            catch (AmazonS3Exception ex)
            {
                // S3 errors map to AmazonS3Error. Anything else, such as cancellation, maps to
                // Unspecified.
                throw new S3StorageServiceException(S3StorageServiceError.AmazonS3Error, string.Format(MessageError, nameof(GetDirectoriesListAsync)), ex);
            }
            catch (Exception ex)
            {
                throw new S3StorageServiceException(S3StorageServiceError.Unspecified, string.Format(MessageError, nameof(GetDirectoriesListAsync)), ex);
            }

            // Drops the folder placeholder key equal to the prefix plus "/": a prefix of
            // "reports/daily" removes "reports/daily/" when that key is in the list. Only the
            // first match is removed, and a prefix that already ends in "/" matches nothing.
            bucketFiles.Remove(relativePath + "/");

            return bucketFiles;
        }

        /// <summary>
        /// Get file from given path
        /// </summary>
        /// <returns>File</returns>
        public async Task<Stream> GetFileAsync(string relativePath, string bucketName, CancellationToken cancellationToken = default)
        {
            // Any exception from the path check is caught by the blocks below and rewrapped like
            // an S3 failure.
            try
            {
                Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

                _logger.Debug("Trying to get file, path: " + relativePath);

                var request = new GetObjectRequest
                {
                    BucketName = bucketName,
                    Key = relativePath
                };

                using GetObjectResponse response = await _amazonS3Client.GetObjectAsync(request, cancellationToken);
                // Copy the Stream returned by S3 to a MemoryStream that supports
                // seeking.

                MemoryStream seekableStream = new MemoryStream();

                // The whole object is copied into memory because the response and its stream are
                // disposed by the using declaration as the method returns. Memory use therefore
                // grows with object size.
                await response.ResponseStream.CopyToAsync(seekableStream, cancellationToken);

                // Rewinds the copy so the caller reads from the first byte.
                seekableStream.Position = 0;

                return seekableStream;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // A missing object yields null instead of an exception, so callers must check the
                // result.
                return null;
            }
            catch (AmazonS3Exception ex) when (ex.ErrorCode == "InvalidObjectState")
            {
                // S3 reports InvalidObjectState for objects in archive storage classes that have
                // not been restored, and that case gets its own error code.
                throw new S3StorageServiceException(S3StorageServiceError.InvalidObjectState, string.Format(MessageError, nameof(GetFileAsync)), ex);
            }
            catch (AmazonS3Exception ex)
            {
                throw new S3StorageServiceException(S3StorageServiceError.GetObjectError, string.Format(MessageError, nameof(GetFileAsync)), ex);
            }
            catch (Exception ex)
            {
                throw new S3StorageServiceException(S3StorageServiceError.Unspecified, string.Format(MessageError, nameof(GetFileAsync)), ex);
            }
        }

        /// <summary>
        /// Checks if a given file exists in a specified path
        /// </summary>
        /// <returns></returns>
        public async Task<bool> ExistAsync(string relativePath, string bucketName, CancellationToken cancellationToken = default)
        {
            // Only a 404 counts as "does not exist"; other failures are thrown by the helper.
            return (await GetFileMetadataAsync(relativePath, bucketName, cancellationToken)) != null;
        }

        /// <summary>
        /// Uploads the given file
        /// </summary>
        public async Task UploadFileAsync(
            [NotNull] Stream content,
            string relativePath,
            string bucketName,
            bool overwrite = false,
            bool isPublic = false,
            List<Tag> customTags = null,
            CancellationToken cancellationToken = default)
        {
            // The null check runs inside the try, so a null stream reaches the caller as an
            // UploadObjectError wrapping the ArgumentNullException.
            try
            {
                if (content == null)
                {
                    throw new ArgumentNullException(nameof(content));
                }

                // Seekable streams are rewound so the full content uploads even if the caller
                // already read or wrote them. Non-seekable streams upload from their current
                // position.
                if (content.CanSeek)
                {
                    content.Position = 0;
                }

                var request = new TransferUtilityUploadRequest()
                {
                    BucketName = bucketName,
                    Key = relativePath,
                    InputStream = content,
                    CannedACL = isPublic ? S3CannedACL.PublicRead : S3CannedACL.Private,
                };

                // EmptyIfNull lets a null tag list pass, and tags are attached only when at least
                // one is given.
                if (customTags.EmptyIfNull().Any())
                {
                    request.TagSet = customTags;
                }

                // If the key exists and overwrite is false, the method returns without uploading
                // and without any error. With overwrite it deletes first, and because
                // DeleteFileAsync's result is not checked, the upload goes ahead even if that
                // delete failed.
                if (await ExistAsync(request.Key, bucketName, cancellationToken))
                {
                    if (!overwrite)
                    {
                        return;
                    }

                    await DeleteFileAsync(request.Key, bucketName, cancellationToken);
                }

                // The transfer utility is disposed once the upload finishes.
                using var transferUtility = new TransferUtility(_amazonS3Client);
                await transferUtility.UploadAsync(request, cancellationToken);
            }
            catch (Exception ex)
            {
                throw new S3StorageServiceException(S3StorageServiceError.UploadObjectError, string.Format(MessageError, nameof(UploadFileAsync)), ex);
            }
        }

        /// <summary>
        /// Upload the given file in string format
        /// </summary>
        public async Task UploadObjectAsync(string data, string relativePath, string bucketName, bool overwrite = false, CancellationToken cancellationToken = default)
        {
            // The text is sent as UTF-8 bytes. A null string makes GetBytes throw
            // ArgumentNullException before the byte overload's checks run.
            await UploadObjectAsync(Encoding.UTF8.GetBytes(data), relativePath, bucketName, overwrite, cancellationToken);
        }

        /// <summary>
        /// Upload the given file in byte format
        /// </summary>
        public async Task UploadObjectAsync(byte[] data, string relativePath, string bucketName, bool overwrite = false, CancellationToken cancellationToken = default)
        {
            // These checks run outside any try, so their exceptions reach the caller unwrapped,
            // unlike failures inside UploadFileAsync.
            Ensure.NotNull(nameof(data), data);
            Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

            using var memoryStream = new MemoryStream(data);

            // Uploads with a private ACL and no tags, since those arguments keep their defaults.
            // The memory stream is disposed after the upload completes.
            await UploadFileAsync(memoryStream, relativePath, bucketName, overwrite, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Copy the object from source to destination in S3.
        /// </summary>
        public async Task<bool> CopyFileAsync(
            string relativePath,
            string destRelativePath,
            string sourceBucketName,
            string destinationBucketName,
            bool overwrite = false,
            CancellationToken cancellationToken = default)
        {
            // Returns false when the source is missing, or when the destination exists and
            // overwrite is false. It returns true only when the copy response has status 200.
            try
            {
                if (await ExistAsync(relativePath, sourceBucketName, cancellationToken))
                {
                    if (await ExistAsync(destRelativePath, destinationBucketName, cancellationToken))
                    {
                        if (!overwrite)
                        {
                            return false;
                        }

                        // The old destination object is deleted before copying, and the delete
                        // result is not checked.
                        await DeleteFileAsync(destRelativePath, destinationBucketName, cancellationToken);
                    }

                    var request = new CopyObjectRequest
                    {
                        SourceBucket = sourceBucketName,
                        SourceKey = relativePath,
                        DestinationBucket = destinationBucketName,
                        DestinationKey = destRelativePath
                    };
                    var response = await _amazonS3Client.CopyObjectAsync(request, cancellationToken);

                    return response.HttpStatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                // Every failure here, S3 or otherwise, maps to Unspecified.
                throw new S3StorageServiceException(S3StorageServiceError.Unspecified, string.Format(MessageError, nameof(CopyFileAsync)), ex);
            }

            // Reached only when the source object does not exist.
            return false;
        }

        /// <summary>
        /// Delete the file at the given path.
        /// </summary>
        /// <returns>True if the delete request succeeded, false if it did not or if an error has occurred.</returns>
        public async Task<bool> DeleteFileAsync(string relativePath, string bucketName, CancellationToken cancellationToken = default)
        {
            // A successful S3 delete answers 204 No Content. S3 also answers 204 for a key that
            // did not exist, so true does not prove that an object was removed.
            try
            {
                var request = new DeleteObjectRequest
                {
                    BucketName = bucketName,
                    Key = relativePath
                };
                var response = await _amazonS3Client.DeleteObjectAsync(request, cancellationToken);

                return response.HttpStatusCode == HttpStatusCode.NoContent;
            }
            catch (Exception ex)
            {
                // Errors are logged as a warning with path and bucket and never thrown, so a
                // failed delete only shows as false.
                _logger.Warning(string.Format(MessageError, nameof(DeleteFileAsync)), ex, new { relativePath, bucketName });

                return false;
            }
        }

        /// <summary>
        /// Generate a link with expiration period for the given file
        /// </summary>
        /// <param name="fileUrl">Full URL or relative path of the file for which is needed to create a link</param>
        /// <param name="bucketName">Bucket where file is located</param>
        /// <param name="validityPeriod">Link expiration period expressed in minutes</param>
        /// <param name="linkType">Divides http verbs in 2 categories: 0 for read only action - GET and 1 for write only action - PUT</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns></returns>
        public Task<string> GenerateFileLinkAsync(
            string fileUrl, string bucketName, int validityPeriod, LinkType linkType,
            CancellationToken cancellationToken = default)
        {
            // A full URL is reduced to its object key, and the link is signed on the client
            // without a network request, which is why the result is wrapped in a completed task.
            // Upload links use PUT and every other link type uses GET.
            try
            {
                Ensure.NotNullOrEmpty(nameof(fileUrl), fileUrl);

                string relativePath = ExtractRelativePathFromLink(fileUrl);

                // The expiry is local now plus validityPeriod minutes; for example, 15 gives a
                // link valid for a quarter of an hour.
                var expirationPeriod = TimeSpan.FromMinutes(validityPeriod);
                string preSignedUrl = _amazonS3Client.GetPreSignedURL(
                    new GetPreSignedUrlRequest
                    {
                        BucketName = bucketName,
                        Key = relativePath,
                        Verb = linkType == LinkType.Upload ? HttpVerb.PUT : HttpVerb.GET,
                        Expires = DateTime.Now.Add(expirationPeriod),
                    });

                return Task.FromResult(preSignedUrl);
            }
            catch (Exception ex)
            {
                throw new S3StorageServiceException(S3StorageServiceError.GenerateLinkError, string.Format(MessageError, nameof(GenerateFileLinkAsync)), ex);
            }
        }

        /// <summary>
        /// Same as the overload above, but it also fixes the scheme, HTTP or HTTPS, of the signed
        /// URL through Protocol.
        /// </summary>
        public Task<string> GenerateFileLinkAsync(
            string fileUrl, string bucketName, int validityPeriod, LinkType linkType, Amazon.S3.Protocol protocol,
            CancellationToken cancellationToken = default)
        {
            try
            {
                Ensure.NotNullOrEmpty(nameof(fileUrl), fileUrl);

                string relativePath = ExtractRelativePathFromLink(fileUrl);

                var expirationPeriod = TimeSpan.FromMinutes(validityPeriod);
                string preSignedUrl = _amazonS3Client.GetPreSignedURL(
                    new GetPreSignedUrlRequest
                    {
                        BucketName = bucketName,
                        Key = relativePath,
                        Protocol = protocol,
                        Verb = linkType == LinkType.Upload ? HttpVerb.PUT : HttpVerb.GET,
                        Expires = DateTime.Now.Add(expirationPeriod),
                    });

                return Task.FromResult(preSignedUrl);
            }
            catch (Exception ex)
            {
                throw new S3StorageServiceException(S3StorageServiceError.GenerateLinkError, string.Format(MessageError, nameof(GenerateFileLinkAsync)), ex);
            }
        }

        public string GenerateCachePathFromUri(Uri url)
        {
            Ensure.NotNull(nameof(url), url);

            const char SEPARATOR = '/';

            // Scheme and port are not included, so the http and https forms of one URL map to the
            // same path.
            string filePath = url.Host + url.AbsolutePath;

            if (!url.Query.IsNullOrWhitespace())
            {
                filePath = filePath.JoinWithSeparator(url.GetQuerySha1(), SEPARATOR);
            }
            else if (!url.Fragment.IsNullOrWhitespace())
            {
                filePath = filePath.JoinWithSeparator(url.Fragment, SEPARATOR);
            }
            else if (filePath.EndsWith(SEPARATOR))
            {
                filePath += filePath.CalculateSha1();
            }

            return filePath;
        }

        /// <summary>
        /// Return the metadata of the given object.
        /// </summary>
        public async Task<GetObjectMetadataResponse> GetObjectMetadataAsync(
            string relativePath,
            string bucketName,
            CancellationToken cancellationToken = default)
        {
            // Returns null when the object does not exist.
            return await GetFileMetadataAsync(relativePath, bucketName, cancellationToken);
        }

        #endregion Public

        #region private methods 

        /// <summary>
        /// If the given string is in link format, it will extract the relative path from the given link.
        /// </summary>
        /// <param name="fileUrl"></param>
        /// <returns></returns>
        private static string ExtractRelativePathFromLink(string fileUrl)
        {
            // Any string that does not start with "http" is taken to be a key already. The check
            // also covers "https" links.
            if (!fileUrl.StartsWith(Uri.UriSchemeHttp))
            {
                return fileUrl;
            }

            var url = new Uri(fileUrl);

            // If the given url is an absolute URL, excluding the domain we are going to obtain
            // the relative path: /path/fileName.extension
            // OR
            // If the given url already was converted to a UnesCaped format, then excluding
            // the domain we are going to obtain the encoded path:
            // URL = http://www.example.com/example folder/file name.txt -> /example%20folder/file%20name.txt
            return url.GetComponents(UriComponents.Path, UriFormat.UriEscaped);
        }

        /// <summary>
        /// A 404 gives null. Every other failure is logged or rewrapped as AmazonS3Error, with the
        /// message naming GetObjectMetadataAsync even when the call came from ExistAsync.
        /// </summary>
        private async Task<GetObjectMetadataResponse> GetFileMetadataAsync(
            string relativePath,
            string bucketName,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var request = new GetObjectMetadataRequest
                {
                    BucketName = bucketName,
                    Key = relativePath,
                };

                return await _amazonS3Client.GetObjectMetadataAsync(request, cancellationToken);
            }
            catch (System.Net.Http.HttpRequestException httpRequestException)
            {
                // Network failures are logged at debug level and thrown, not treated as "not found".
                _logger.Debug(string.Format(MessageError, $"[{nameof(relativePath)}={relativePath}]"), httpRequestException);

                throw new S3StorageServiceException(S3StorageServiceError.AmazonS3Error, string.Format(MessageError, nameof(GetObjectMetadataAsync)), httpRequestException);
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            catch (Exception ex)
            {
                throw new S3StorageServiceException(S3StorageServiceError.AmazonS3Error, string.Format(MessageError, nameof(GetObjectMetadataAsync)), ex);
            }
        }

        #endregion private methods 
    }
}
