namespace Portal.SharePoint.Migrate.Ui;

/// <summary>
/// Id, SiteUrl, SourceType and PortalUrl must be set when constructing; the phase fields may stay
/// null.
/// </summary>
public sealed class OpenMigrationSession
{
    public required string Id { get; init; }
    public required string SiteUrl { get; init; }
    public required string SourceType { get; init; }
    public required string PortalUrl { get; init; }
    public DateTime UpdatedAt { get; init; }
    public int MappedObjects { get; init; }
    public int TotalErrors { get; init; }
    public string? LastPhase { get; init; }
    public string? LastPhaseStatus { get; init; }
}
