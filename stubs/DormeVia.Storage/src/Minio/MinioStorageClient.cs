// Stand-in for DormeVia.Storage.Minio (not served by any registry): a storage client over a Minio
// client and its options; it tells which bucket it serves.
using DormeVia.Storage.Abstractions;
using DormeVia.Storage.Minio.Configuration;
using Microsoft.Extensions.Logging;

namespace DormeVia.Storage.Minio
{
    public class MinioStorageClient : IStorageClient
    {
        private readonly ILogger<MinioStorageClient> _logger;
        private readonly global::Minio.IMinioClient _client;
        private readonly MinioStorageOptions _options;

        public MinioStorageClient(ILogger<MinioStorageClient> logger, global::Minio.IMinioClient client, MinioStorageOptions options)
        {
            _logger = logger;
            _client = client;
            _options = options;
        }

        public override string ToString() => $"{nameof(MinioStorageClient)} over {_options}";
    }
}
