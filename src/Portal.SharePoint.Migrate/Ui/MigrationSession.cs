using Portal.SharePoint.Migrate.Core.Configuration;
using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Ui;

/// <summary>
/// One saved UI job. Config holds the unmasked secrets, so GetStatusAsync sends it to the page
/// masked, or as is only when MigrationJobService.ExposeStoredSecrets is set.
/// </summary>
public sealed class MigrationSession
{
    public required string Id { get; init; }
    public required string Directory { get; init; }
    public required string ConfigPath { get; init; }
    public required MigrationConfig Config { get; set; }
    public bool IsRunning { get; set; }
    public string? RunningOperation { get; set; }
    public string? LastError { get; set; }
    public DiscoveryReport? LastDiscover { get; set; }
}
