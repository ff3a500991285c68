/*
 * Wires the Elastic APM agent into an application and gives loggers helpers for transactions,
 * spans, labels and user context. AddApm and UseApm load settings from environment variables when
 * none are given and record whether APM is enabled. They register the agent once per process, then
 * either add the trace and exception enrichers to an existing logger or build a new logger factory
 * that carries them. The two static flags they set are read by every helper below. When APM is off
 * or not set up, or a name is empty, the helpers run the given work directly or do nothing.
 */
using System.Collections.Generic;
using Elastic.Apm;
using Elastic.Apm.Api;
using Elastic.Apm.NetCoreAll;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Enrichers;
using Peldera.Logging.Apm.Filters;
using Peldera.Logging.Logger;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog.Core;

namespace Peldera.Logging.Apm.Extensions;

public static class ApmExtensions
{
    /// <summary>
    /// Set once and never cleared, so a later AddApm or UseApm call skips registering the agent
    /// again.
    /// </summary>
    private static bool _isApmInitialized;
    /// <summary>
    /// Overwritten by every AddApm or UseApm call, so the last configuration read decides.
    /// </summary>
    private static bool _isApmEnabled;

    public static bool IsApmEnabled()
    {
        return _isApmEnabled;
    }
    
    public static bool IsApmInitialized()
    {
        return _isApmInitialized;
    }

    #region ASPNET 6 and up
    public static IHostApplicationBuilder AddApm(this IHostApplicationBuilder builder, ICustomLoggerConfiguration? configuration = null, bool filterHealthChecks = true)
    {
        // Delegates to the service-collection overload, so both share the same flags and steps.
        builder.Services.AddApm(configuration, filterHealthChecks);
        return builder;
    }
    #endregion

    #region ASPNET 3
    public static IServiceCollection AddApm(this IServiceCollection services, ICustomLoggerConfiguration? configuration = null, bool filterHealthChecks = true)
    {
        configuration ??= Infra.ConfigurationProvider.LoadFromEnvironmentVariables<ICustomLoggerConfiguration>();
        _isApmEnabled = configuration.EnableApm;

        if (!_isApmEnabled)
        {
            return services;
        }

        if (!_isApmInitialized)
        {
            services.AddAllElasticApm();
            _isApmInitialized = true;
        }

        // When a logger already exists, the enrichers are attached to it and the method returns
        // here. The filterHealthChecks step below therefore runs only when this call builds the
        // logger factory.
        if (LogManager.IsInitialized())
        {
            LogManager.AddEnricher(new ApmTraceEnricher());
            LogManager.AddEnricher(new ApmExceptionEnricher());
            return services; 
        }

        var extLoggerFactory = new ExtendedLoggerFactory(configuration, new List<ILogEventEnricher>
        {
            new ApmTraceEnricher(),
            new ApmExceptionEnricher()
        });
        
        if (filterHealthChecks)
        {
            // Runs after _isApmInitialized is set above, since AddApmFilter throws when that flag
            // is false. It drops transactions whose request URL path contains "health".
            services.AddApmUrlFilter("health");
        }
        
        LogManager.Initialize(extLoggerFactory);
        
        return services;
    }
    #endregion

    #region ASPNET 2
    [Obsolete("Use IHostApplicationBuilder or IServiceCollection AddApm extension methods instead.")]
    public static IApplicationBuilder UseApm(this IApplicationBuilder builder, ICustomLoggerConfiguration? configuration = null, bool filterHealthChecks = true)
    {
        configuration ??= Infra.ConfigurationProvider.LoadFromEnvironmentVariables<ICustomLoggerConfiguration>();
        _isApmEnabled = configuration.EnableApm;

        if (!_isApmEnabled)
        {
            return builder;
        }

        if (!_isApmInitialized)
        {
            // Unlike AddApm, this passes the agent an AgentConfiguration built from the same
            // settings.
            builder.UseAllElasticApm(new AgentConfiguration(configuration));
            _isApmInitialized = true;
        }

        if (LogManager.IsInitialized())
        {
            LogManager.AddEnricher(new ApmTraceEnricher());
            LogManager.AddEnricher(new ApmExceptionEnricher());
            return builder; 
        }

        var extLoggerFactory = new ExtendedLoggerFactory(configuration, new List<ILogEventEnricher>
        {
            new ApmTraceEnricher(),
            new ApmExceptionEnricher()
        });
        
        if (filterHealthChecks)
        {
            // The application-builder filter matches "health" against the transaction name, not
            // the URL path.
            builder.AddApmUrlFilter("health");
        }
        
        LogManager.Initialize(extLoggerFactory);
        
        return builder;
    }
    #endregion

    public static IExtendedLogger AddTransactionLabel(this IExtendedLogger logger, string key, string value)
    {
        // Does nothing when there is no current transaction, the key or value is empty, or APM is
        // off or not set up.
        if (Agent.Tracer.CurrentTransaction == null ||
            key.IsNullOrEmpty() ||
            value.IsNullOrEmpty() ||
            !_isApmInitialized || !_isApmEnabled)
        {
            return logger;
        }
        
        Agent.Tracer.CurrentTransaction.SetLabel(key, value);
        return logger;
    }

    /// <summary>
    /// Wraps action in a span on the current transaction, named and typed by the arguments; subType
    /// may be null.
    /// </summary>
    public static IExtendedLogger CaptureSpan(this IExtendedLogger logger, string name, Action action,
        string type = "CustomSpan", string? subType = null)
    {
        if (Agent.Tracer.CurrentTransaction == null ||
            name.IsNullOrEmpty() ||
            type.IsNullOrEmpty() ||
            !_isApmInitialized || !_isApmEnabled)
        {
            // The action runs here unwrapped, so the caller's work is not skipped when no span can
            // be recorded.
            action();
            return logger;
        }
            
        Agent.Tracer.CurrentTransaction.CaptureSpan(name, type, action, subType, null);
        return logger;
    }

    public static T CaptureSpan<T>(this IExtendedLogger logger, string name, Func<T> func,
        string type = "CustomSpan", string? subType = null)
    {
        if (Agent.Tracer.CurrentTransaction == null ||
            name.IsNullOrEmpty() ||
            type.IsNullOrEmpty() ||
            !_isApmInitialized || !_isApmEnabled)
        {
            // Returns the function's result directly when no span can be recorded.
            return func();
        }
        
        return Agent.Tracer.CurrentTransaction.CaptureSpan(name, type, func, subType);
    }
    
    /// <summary>
    /// Async form, where the span covers the task returned by func.
    /// </summary>
    public static Task CaptureSpanAsync(this IExtendedLogger logger, string name, Func<Task> func,
        string type = "CustomSpan", string? subType = null)
    {
        if (Agent.Tracer.CurrentTransaction == null ||
            name.IsNullOrEmpty() ||
            type.IsNullOrEmpty() ||
            !_isApmInitialized || !_isApmEnabled)
        {
            return func();
        }
        
        return Agent.Tracer.CurrentTransaction.CaptureSpan(name, type, func, subType);
    }
    
    [Obsolete("Use CaptureSpanAsync<T> instead")]
    public static Task<T?> CaptureSpan<T>(this IExtendedLogger logger, string name, Func<Task<T>> func,
        string type = "CustomSpan", string? subType = null)
    {
        return logger.CaptureSpanAsync<T>(name, func, type, subType);
    }
    
    public static Task<T?> CaptureSpanAsync<T>(this IExtendedLogger logger, string name, Func<Task<T>> func,
        string type = "CustomSpan", string? subType = null)
    {
        if (Agent.Tracer.CurrentTransaction == null ||
            name.IsNullOrEmpty() ||
            type.IsNullOrEmpty() ||
            !_isApmInitialized || !_isApmEnabled)
        {
            return func();
        }
        
        return Agent.Tracer.CurrentTransaction.CaptureSpan(name, type, func, subType);
    }
    
    public static IExtendedLogger SetUserContext(this IExtendedLogger logger, string userId, string userName)
    {
        if (Agent.Tracer.CurrentTransaction == null ||
            userId.IsNullOrEmpty() ||
            userName.IsNullOrEmpty() ||
            !_isApmInitialized || !_isApmEnabled)
        {
            return logger;
        }

        // Replaces any user already set on the transaction with a new one holding only these two
        // values.
        Agent.Tracer.CurrentTransaction.Context.User = new User
        {
            Id = userId,
            UserName = userName
        };

        return logger;
    }

    public static IExtendedLogger CaptureTransaction(this IExtendedLogger logger, string name, Action action,
        string type = "CustomTransaction", TraceContext? tracingContext = null)
    {
        // Unlike the span helpers, no current transaction is needed, since this starts a new one.
        if (name.IsNullOrEmpty() ||
            type.IsNullOrEmpty() ||
            !_isApmInitialized || !_isApmEnabled)
        {
            action();
            return logger;
        }
        
        // A null tracingContext passes null here. The caller's trace is continued only when the
        // data parses; otherwise the result is null and no parent trace is given.
        var distributedTracing = DistributedTracingData.TryDeserializeFromString(tracingContext?.TraceData);
        Agent.Tracer.CaptureTransaction(name, type, action, distributedTracing);
        return logger;
    }
    
    [Obsolete("Use CaptureTransaction<T> method")]
    public static Task<T?> CaptureTransaction<T>(this IExtendedLogger logger, string name, Func<Task<T>> func,
        string type = "CustomTransaction", TraceContext? tracingContext = null)
    {
        return logger.CaptureTransactionAsync<T>(name, func, type, tracingContext);
    }
    
    public static Task<T?> CaptureTransactionAsync<T>(this IExtendedLogger logger, string name, Func<Task<T>> func,
        string type = "CustomTransaction", TraceContext? tracingContext = null)
    {
        if (name.IsNullOrEmpty() ||
            type.IsNullOrEmpty() ||
            !_isApmInitialized || !_isApmEnabled)
        {
            return func();
        }
        
        var distributedTracing = DistributedTracingData.TryDeserializeFromString(tracingContext?.TraceData);
        return Agent.Tracer.CaptureTransaction(name, type, func, distributedTracing);
    }
    
    public static Task CaptureTransactionAsync(this IExtendedLogger logger, string name, Func<Task> func,
        string type = "CustomTransaction", TraceContext? tracingContext = null)
    {
        if (name.IsNullOrEmpty() ||
            type.IsNullOrEmpty() ||
            !_isApmInitialized || !_isApmEnabled)
        {
            return func();
        }
        
        var distributedTracing = DistributedTracingData.TryDeserializeFromString(tracingContext?.TraceData);
        return Agent.Tracer.CaptureTransaction(name, type, func, distributedTracing);
    }
    
    /// <summary>
    /// Returns null when APM is off, not set up, or a name is empty. A returned transaction stays
    /// open until it is passed to StopTransaction.
    /// </summary>
    public static ITransaction? StartTransaction(this IExtendedLogger logger, string name,
        string type = "CustomTransaction", TraceContext? tracingContext = null)
    {
        if (name.IsNullOrEmpty() ||
            type.IsNullOrEmpty() ||
            !_isApmInitialized || !_isApmEnabled)
        {
            return null;
        }
        
        var distributedTracing = DistributedTracingData.TryDeserializeFromString(tracingContext?.TraceData);
        return Agent.Tracer.StartTransaction(name, type, distributedTracing);
    }

    public static void StopTransaction(this IExtendedLogger logger, ITransaction? transaction)
    {
        // Accepts the null that StartTransaction returns when APM is off.
        transaction?.End();
    }
    
    public static TraceContext GetTracingData(this IExtendedLogger logger)
    {
        // Prefers the current span so the next service links to the innermost active operation.
        // With neither a span nor a transaction, the TraceContext holds null.
        var tracingData = Agent.Tracer.CurrentSpan?.OutgoingDistributedTracingData ??
                          Agent.Tracer.CurrentTransaction?.OutgoingDistributedTracingData;
        
        return new(tracingData?.SerializeToString());
    }
}
