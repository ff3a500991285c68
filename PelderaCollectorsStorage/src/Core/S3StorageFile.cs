/*
 * Exposes a downloaded S3 object as a remote file: the stream and relative path are read straight
 * from the response, and disposing the file disposes the response and its stream.
 */
using System;
using System.IO;
using Amazon.S3.Model;
using Peldera.Infra;

namespace Peldera.Collectors.Storage.Core
{
    public sealed class S3StorageFile : IRemoteFile, IDisposable
    {
        private readonly GetObjectResponse _s3Response;

        public S3StorageFile(GetObjectResponse s3Response)
        {
            _s3Response = s3Response;
        }

        public Stream Stream => _s3Response.ResponseStream;

        public string RelativeFilePath => _s3Response.Key;

        public void Dispose()
        {
            _s3Response?.Dispose();
        }
    }
}
