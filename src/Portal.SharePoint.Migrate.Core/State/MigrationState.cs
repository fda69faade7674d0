/*
 * Data types for migration status: per-phase error groups with occurrence counts, phase checkpoint
 * records, and a mutable summary of checkpoints, mapped objects and total errors.
 */
using Microsoft.Data.Sqlite;

namespace Portal.SharePoint.Migrate.Core.State;

public sealed record MigrationErrorGroup(string Phase, string Message, int Count, string Timestamp);

public sealed record CheckpointRecord(string Phase, string Status, string CompletedAt, int ErrorCount);

public sealed class MigrationStatusSummary
{
    public List<CheckpointRecord> Checkpoints { get; } = [];

    public int MappedObjects { get; set; }

    public int TotalErrors { get; set; }
}
