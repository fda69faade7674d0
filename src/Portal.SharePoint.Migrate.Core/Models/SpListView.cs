/*
 * A list view with its flags, row limit, optional query XML and the field names it shows, tied to
 * its list by ListId. FieldNames defaults to an empty array rather than null.
 */
namespace Portal.SharePoint.Migrate.Core.Models;

public sealed class SpListView
{
    public required string Id { get; init; }
    public required string ListId { get; init; }
    public required string Title { get; init; }
    public bool IsDefault { get; init; }
    public bool IsHidden { get; init; }
    public bool IsPersonal { get; init; }
    public string? ViewType { get; init; }
    public string? ServerRelativeUrl { get; init; }
    public int RowLimit { get; init; }
    public string? QueryXml { get; init; }
    public IReadOnlyList<string> FieldNames { get; init; } = Array.Empty<string>();
}
