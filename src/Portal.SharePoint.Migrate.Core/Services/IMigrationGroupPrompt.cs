namespace Portal.SharePoint.Migrate.Core.Services;

/// <summary>
/// Asks whether the SharePoint groups with no Portal counterpart may be created as local Portal
/// groups.
/// </summary>
public interface IMigrationGroupPrompt
{
    Task<bool> ConfirmCreateLocalGroupsAsync(
        IReadOnlyList<string> localGroupNames,
        IReadOnlyList<string> missingActiveDirectoryGroups,
        CancellationToken cancellationToken = default);
}
