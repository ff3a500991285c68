/*
 * Registers process-wide filters on the Elastic APM agent; each filter receives a transaction and
 * returns it to keep it, or null to drop it. Every entry point returns quietly when APM is
 * disabled and throws when APM is enabled but not yet set up. These methods must therefore be
 * called after AddApm or UseApm. The service-collection and application-builder versions differ
 * only in how the URL filter matches.
 */
using Elastic.Apm;
using Elastic.Apm.Api;
using Peldera.Logging.Apm.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Peldera.Logging.Apm.Filters;

public static class ApmFilteringExtensions
{
    public static IServiceCollection AddApmFilter(this IServiceCollection services, Func<ITransaction, ITransaction> filter)
    {
        if (!ApmExtensions.IsApmEnabled())
        {
            return services;
        }

        if (!ApmExtensions.IsApmInitialized())
        {
            throw new Exception("Apm agent is not initialize, call builder.UseApm before this method");
        }
        
        Agent.AddFilter(filter);
        return services;
    }
    
    public static IServiceCollection AddApmUrlFilter(this IServiceCollection services, string path)
    {
        // The == true test treats a missing request, URL or path as no match, so such transactions
        // are kept.
        services.AddApmFilter(transaction => transaction.Context.Request?.Url?.PathName?.Contains(path, StringComparison.CurrentCultureIgnoreCase) == true ? null : transaction);
        return services;
    }
        
    public static IServiceCollection AddApmSampleRateUrlFilter(this IServiceCollection services, string path, int sampleRate)
    {
        // Next(100) gives 0 to 99, so a rate of 10 keeps 10 in 100 matching transactions, and 0
        // keeps none.
        services.AddApmFilter(transaction => transaction.Name.Contains(path, StringComparison.CurrentCultureIgnoreCase)
            ? Random.Shared.Next(100) < sampleRate ? transaction : null
            : transaction);
        return services;
    }
    
    #region BACKWARDS COMPATIBILITY 
    public static IApplicationBuilder AddApmFilter(this IApplicationBuilder builder, Func<ITransaction, ITransaction> filter)
    {
        if (!ApmExtensions.IsApmEnabled())
        {
            return builder;
        }

        if (!ApmExtensions.IsApmInitialized())
        {
            throw new Exception("Apm agent is not initialize, call builder.UseApm before this method");
        }
        
        Agent.AddFilter(filter);
        return builder;
    }
    
    public static IApplicationBuilder AddApmUrlFilter(this IApplicationBuilder builder, string path)
    {
        // Matches the transaction name, not the URL path, and lowercasing both sides makes it
        // case-insensitive. For example, name "GET /Health" with path "health" is dropped.
        builder.AddApmFilter(transaction => transaction.Name.ToLower().Contains(path.ToLower()) ? null : transaction);
        return builder;
    }
        
    public static IApplicationBuilder AddApmSampleRateUrlFilter(this IApplicationBuilder builder, string path, int sampleRate)
    {
        // Uses the same sampling rule as the service-collection version above.
        builder.AddApmFilter(transaction => transaction.Name.Contains(path, StringComparison.CurrentCultureIgnoreCase)
            ? Random.Shared.Next(100) < sampleRate ? transaction : null
            : transaction);
        return builder;
    }
    #endregion
}
