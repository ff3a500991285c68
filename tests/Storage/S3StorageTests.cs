/*
 * Integration tests for the S3 storage service, the cache service and the S3 client factory,
 * resolved through Autofac. Each test calls NewBucketAsync, which builds a throwaway container
 * only to create a uniquely named bucket. The test then resolves its services from a second
 * container, built with Build or BuildCache. Registrations passed to Build replace the module's
 * defaults, which lets tests point the cache at their own bucket or blank one local setting.
 */
using System.Text;
using Amazon.S3;
using Autofac;
using Peldera.Collectors.Storage;
using Peldera.Collectors.Storage.Abstractions;
using Peldera.Collectors.Storage.Exceptions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;

namespace Peldera.Tests.Storage;

/// <summary>
/// Against the S3-compatible service that AWS_ACCESS_KEY_ID, AWS_SECRET_ACCESS_KEY, AWS_REGION and
/// S3_SERVICE_URL name (S3_CACHE_BUCKET, S3_CACHE_SERVICE_NAME and AWS_EC2_METADATA_DISABLED=true set
/// too); each test works in buckets of its own.
/// </summary>
public class S3StorageTests
{
    /// <summary>
    /// The optional callback runs after the module is registered. In Autofac the last registration
    /// wins by default, so instances added here override the module's.
    /// </summary>
    private static IContainer Build(Action<ContainerBuilder>? more = null)
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule<S3StorageRegistrar>();
        builder.RegisterInstance(new ExtendedLoggerFactory(ConfigurationProvider.LoadFromEnvironmentVariables<ICustomLoggerConfiguration>(), []).CreateLogger()).As<IExtendedLogger>();
        more?.Invoke(builder);
        return builder.Build();
    }

    private static async Task<string> NewBucketAsync()
    {
        using var container = Build();
        // The "N" format gives 32 lowercase hex digits with no dashes. With the prefix the name is
        // 34 characters, which fits S3 bucket naming rules.
        var name = "t-" + Guid.NewGuid().ToString("N");
        await container.Resolve<IClientFactory<IAmazonS3>>().CreateClient().PutBucketAsync(name);
        return name;
    }

    private static async Task<string> ReadAsync(Stream stream) => await new StreamReader(stream).ReadToEndAsync();

    [Fact]
    public async Task StorageServiceUploadsListsReadsCopiesLinksAndDeletes()
    {
        var (bucket, other) = (await NewBucketAsync(), await NewBucketAsync());
        using var container = Build();
        var storage = container.Resolve<IS3StorageService>();

        await storage.UploadFileAsync(new MemoryStream(Encoding.UTF8.GetBytes("stream")), "dir/a.txt", bucket);
        await storage.UploadObjectAsync("text", "dir/b.txt", bucket);
        await storage.UploadObjectAsync(Encoding.UTF8.GetBytes("bytes"), "dir/sub/c.txt", bucket);
        // With depth 2, the listing includes the key under dir/sub as well as the keys directly
        // under dir.
        Assert.Equal(["dir/a.txt", "dir/b.txt", "dir/sub/c.txt"], (await storage.GetDirectoriesListAsync("dir", bucket, 2)).Order());
        Assert.Equal("stream", await ReadAsync(await storage.GetFileAsync("dir/a.txt", bucket)));
        Assert.True(await storage.ExistAsync("dir/b.txt", bucket));
        // ContentLength 5 is the byte count of "bytes" in UTF-8.
        Assert.Equal(5, (await storage.GetObjectMetadataAsync("dir/sub/c.txt", bucket)).ContentLength);

        // A copy into a bucket where the target key is absent is expected to return true.
        Assert.True(await storage.CopyFileAsync("dir/b.txt", "copy/b.txt", bucket, other));
        Assert.Equal("text", await ReadAsync(await storage.GetFileAsync("copy/b.txt", other)));

        using var http = new HttpClient();
        // The presigned links are fetched with a plain HttpClient that carries no S3 credentials.
        var download = await storage.GenerateFileLinkAsync("dir/a.txt", bucket, 5, LinkType.Download, Protocol.HTTP);
        Assert.Equal("stream", await http.GetStringAsync(download));
        var upload = await storage.GenerateFileLinkAsync("dir/up.txt", bucket, 5, LinkType.Upload, Protocol.HTTP);
        (await http.PutAsync(upload, new StringContent("put"))).EnsureSuccessStatusCode();
        Assert.Equal("put", await ReadAsync(await storage.GetFileAsync("dir/up.txt", bucket)));

        Assert.Equal("example.com/a/b/#part", storage.GenerateCachePathFromUri(new Uri("https://example.com/a/b#part")));

        Assert.True(await storage.DeleteFileAsync("dir/a.txt", bucket));
        Assert.False(await storage.ExistAsync("dir/a.txt", bucket));
    }

    [Fact]
    public async Task MissingObjectReadsAsNull()
    {
        var bucket = await NewBucketAsync();
        using var container = Build();
        var storage = container.Resolve<IS3StorageService>();

        Assert.Null(await storage.GetFileAsync("none.txt", bucket));
        Assert.Null(await storage.GetObjectMetadataAsync("none.txt", bucket));
        Assert.False(await storage.ExistAsync("none.txt", bucket));
    }

    [Fact]
    public async Task CopyIsRefusedWithoutOverwrite()
    {
        var bucket = await NewBucketAsync();
        using var container = Build();
        var storage = container.Resolve<IS3StorageService>();
        await storage.UploadObjectAsync("new", "source.txt", bucket);
        await storage.UploadObjectAsync("old", "target.txt", bucket);

        // When the target already exists and overwrite is not set, the copy returns false and
        // leaves the old content in place.
        Assert.False(await storage.CopyFileAsync("source.txt", "target.txt", bucket, bucket));
        Assert.Equal("old", await ReadAsync(await storage.GetFileAsync("target.txt", bucket)));
        Assert.True(await storage.CopyFileAsync("source.txt", "target.txt", bucket, bucket, overwrite: true));
        Assert.Equal("new", await ReadAsync(await storage.GetFileAsync("target.txt", bucket)));
    }

    private static IContainer BuildCache(string bucket)
    {
        // The cache settings are loaded from the environment, but the bucket is switched to the
        // test's bucket before the settings are registered over the module's.
        var configuration = ConfigurationProvider.LoadFromEnvironmentVariables<IS3CacheConfiguration>();
        configuration.CollectorStorageBucket = bucket;
        return Build(b => b.RegisterInstance(configuration).As<IS3CacheConfiguration>());
    }

    [Fact]
    public async Task CacheServiceSetsGetsAndDeletesItemsWithItsLifecycleRule()
    {
        var bucket = await NewBucketAsync();
        using var container = BuildCache(bucket);
        var cache = container.Resolve<IS3CacheService>();
        var settings = container.Resolve<IS3CacheConfiguration>();

        await cache.SetAsync("k", new[] { 1, 2 }, CancellationToken.None);
        // A second set on the same key replaces the first value.
        await cache.SetAsync("k", new[] { 3 }, CancellationToken.None);
        Assert.Equal(new[] { 3 }, await cache.GetAsync<int[]>("k", CancellationToken.None));

        var s3 = container.Resolve<IClientFactory<IAmazonS3>>().CreateClient();
        // After two sets there is exactly one lifecycle rule. Its id joins the cache folder and
        // the service name, and it expires objects after the configured TTL in days.
        var rule = Assert.Single((await s3.GetLifecycleConfigurationAsync(bucket)).Configuration.Rules);
        Assert.Equal($"{settings.S3CacheFolder}/{settings.ServiceName}", rule.Id);
        Assert.Equal(settings.S3CacheTtl, rule.Expiration.Days);

        await cache.DeleteAsync("k", CancellationToken.None);
        // The deleted item is checked at {folder}/{service}/{key}/value.json, which is the key
        // layout the cache is expected to use.
        Assert.False(await container.Resolve<IS3StorageService>().ExistAsync($"{rule.Id}/k/value.json", bucket));
    }

    [Fact]
    public async Task AbsentCacheItemGivesGetError()
    {
        using var container = BuildCache(await NewBucketAsync());

        // Reading a missing item throws GetError instead of returning a default value.
        var error = await Assert.ThrowsAsync<S3CacheServiceException>(
            () => container.Resolve<IS3CacheService>().GetAsync<int[]>("absent", CancellationToken.None));
        Assert.Equal(S3CacheServiceError.GetError, error.ErrorCode);
    }

    [Fact]
    public async Task ClientFactoryUsesTheLocalServiceWhenAllItsSettingsAreSet()
    {
        using var container = Build();

        var client = container.Resolve<IClientFactory<IAmazonS3>>().CreateClient();

        // The client's ServiceURL is the configured URL with exactly one trailing slash.
        Assert.Equal(Environment.GetEnvironmentVariable("S3_SERVICE_URL")!.TrimEnd('/') + "/", client.Config.ServiceURL);
        await client.ListBucketsAsync();
    }

    [Theory]
    [InlineData(nameof(ILocalStorageServiceConfiguration.AccessKey))]
    [InlineData(nameof(ILocalStorageServiceConfiguration.SecretKey))]
    [InlineData(nameof(ILocalStorageServiceConfiguration.Region))]
    [InlineData(nameof(ILocalStorageServiceConfiguration.ServiceUrl))]
    public void ClientFactoryFallsBackWhenOneLocalSettingIsMissing(string setting)
    {
        // This guards that AWS_EC2_METADATA_DISABLED is set, so the AWS SDK will not try EC2
        // instance metadata when the factory falls back to its default client.
        Assert.Equal("true", Environment.GetEnvironmentVariable("AWS_EC2_METADATA_DISABLED"));
        var configuration = ConfigurationProvider.LoadFromEnvironmentVariables<ILocalStorageServiceConfiguration>();
        // One of the four local settings is blanked by reflection. An empty value should count as
        // missing.
        typeof(ILocalStorageServiceConfiguration).GetProperty(setting)!.SetValue(configuration, "");
        using var container = Build(b => b.RegisterInstance(configuration).As<ILocalStorageServiceConfiguration>());

        var client = container.Resolve<IClientFactory<IAmazonS3>>().CreateClient();

        // A null ServiceURL shows the client was built without the local service endpoint.
        Assert.Null(client.Config.ServiceURL);
    }
}
