// Stand-in for DormeVia.Storage.Aws (not served by any registry): a storage client over an S3
// client and its options; it tells which bucket it serves.
using Amazon.S3;
using DormeVia.Storage.Abstractions;
using DormeVia.Storage.Aws.Configuration;
using Microsoft.Extensions.Logging;

namespace DormeVia.Storage.Aws
{
    public class S3StorageClient : IStorageClient
    {
        private readonly ILogger<S3StorageClient> _logger;
        private readonly IAmazonS3 _client;
        private readonly S3StorageOptions _options;

        public S3StorageClient(ILogger<S3StorageClient> logger, IAmazonS3 client, S3StorageOptions options)
        {
            _logger = logger;
            _client = client;
            _options = options;
        }

        public override string ToString() => $"{nameof(S3StorageClient)} over {_options}";
    }
}
