/*
 * Module that scans the given assemblies for public concrete classes implementing
 * IDistributedConsumer<> and registers each one through RegisterDistributedConsumer.
 */
using Autofac;
using Peldera.Distributed.Queue;
using System.Reflection;

namespace Peldera.Distributed.Autofac
{
    public class DistributedConsumerAutoDiscoverRegistrar : Module
    {
        private readonly Assembly[] _consumerAssemblies;

        public DistributedConsumerAutoDiscoverRegistrar(params Assembly[] consumerAssemblies)
        {
            _consumerAssemblies = consumerAssemblies;
        }

        protected override void Load(ContainerBuilder builder)
        {
            // When no assemblies are passed, nothing is scanned or registered.
            if (_consumerAssemblies == null || _consumerAssemblies.Length == 0)
            {
                return;
            }
            var consumerInterface = typeof(IDistributedConsumer<>);

            // IsPublic is false for nested types, so a consumer declared inside another class is
            // not found; GetTypes throws ReflectionTypeLoadException if any type in an assembly
            // cannot be loaded.
            var messageConsumers = _consumerAssemblies
                .SelectMany(c => c.GetTypes())
                .Where(w => w.IsPublic && w.IsClass && !w.IsAbstract)
                .Where(w => w.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == consumerInterface))
                .ToArray();

            foreach (var messageConsumer in messageConsumers)
            {
                builder.RegisterDistributedConsumer(messageConsumer);
            }
        }
    }
}
