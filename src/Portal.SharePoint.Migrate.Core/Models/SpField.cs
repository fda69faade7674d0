/*
 * One SharePoint list column, tied to its list by ListId. ShouldSkipSharePointColumn uses its
 * InternalName to decide whether it is migrated, and Settings holds extra values as loose objects
 * keyed by name.
 */
namespace Portal.SharePoint.Migrate.Core.Models;

public sealed class SpField
{
    public required string Id { get; init; }
    public required string ListId { get; init; }
    public required string InternalName { get; init; }
    public required string Title { get; init; }
    public required string FieldType { get; init; }
    public bool IsRequired { get; init; }
    public bool IsReadOnly { get; init; }
    public bool IsHidden { get; init; }
    public int SortOrder { get; init; }
    public Dictionary<string, object?> Settings { get; init; } = new();
}
