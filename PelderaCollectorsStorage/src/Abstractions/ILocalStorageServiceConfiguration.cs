using Peldera.Infra;

namespace Peldera.Collectors.Storage.Abstractions
{
    /// <summary>
    /// A local S3-compatible service; used only when all four settings are set. The keys and region
    /// share the variables of the SDK's default chain.
    /// </summary>
    public interface ILocalStorageServiceConfiguration
    {
        [ConfigurationOptions(Alias = "AWS_ACCESS_KEY_ID", AllowDefault = true)]
        string AccessKey { get; set; }

        [ConfigurationOptions(Alias = "AWS_SECRET_ACCESS_KEY", AllowDefault = true)]
        string SecretKey { get; set; }

        [ConfigurationOptions(Alias = "AWS_REGION", AllowDefault = true)]
        string Region { get; set; }

        [ConfigurationOptions(Alias = "S3_SERVICE_URL", AllowDefault = true)]
        string ServiceUrl { get; set; }
    }
}
