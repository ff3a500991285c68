using Peldera.Infra;

namespace Peldera.Collectors.Storage.Abstractions
{
    /// <summary>
    /// A local S3-compatible service; used only when all four settings are set.
    /// </summary>
    public interface ILocalStorageServiceConfiguration
    {
        [ConfigurationOptions(Alias = "S3_ACCESS_KEY", AllowDefault = true)]
        string AccessKey { get; set; }

        [ConfigurationOptions(Alias = "S3_SECRET_KEY", AllowDefault = true)]
        string SecretKey { get; set; }

        [ConfigurationOptions(Alias = "S3_REGION", AllowDefault = true)]
        string Region { get; set; }

        [ConfigurationOptions(Alias = "S3_SERVICE_URL", AllowDefault = true)]
        string ServiceUrl { get; set; }
    }
}
