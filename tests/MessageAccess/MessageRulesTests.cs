/*
 * Unit tests, with no broker, for how CorrelationManager stores correlations per item and evicts
 * them by age and count, and for how Message matches targets.
 */
using Peldera.MessageAccessInfra.Configuration;
using Peldera.MessageAccessInfra.Core;

namespace Peldera.Tests.MessageAccess;

public sealed class MessageRulesTests
{
    [Fact]
    public async Task CorrelationManager_returns_the_stored_correlation_for_the_same_item_only()
    {
        var manager = new CorrelationManager(new MessageProducerConfiguration { ServiceName = "svc" });
        var stored = new CorrelationInfo(Guid.NewGuid());

        await manager.SetCorrelation(new { Id = 1 }, stored);
        // The key here is a separate instance with the same value. The stored correlation is
        // expected to stay, so a second set does not replace the first.
        await manager.SetCorrelation(new { Id = 1 }, new CorrelationInfo(Guid.NewGuid()));

        Assert.Equal(stored.CorrelationId, manager.GetCorrelation(new { Id = 1 }).CorrelationId);
        // An unknown item gets an empty correlation, not a new one.
        Assert.Equal(Guid.Empty, manager.GetCorrelation(new { Id = 2 }).CorrelationId);
        // With no item, the manager makes a new id and stamps the configured service name on it.
        var fresh = manager.GetCorrelation();
        Assert.NotEqual(Guid.Empty, fresh.CorrelationId);
        Assert.Equal("svc", fresh.SentFrom);
        Assert.Equal("svc", manager.SetServiceName(new CorrelationInfo()).SentFrom);
    }

    [Fact]
    public async Task CorrelationManager_evicts_week_old_entries_and_the_oldest_at_5000()
    {
        var manager = new CorrelationManager(new MessageProducerConfiguration());
        await manager.SetCorrelation("a", new CorrelationInfo(Guid.NewGuid()));
        await manager.SetCorrelation("b", new CorrelationInfo(Guid.NewGuid()));
        // The keys are read back from the dictionary instead of assumed. Their ages are then set
        // directly, one past a week old and one within a week.
        var keys = manager.Correlations.Keys.ToArray();
        manager.Correlations[keys[0]].InsertedAt = DateTimeOffset.Now.AddDays(-8);
        manager.Correlations[keys[1]].InsertedAt = DateTimeOffset.Now.AddDays(-1);

        await manager.SetCorrelation("new", new CorrelationInfo());

        // The count is 2 because the 8-day entry was evicted, the 1-day entry stayed, and "new"
        // was added.
        Assert.Equal(2, manager.Correlations.Count);
        Assert.False(manager.Correlations.ContainsKey(keys[0]));
        // The filler entries are added with TryAdd, not SetCorrelation, so no eviction runs while
        // the dictionary fills.
        for (var i = manager.Correlations.Count; i < 5000; i++)
            manager.Correlations.TryAdd($"key{i}", new CorrelationConcurrentInfo(new CorrelationInfo()));

        // At 5000 entries, adding one more evicts the oldest, the 1-day entry, so the count stays
        // at 5000.
        await manager.SetCorrelation("one more", new CorrelationInfo());

        Assert.Equal(5000, manager.Correlations.Count);
        Assert.False(manager.Correlations.ContainsKey(keys[1]));
    }

    [Fact]
    public void IsValidTarget_accepts_any_target_without_targets_else_only_a_listed_one()
    {
        var message = new Message(Guid.NewGuid(), "path", MessageObjectLocation.Bucket);
        Assert.True(message.IsValidTarget("anything"));

        message.AddTarget("Reports");
        // Target matching ignores case, so this second add is not kept as a separate target.
        message.AddTarget("REPORTS");

        Assert.Single(message.Targets);
        Assert.True(message.IsValidTarget("reports"));
        Assert.False(message.IsValidTarget("anything"));
    }
}
