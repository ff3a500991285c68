using Peldera.Infra;

namespace Peldera.Collectors.Configurations;

public interface IRdsAccessConfiguration
{
    public IUserCredentials Credentials { get; } 
    public string Host { get; }
    public string DefaultSchema { get; }

    /// <summary>
    /// AllowDefault lets this option be left unset, in which case it stays null.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true)]
    public string? ConnectionStringOptions { get; }

    /// <summary>
    /// Falls back to 10 when not configured.
    /// </summary>
    [ConfigurationOptions(DefaultValue = 10)]
    public int DefaultBatchSize { get; }

    public bool LogSqlQueries { get; }

    /// <summary>
    /// Under normal runtime, this is false and it's only used for testing purposes.
    /// </summary>
    [ConfigurationOptions(DefaultValue = false, AllowDefault = true)]
    public bool UseInMemoryDatabase { get; set; }
}

public interface IUserCredentials
{
    public string Username { get; }
    public string Password { get; }
}
