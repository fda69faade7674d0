/*
 * A SharePoint list within a web. Its kind is judged only from BaseTemplate, with a small fixed
 * set of values counting as document libraries.
 */
namespace Portal.SharePoint.Migrate.Core.Models;

public sealed class SpList
{
    public required string Id { get; init; }
    public required string WebId { get; init; }
    public required string Title { get; init; }
    public required string InternalName { get; init; }
    public int BaseTemplate { get; init; }
    public string? Description { get; init; }

    public bool IsDocumentLibrary => BaseTemplate is 101 or 109 or 850;
    public bool IsCustomList => BaseTemplate == 100;
}
