// Stand-in for DormeVia.Storage.Minio.Configuration (not served by any registry): the bucket and
// the key prefix a Minio storage client works in.
namespace DormeVia.Storage.Minio.Configuration
{
    public record MinioStorageOptions(string BucketName, string Prefix);
}
