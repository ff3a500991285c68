// Stand-in for Elastic.Apm.NetCoreAll's AddAllElasticApm(IServiceCollection), which version 1.20.0
// (the only one served) lacks: starts the agent at once through 1.20.0's own Agent.Setup, with its
// settings read from the ELASTIC_APM_* environment variables, subscribes the diagnostic listeners
// of every package NetCoreAll brings, and registers the agent's tracer.
using Elastic.Apm.Api;
using Elastic.Apm.AspNetCore.DiagnosticListener;
using Elastic.Apm.Azure.CosmosDb;
using Elastic.Apm.Azure.ServiceBus;
using Elastic.Apm.Azure.Storage;
using Elastic.Apm.DiagnosticSource;
using Elastic.Apm.Elasticsearch;
using Elastic.Apm.EntityFrameworkCore;
using Elastic.Apm.GrpcClient;
using Elastic.Apm.MongoDb;
using Elastic.Apm.SqlClient;
using Microsoft.Extensions.DependencyInjection;

namespace Elastic.Apm.NetCoreAll;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddAllElasticApm(this IServiceCollection services)
    {
        Agent.Setup(new AgentComponents());
        Agent.Subscribe(
            new HttpDiagnosticsSubscriber(),
            new AspNetCoreDiagnosticSubscriber(),
            new AspNetCoreErrorDiagnosticsSubscriber(),
            new EfCoreDiagnosticsSubscriber(),
            new SqlClientDiagnosticSubscriber(),
            new ElasticsearchDiagnosticsSubscriber(),
            new GrpcClientDiagnosticSubscriber(),
            new MongoDbDiagnosticsSubscriber(),
            new AzureMessagingServiceBusDiagnosticsSubscriber(),
            new MicrosoftAzureServiceBusDiagnosticsSubscriber(),
            new AzureBlobStorageDiagnosticsSubscriber(),
            new AzureQueueStorageDiagnosticsSubscriber(),
            new AzureFileShareStorageDiagnosticsSubscriber(),
            new AzureCosmosDbDiagnosticsSubscriber());
        services.AddSingleton<ITracer>(Agent.Tracer);
        return services;
    }
}
