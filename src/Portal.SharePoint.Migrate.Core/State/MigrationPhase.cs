namespace Portal.SharePoint.Migrate.Core.State;

/// <summary>
/// The phases in pipeline order. Checkpoints are stored under the member's name.
/// </summary>
public enum MigrationPhase
{
    Discover,
    Structure,
    Nodes,
    Schemas,
    Views,
    Items,
    Attachments,
    Folders,
    Files,
    Lookups,
    Permissions,
    Verify,
    Finalize,
}
