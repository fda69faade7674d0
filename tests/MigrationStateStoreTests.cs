using Portal.SharePoint.Migrate.Core.State;

namespace Portal.SharePoint.Migrate.Tests;

public sealed class MigrationStateStoreTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"state-{Guid.NewGuid():N}.db");

    public void Dispose()
    {
        MigrationStateStore.ReleaseFileLocks();
        foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(_path) + "*"))
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task SaveMappingReplacesTheTargetUnderTheSameKey()
    {
        await using var store = await MigrationStateStore.OpenAsync(_path);
        await store.SaveMappingAsync("file-acl", "f1", "file", "inherited");
        await store.SaveMappingAsync("file-acl", "f1", "file", "broken");

        Assert.Equal("broken", await store.GetMappingAsync("file-acl", "f1"));
        Assert.Equal(("file", "broken"), await store.GetMappingEntryAsync("file-acl", "f1"));
        Assert.False(await store.HasMappingAsync("file-acl", "F1"));
        Assert.Equal(1, (await store.GetStatusSummaryAsync()).MappedObjects);
    }

    [Fact]
    public async Task LaterCheckpointReplacesThePhasesEarlierOne()
    {
        await using var store = await MigrationStateStore.OpenAsync(_path);
        await store.SetCheckpointAsync(MigrationPhase.Items, "running", 0);
        await store.SetCheckpointAsync(MigrationPhase.Items, "completed", 2);

        var checkpoint = Assert.Single((await store.GetStatusSummaryAsync()).Checkpoints);
        Assert.Equal(("Items", "completed", 2), (checkpoint.Phase, checkpoint.Status, checkpoint.ErrorCount));
    }

    [Fact]
    public async Task ErrorsAreGroupedByPhaseAndMessageNewestFirst()
    {
        await using var store = await MigrationStateStore.OpenAsync(_path);
        await store.LogErrorAsync(MigrationPhase.Items, "a", "refused");
        await store.LogErrorAsync(MigrationPhase.Items, "b", "refused");
        await store.LogErrorAsync(MigrationPhase.Files, null, "refused");

        var groups = await store.GetErrorGroupsAsync(20);

        Assert.Equal([("Files", 1), ("Items", 2)], groups.Select(g => (g.Phase, g.Count)));
        Assert.Equal(3, (await store.GetStatusSummaryAsync()).TotalErrors);
    }

    [Fact]
    public async Task SecondStoreReadsTheFileWhileTheFirstWritesConcurrently()
    {
        await using var run = await MigrationStateStore.OpenAsync(_path);
        await Task.WhenAll(Enumerable.Range(0, 50).Select(i => run.SaveMappingAsync("file", $"f{i}", "file", $"p{i}")));

        await using var status = await MigrationStateStore.OpenAsync(_path);
        await run.SetCheckpointAsync(MigrationPhase.Files, "running", 0);

        var summary = await status.GetStatusSummaryAsync();
        Assert.Equal(50, summary.MappedObjects);
        Assert.Equal("running", Assert.Single(summary.Checkpoints).Status);
    }
}
