/*
 * Exercises the SQLite-backed state store: mapping replacement and key case sensitivity, one
 * checkpoint per phase, error grouping, and two stores reading and writing one file at once. Each
 * test instance gets its own file in the temp directory. Dispose releases the store's file locks,
 * then deletes that file and any file whose name extends it.
 */
using Portal.SharePoint.Migrate.Core.State;

namespace Portal.SharePoint.Migrate.Tests;

public sealed class MigrationStateStoreTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"state-{Guid.NewGuid():N}.db");

    public void Dispose()
    {
        // Releasing locks first keeps the deletes below from being refused for a file still held
        // open.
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
        // Same phase and key as above, so the second save replaces the target instead of adding a
        // row.
        await store.SaveMappingAsync("file-acl", "f1", "file", "broken");

        Assert.Equal("broken", await store.GetMappingAsync("file-acl", "f1"));
        Assert.Equal(("file", "broken"), await store.GetMappingEntryAsync("file-acl", "f1"));
        // "F1" is not found, so keys are compared case-sensitively.
        Assert.False(await store.HasMappingAsync("file-acl", "F1"));
        Assert.Equal(1, (await store.GetStatusSummaryAsync()).MappedObjects);
    }

    [Fact]
    public async Task LaterCheckpointReplacesThePhasesEarlierOne()
    {
        await using var store = await MigrationStateStore.OpenAsync(_path);
        await store.SetCheckpointAsync(MigrationPhase.Items, "running", 0);
        // The second checkpoint for the same phase replaces the first, leaving one entry with the
        // later status and error count.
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

        // Errors group by phase and message. Files comes first because its newest error was logged
        // last, while Items merges two objects into a count of 2.
        var groups = await store.GetErrorGroupsAsync(20);

        Assert.Equal([("Files", 1), ("Items", 2)], groups.Select(g => (g.Phase, g.Count)));
        Assert.Equal(3, (await store.GetStatusSummaryAsync()).TotalErrors);
    }

    [Fact]
    public async Task SecondStoreReadsTheFileWhileTheFirstWritesConcurrently()
    {
        await using var run = await MigrationStateStore.OpenAsync(_path);
        await using var status = await MigrationStateStore.OpenAsync(_path);
        // reading holds the writer back until the first read has run. sawWrites holds it at the
        // halfway pause until a read has seen rows.
        var reading = new TaskCompletionSource();
        var sawWrites = new TaskCompletionSource();
        var counts = new List<int>();

        // Writes through one store while the other reads the same file; SQLITE_BUSY would fail a task.
        // Halfway the writer waits until a read has seen its rows, so one read falls between.
        var writes = Task.Run(async () =>
        {
            await reading.Task;
            // After the fiftieth mapping (i == 49) the writer waits until a read reports more than
            // zero rows. This guarantees an observed count strictly between 0 and 100. WaitAsync
            // throws after 30 seconds, failing the test rather than hanging.
            for (var i = 0; i < 100; i++)
            {
                await run.SaveMappingAsync("file", $"f{i}", "file", $"p{i}");
                if (i == 49)
                    await sawWrites.Task.WaitAsync(TimeSpan.FromSeconds(30));
            }

            await run.SetCheckpointAsync(MigrationPhase.Files, "running", 0);
        });
        var reads = Task.Run(async () =>
        {
            do
            {
                // Only the reader task touches counts until both tasks finish, so the list needs
                // no lock.
                counts.Add((await status.GetStatusSummaryAsync()).MappedObjects);
                reading.TrySetResult();
                if (counts[^1] > 0)
                    sawWrites.TrySetResult();
            }
            while (!writes.IsCompleted);
        });
        await Task.WhenAll(writes, reads);

        // Counts must never go down, meaning each read sees only committed rows.
        Assert.Equal(counts.Order(), counts);
        Assert.Contains(counts, count => count is > 0 and < 100);
        var summary = await status.GetStatusSummaryAsync();
        Assert.Equal(100, summary.MappedObjects);
        Assert.Equal("running", Assert.Single(summary.Checkpoints).Status);
    }
}
