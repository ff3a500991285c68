/*
 * Contract of the S3 file store that S3StorageRegistrar binds to S3StorageService; every object is
 * addressed by a relative path within a named bucket, and every async member takes an optional
 * cancellation token. Reads, uploads, copies and deletes all act on single objects, while listing
 * works on a path prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3.Model;

namespace Peldera.Collectors.Storage.Abstractions
{
    public interface IS3StorageService
    {
        Task<IReadOnlyCollection<string>> GetDirectoriesListAsync(string relativePath, string bucketName, int listObjectsMaxKeys, CancellationToken cancellationToken = default);

        /// <summary>
        /// Null when the object does not exist.
        /// </summary>
        Task<Stream> GetFileAsync(string relativePath, string bucketName, CancellationToken cancellationToken = default);

        Task<bool> ExistAsync(string relativePath, string bucketName, CancellationToken cancellationToken = default);

        Task UploadFileAsync(Stream content, string relativePath, string bucketName, bool overwrite = false, bool isPublic = false, List<Tag> customTags = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// This overload and the next take the content as text or as raw bytes instead of a stream,
        /// and have no isPublic or tag parameters.
        /// </summary>
        Task UploadObjectAsync(string data, string relativePath, string bucketName, bool overwrite = false, CancellationToken cancellationToken = default);

        Task UploadObjectAsync(byte[] data, string relativePath, string bucketName, bool overwrite = false, CancellationToken cancellationToken = default);

        Task<bool> CopyFileAsync(string relativePath, string destRelativePath, string sourceBucketName, string destinationBucketName, bool overwrite = false, CancellationToken cancellationToken = default);

        Task<bool> DeleteFileAsync(string relativePath, string bucketName, CancellationToken cancellationToken = default);

        Task<string> GenerateFileLinkAsync(string fileUrl, string bucketName, int validityPeriod, LinkType linkType, CancellationToken cancellationToken = default);

        /// <summary>
        /// Same as the overload above but also names the Amazon.S3.Protocol of the link; LinkType
        /// chooses between a download and an upload link.
        /// </summary>
        Task<string> GenerateFileLinkAsync(string fileUrl, string bucketName, int validityPeriod, LinkType linkType, Amazon.S3.Protocol protocol, CancellationToken cancellationToken = default);

        /// <summary>
        /// The only synchronous member; it maps a URL to an object path string.
        /// </summary>
        string GenerateCachePathFromUri(Uri url);

        Task<GetObjectMetadataResponse> GetObjectMetadataAsync(string relativePath, string bucketName, CancellationToken cancellationToken = default);
    }
}
