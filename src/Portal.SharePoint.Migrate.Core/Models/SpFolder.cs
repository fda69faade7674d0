/*
 * A library folder, placed in its list by ListId and in the folder tree by an optional ParentId.
 */
namespace Portal.SharePoint.Migrate.Core.Models;

public sealed class SpFolder
{
    public required string Id { get; init; }
    public required string ListId { get; init; }
    public string? ParentId { get; init; }
    public required string Name { get; init; }
    public string? ServerRelativeUrl { get; init; }
}
