/*
 * A web, linked to its parent web by an optional ParentId, with a flag for side menu inheritance.
 */
namespace Portal.SharePoint.Migrate.Core.Models;

public sealed class SpWeb
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Url { get; init; }
    public string? ParentId { get; init; }
    public string? Description { get; init; }
    public bool SideMenuInheritsFromParent { get; init; }
}
