/*
 * Extension methods that install the distributed modules and register one consumer type, together
 * with a startable worker closed over that consumer and its message type.
 */
using Autofac;
using Autofac.Builder;
using Autofac.Core;
using Peldera.Distributed.Queue;
using System.Reflection;

namespace Peldera.Distributed.Autofac
{
    public static class ContainerBuilderExtensions
    {
        public static ContainerBuilder RegisterDistributed(this ContainerBuilder builder, params Assembly[] consumerAssemblies)
        {
            builder.RegisterModule<DistributedRegistrar>();
            builder.RegisterModule(new DistributedConsumerAutoDiscoverRegistrar(consumerAssemblies));
            builder.RegisterModule<StorageRegistrar>();
            return builder;
        }

        public static void RegisterDistributedConsumer<TConsumerImplementer>(this ContainerBuilder builder)
        {
            RegisterDistributedConsumer(builder, typeof(TConsumerImplementer));
        }

        public static void RegisterDistributedConsumer(this ContainerBuilder builder, Type consumerType)
        {
            builder.RegisterType(consumerType).AsSelf().SingleInstance();
            var consumerInterface = typeof(IDistributedConsumer<>);
            // Single throws unless the type implements IDistributedConsumer<> exactly once; for a
            // consumer of IDistributedConsumer<OrderPlaced>, the message type is OrderPlaced.
            var messageType = consumerType.GetInterfaces().Single(s => s.IsGenericType && s.GetGenericTypeDefinition() == consumerInterface).GenericTypeArguments[0];
            var genericRegistrableType = typeof(AutoRegistrableConsumerWorker<,>);
            var constructedType = genericRegistrableType.MakeGenericType(consumerType, messageType);
            // The worker is exposed only as IStartable, so nothing resolves it directly; Autofac
            // creates and starts it when the container is built.
            builder.RegisterType(constructedType).As<IStartable>();
        }
    }
}
