/*
 * Integration tests for the Kafka message producer and consumer, run against a broker and clients
 * from one shared KafkaFixture per test class. Each test either sends through the producer or
 * writes raw records with a Confluent client, then reads them back through a consumer and checks
 * the message id, the payload JSON, the targets and the correlation fields. Most tests use a new
 * topic name from KafkaFixture.NewName so they never read each other's records. The first test is
 * the exception and reads the producer's configured destination topic.
 */
using Confluent.Kafka;
using Newtonsoft.Json;
using Peldera.MessageAccessInfra.Configuration;
using Peldera.MessageAccessInfra.Core;
using Peldera.MessageAccessInfra.Exceptions;
using Peldera.MessageAccessInfra.Extensions;
using Message = Peldera.MessageAccessInfra.Core.Message;

namespace Peldera.Tests.MessageAccess;

public sealed class KafkaMessagingTests(KafkaFixture kafka) : IClassFixture<KafkaFixture>
{
    [Fact]
    public async Task Producer_sends_to_the_default_topic_stamping_a_missing_correlation()
    {
        // The message starts with no correlation. The assertion below reads this same object, so
        // the send is expected to fill CorrelationInfo in place.
        var message = new Message(Guid.NewGuid(), new { Value = 1 });

        await kafka.Producer.SendMessageAsync(message);

        Assert.NotEqual(Guid.Empty, message.CorrelationInfo!.CorrelationId);
        using var consumer = kafka.Consumer(kafka.ProducerConfiguration.DestinationTopic);
        // Assert.Single needs exactly one record back from a consume that was asked for one.
        var received = Assert.Single(await KafkaFixture.ConsumeAsync(consumer, 1));
        Assert.Equal(message.Id, received.Id);
        // The payload comes back as its JSON text, not as the anonymous object.
        Assert.Equal("{\"Value\":1}", received.GetObjectFromMessage());
        Assert.Equal(message.CorrelationInfo.CorrelationId, received.CorrelationInfo!.CorrelationId);
        Assert.Equal(KafkaFixture.ServiceName, received.CorrelationInfo.SentFrom);
    }

    [Fact]
    public async Task Producer_resends_once_on_a_new_client_then_throws_and_throws_a_cancellation()
    {
        // The raw client is passed in so the test can see below whether the producer disposed it.
        var given = new ProducerBuilder<Null, string>(new ProducerConfig { BootstrapServers = kafka.Connection.KafkaBootstrapServers }).Build();
        using var producer = new KafkaMessageProducer(kafka.Connection, kafka.ProducerConfiguration, given, kafka.Logger, new CorrelationManager(kafka.ProducerConfiguration));

        // A topic name over librdkafka's 512 characters fails every produce at once.
        var error = await Assert.ThrowsAsync<ProduceException<Null, string>>(() => producer.SendMessageAsync(new string('t', 600), new Message(Guid.NewGuid(), 1)));

        // This is the error of the final attempt, which the producer rethrows after its one
        // resend.
        Assert.Equal(ErrorCode.Local_InvalidArg, error.Error.Code);
        // Flush failing with ObjectDisposedException shows that the producer disposed the client
        // it was given when it switched to a new one for the resend.
        Assert.Throws<ObjectDisposedException>(() => given.Flush(TimeSpan.Zero));
        // The token is already cancelled. ThrowsAnyAsync also accepts derived types such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => producer.SendMessageAsync(KafkaFixture.NewName(), new Message(Guid.NewGuid(), 1), new CancellationToken(true)));
    }

    [Fact]
    public async Task Builder_sends_object_and_bucket_messages_with_topic_target_and_correlation()
    {
        var topic = KafkaFixture.NewName();
        var item = new { Name = "report", Size = 42 };
        var correlation = new CorrelationInfo(Guid.NewGuid());
        // The correlation is stored against the item itself, so SetCorrelationFrom(item) can look
        // it up.
        await kafka.Producer.CorrelationManager.SetCorrelation(item, correlation);

        await kafka.Producer.BuildMessage(item).SetCorrelationFrom(item).SetMessageTarget("reports").SetTopic(topic).SendAsync(default);
        await kafka.Producer.BuildMessage("bucket/a.json").SetTopic(topic).SendToBucketAsync(default);
        // An int has no storage path, so this send fails with InvalidPath and nothing is produced.
        // That is why the consume waits for exactly two records.
        var error = await Assert.ThrowsAsync<MessageAccessException>(() => kafka.Producer.BuildMessage(42).SendToBucketAsync(default));

        Assert.Equal(MessageAccessError.InvalidPath, error.ErrorCode);
        using var consumer = kafka.Consumer(topic);
        var received = await KafkaFixture.ConsumeAsync(consumer, 2);
        // Arrival order is not relied on; each message is picked out by its object location.
        var sent = received.Single(m => m.ObjectLocation == MessageObjectLocation.Message);
        Assert.Equal(JsonConvert.SerializeObject(item), sent.GetObjectFromMessage());
        Assert.Equal(["reports"], sent.Targets);
        Assert.Equal(correlation.CorrelationId, sent.CorrelationInfo!.CorrelationId);
        Assert.Equal(KafkaFixture.ServiceName, sent.CorrelationInfo.SentFrom);
        var bucket = received.Single(m => m.ObjectLocation == MessageObjectLocation.Bucket);
        Assert.Equal("bucket/a.json", bucket.GetStoragePath());
        Assert.Empty(bucket.Targets);
        // The builder was given no correlation, so the id stays Guid.Empty. A direct
        // SendMessageAsync in the first test gets a fresh one instead.
        Assert.Equal(Guid.Empty, bucket.CorrelationInfo!.CorrelationId);
    }

    [Fact]
    public async Task Consumer_skips_invalid_json_gives_a_new_correlation_and_stores_the_offset()
    {
        var topic = KafkaFixture.NewName();
        // Both records go to partition 0, which fixes the offsets: the invalid JSON is at 0 and
        // the valid message is at 1.
        var partition = new TopicPartition(topic, new Partition(0));
        using (var raw = new ProducerBuilder<Null, string>(new ProducerConfig { BootstrapServers = kafka.Connection.KafkaBootstrapServers }).Build())
        {
            await raw.ProduceAsync(partition, new Message<Null, string> { Value = "not json" });
            await raw.ProduceAsync(partition, new Message<Null, string> { Value = JsonConvert.SerializeObject(new Message(Guid.NewGuid(), "payload")) });
        }
        // Auto-commit and auto offset store are off, so Commit below commits only the offsets the
        // consumer stored itself.
        var client = new ConsumerBuilder<Null, string>(new ConsumerConfig
        {
            BootstrapServers = kafka.Connection.KafkaBootstrapServers, GroupId = KafkaFixture.NewName(),
            AutoOffsetReset = AutoOffsetReset.Earliest, EnableAutoCommit = false, EnableAutoOffsetStore = false
        }).Build();
        // The client passed in already has its own GroupId, so ConsumingGroup is not what this
        // consumer joins with.
        using var consumer = new KafkaMessageConsumer(kafka.Connection, new MessageConsumerConfiguration { SourceTopic = topic, ConsumingGroup = "unused" }, kafka.Logger, client);

        // Only one message arrives because the "not json" record is skipped.
        var received = Assert.Single(await KafkaFixture.ConsumeAsync(consumer, 1));

        Assert.Equal("\"payload\"", received.GetObjectFromMessage());
        Assert.NotEqual(Guid.Empty, received.CorrelationInfo!.CorrelationId);
        // Offset 2 is the one after the last record. It shows the skipped record and the valid one
        // were both stored as processed.
        Assert.Contains(new TopicPartitionOffset(partition, 2), client.Commit());
    }
}
