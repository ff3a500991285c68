// Stand-in for DormeVia.Storage.Aws.Configuration (not served by any registry): the bucket, the key
// prefix and the listing page size an S3 storage client works with.
namespace DormeVia.Storage.Aws.Configuration
{
    public record S3StorageOptions(string BucketName, string Prefix, int PageSize);
}
