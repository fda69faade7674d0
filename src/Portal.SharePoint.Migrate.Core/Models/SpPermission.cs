/*
 * Permission data read from SharePoint. Each SpPermission records one principal holding one
 * permission level on one resource, and a library object's ACL either inherits from its parent or
 * carries its own list of these records. SpLibraryListItem marks which items hold unique role
 * assignments, and SpGroupMember describes one group member with the same principal kind.
 */
namespace Portal.SharePoint.Migrate.Core.Models;

public sealed class SpPermission
{
    public required SpPermissionResourceKind ResourceKind { get; init; }
    public required string ResourceId { get; init; }
    public required string PrincipalLogin { get; init; }
    public string? PrincipalEmail { get; init; }
    public string? PrincipalDisplayName { get; init; }
    public required string PrincipalType { get; init; }
    public SpPrincipalKind PrincipalKind { get; init; }
    public required string PermissionLevel { get; init; }
}

public sealed class SpLibraryListItem
{
    public required string ItemId { get; init; }
    public required string FileRef { get; init; }
    public required bool IsFolder { get; init; }
    public required bool HasUniqueRoleAssignments { get; init; }
}

public sealed class SpLibraryObjectAcl
{
    public required string ObjectId { get; init; }
    public required bool IsFolder { get; init; }
    public required bool InheritsFromParent { get; init; }
    public IReadOnlyList<SpPermission> Permissions { get; init; } = Array.Empty<SpPermission>();
}

public sealed class SpGroupMember
{
    public required string Login { get; init; }
    public string? Email { get; init; }
    public string? DisplayName { get; init; }
    public SpPrincipalKind Kind { get; init; }
}
