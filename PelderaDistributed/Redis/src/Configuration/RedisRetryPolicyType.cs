namespace Peldera.Distributed.Redis.Configuration
{
    /// <summary>
    /// How reconnect attempts are spaced: evenly, or growing from the retry time.
    /// </summary>
    public enum RedisRetryPolicyType
    {
        Linear,
        Exponential
    }
}
