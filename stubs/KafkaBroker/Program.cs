// Stand-in for a Kafka broker: starts librdkafka's built-in mock cluster (client setting
// test.mock.num.brokers) through Confluent.Kafka, prints its bootstrap address (host:port) on one
// line and keeps the cluster up until the process is stopped.
using Confluent.Kafka;

var brokers = args.Length > 0 ? args[0] : "1";
var config = new AdminClientConfig();
config.Set("test.mock.num.brokers", brokers);

// The mock cluster lives as long as the client that created it.
using var admin = new AdminClientBuilder(config).Build();
var metadata = admin.GetMetadata(TimeSpan.FromSeconds(10));
Console.WriteLine(string.Join(",", metadata.Brokers.Select(b => $"{b.Host}:{b.Port}")));

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
