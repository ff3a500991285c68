/*
 * Turns a flat list of connection settings into StackExchange.Redis ConfigurationOptions and opens
 * a connection synchronously. Both providers call it from their lazy initializers, so the
 * connection is opened on the first read of their ConnectionMultiplexer.
 */
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Peldera.Distributed.Redis.Configuration;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Db
{
    /// <summary>
    /// Connects to Redis from one set of settings; the streams and the cache providers each pass theirs.
    /// </summary>
    public static class RedisConnectionFactory
    {
        public static IConnectionMultiplexer Connect(string addresses, string user, string password, bool abortOnConnectFail,
            int connectTimeout, int commandsTimeout, bool sslEnabled, bool debugSslIssues, bool sslSkipValidation, string sslHost,
            string sslCertificate, string sslLocalCertificate, SslProtocols? enabledSslProtocols,
            X509RevocationMode certificateRevocationCheckMode, int connectionRetryTimeInMs, RedisRetryPolicyType connectionRetryPolicyType)
        {
            // The revocation mode collapses to a bool, and the retry policy is ExponentialRetry
            // only for Exponential, LinearRetry otherwise; both take connectionRetryTimeInMs as
            // their base.
            var options = new ConfigurationOptions
            {
                User = user,
                Password = password,
                AbortOnConnectFail = abortOnConnectFail,
                ConnectTimeout = connectTimeout,
                SyncTimeout = commandsTimeout,
                AsyncTimeout = commandsTimeout,
                Ssl = sslEnabled,
                SslHost = sslHost,
                CheckCertificateRevocation = certificateRevocationCheckMode != X509RevocationMode.NoCheck,
                ReconnectRetryPolicy = connectionRetryPolicyType == RedisRetryPolicyType.Exponential
                    ? new ExponentialRetry(connectionRetryTimeInMs)
                    : new LinearRetry(connectionRetryTimeInMs)
            };
            // Blank pieces are dropped and the rest trimmed, e.g. " a:6379, ,b:6380" gives the two
            // endpoints a:6379 and b:6380; a null addresses string throws here.
            foreach (var address in addresses.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                options.EndPoints.Add(address);
            }
            // Without a value the library's default protocols stay.
            if (enabledSslProtocols.HasValue)
            {
                options.SslProtocols = enabledSslProtocols;
            }
            if (!string.IsNullOrEmpty(sslCertificate))
            {
                // The server's certificate chain must end at this CA certificate.
                options.TrustIssuer(sslCertificate);
            }
            if (!string.IsNullOrEmpty(sslLocalCertificate))
            {
                options.SetUserPfxCertificate(sslLocalCertificate);
            }
            // The added handler accepts every server certificate.
            if (sslSkipValidation)
            {
                options.CertificateValidation += (_, _, _, _) => true;
            }

            // The connection log tells each step of the TLS handshake.
            return ConnectionMultiplexer.Connect(options, debugSslIssues ? Console.Out : null);
        }
    }
}
