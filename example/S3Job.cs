/*
 * Runs the S3 storage and cache services end to end against an S3 endpoint. An Autofac container
 * built from S3StorageRegistrar and a logger supplies a raw IAmazonS3 client, the cache
 * configuration, IS3StorageService and IS3CacheService. The raw client creates the buckets first.
 * The storage service then uploads, lists, reads, checks, copies, links and deletes under docs/.
 * Last, the cache service stores, reads and deletes one dictionary, and the cache bucket's
 * lifecycle rules are printed in between.
 */
using Amazon.S3;
using Autofac;
using Peldera.Collectors.Storage;
using Peldera.Collectors.Storage.Abstractions;
using Peldera.Collectors.Storage.Exceptions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;

namespace Peldera.Example;

/// <summary>
/// s3 &lt;bucket&gt; &lt;file&gt; [copy-bucket] [url]: the S3 storage and cache services of Peldera.Collectors.Storage
/// against the service that S3_SERVICE_URL and the AWS_* settings name.
/// </summary>
public static class S3Job
{
    public static async Task RunAsync(string[] args)
    {
        var (bucket, file) = (args[0], args[1]);
        // With no third argument the copy goes to a sibling bucket, e.g. "reports" gives
        // "reports-copy".
        var copyBucket = args.Length > 2 ? args[2] : bucket + "-copy";
        var url = new Uri(args.Length > 3 ? args[3] : "https://example.com/search/?q=s3");

        var builder = new ContainerBuilder();
        builder.RegisterModule<S3StorageRegistrar>();
        builder.RegisterInstance(new ExtendedLoggerFactory(ConfigurationProvider.LoadFromEnvironmentVariables<ICustomLoggerConfiguration>(), []).CreateLogger()).As<IExtendedLogger>();
        using var container = builder.Build();

        var s3 = container.Resolve<IClientFactory<IAmazonS3>>().CreateClient();
        // The cache service works in its own configured bucket, so that bucket is created
        // alongside the two named on the command line.
        var cacheBucket = container.Resolve<IS3CacheConfiguration>().CollectorStorageBucket;
        foreach (var name in new[] { bucket, copyBucket, cacheBucket })
            await s3.PutBucketAsync(name);

        var storage = container.Resolve<IS3StorageService>();
        // Only the file name is kept in the key, so /tmp/a.pdf is stored as docs/a.pdf.
        var key = "docs/" + Path.GetFileName(file);
        await using (var content = File.OpenRead(file))
            await storage.UploadFileAsync(content, key, bucket, overwrite: true);
        await storage.UploadObjectAsync("Hello from the s3 job", "docs/hello.txt", bucket, overwrite: true);
        Console.WriteLine($"listed docs: {string.Join(", ", await storage.GetDirectoriesListAsync("docs", bucket, 100))}");
        using (var reader = new StreamReader(await storage.GetFileAsync("docs/hello.txt", bucket)))
            Console.WriteLine($"read back docs/hello.txt: {await reader.ReadToEndAsync()}");
        // docs/none.txt is never written, so its check shows the negative case beside the uploaded
        // key.
        Console.WriteLine($"{key} exists={await storage.ExistAsync(key, bucket)}, {(await storage.GetObjectMetadataAsync(key, bucket)).ContentLength} bytes; docs/none.txt exists={await storage.ExistAsync("docs/none.txt", bucket)}");
        Console.WriteLine($"copied to {copyBucket}/copies/{Path.GetFileName(file)}: {await storage.CopyFileAsync(key, "copies/" + Path.GetFileName(file), bucket, copyBucket, overwrite: true)}");
        Console.WriteLine($"download link: {await storage.GenerateFileLinkAsync(key, bucket, 15, LinkType.Download)}");
        Console.WriteLine($"upload link: {await storage.GenerateFileLinkAsync("docs/new.txt", bucket, 15, LinkType.Upload, Protocol.HTTP)}");
        Console.WriteLine($"cache path of {url}: {storage.GenerateCachePathFromUri(url)}");
        // Interpolation holes are evaluated left to right, so the second existence check runs
        // after the delete and reports the key's state after removal.
        Console.WriteLine($"deleted docs/hello.txt: {await storage.DeleteFileAsync("docs/hello.txt", bucket)}, exists={await storage.ExistAsync("docs/hello.txt", bucket)}");

        var cache = container.Resolve<IS3CacheService>();
        await cache.SetAsync("job", new Dictionary<string, string> { ["file"] = key, ["url"] = url.ToString() }, CancellationToken.None);
        var item = await cache.GetAsync<Dictionary<string, string>>("job", CancellationToken.None);
        // item! assumes the entry that was just stored is found.
        Console.WriteLine($"cached item in {cacheBucket}: {string.Join(", ", item!.Select(p => $"{p.Key}={p.Value}"))}");
        // Prints the lifecycle rules found on the cache bucket after the first SetAsync.
        foreach (var rule in (await s3.GetLifecycleConfigurationAsync(cacheBucket)).Configuration.Rules)
            Console.WriteLine($"lifecycle rule {rule.Id}: expires after {rule.Expiration.Days} day(s)");
        await cache.DeleteAsync("job", CancellationToken.None);
        try
        {
            // After DeleteAsync a read is expected to fail with S3CacheServiceException, and its
            // ErrorCode is printed.
            await cache.GetAsync<Dictionary<string, string>>("job", CancellationToken.None);
        }
        catch (S3CacheServiceException e)
        {
            Console.WriteLine($"after delete: {e.ErrorCode}");
        }
    }
}
