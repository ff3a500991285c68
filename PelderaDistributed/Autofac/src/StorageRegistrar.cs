/*
 * Registers, under the key Distributed, a singleton IStorageClient built on whichever
 * object-storage client is registered, with its bucket taken from the Redis storage configuration.
 * The registration is skipped when a keyed IStorageClient with that key already exists.
 */
using Autofac;
using Autofac.Core;
using DormeVia.Storage.Abstractions;
using DormeVia.Storage.Aws;
using DormeVia.Storage.Aws.Configuration;
using DormeVia.Storage.Minio;
using DormeVia.Storage.Minio.Configuration;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Infra;
using Microsoft.Extensions.Logging;

namespace Peldera.Distributed.Autofac
{
    public class StorageRegistrar : Module
    {
        private const string ServiceKey = "Distributed";

        protected override void Load(ContainerBuilder builder)
        {
            // The configuration is read once at load time and captured by the factory below, which
            // uses its BucketName.
            var storageConfiguration = builder.RegisterConfiguration<IRedisStorageConfiguration>();

            // The factory runs only on first resolve, because the registration is a singleton, so
            // a missing client throws then and not when the container is built.
            builder.Register<IStorageClient>((context, _) =>
            {
                var loggerFactory = context.Resolve<ILoggerFactory>();

                // Prefer Minio if registered — otherwise fall back to AWS S3
                var minioClient = context.ResolveOptional<Minio.IMinioClient>();
                if (minioClient != null)
                {
                    var minioOptions = new MinioStorageOptions(storageConfiguration.BucketName, "");
                    return new MinioStorageClient(loggerFactory.CreateLogger<MinioStorageClient>(), minioClient, minioOptions);
                }

                var s3Client = context.ResolveOptional<Amazon.S3.IAmazonS3>();
                if (s3Client != null)
                {
                    var s3Options = new S3StorageOptions(storageConfiguration.BucketName, "", 100);
                    return new S3StorageClient(loggerFactory.CreateLogger<S3StorageClient>(), s3Client, s3Options);
                }

                // This is thrown from inside the factory, so callers see it wrapped in Autofac's
                // resolution exception when the client is first resolved.
                throw new System.Configuration.ConfigurationErrorsException("Neither IMinioClient nor IAmazonS3 is registered for distributed storage.");
            }).Keyed<IStorageClient>(ServiceKey)
            .OnlyIf(registry => !registry.IsRegistered(new KeyedService(ServiceKey, typeof(IStorageClient))))
            .SingleInstance();
        }
    }
}
