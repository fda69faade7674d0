/*
 * Plain records for a library file and its versions. A file points to its list and to an optional
 * parent folder by id, each version points back to its file through FileId, and IsCurrent flags
 * the current version.
 */
namespace Portal.SharePoint.Migrate.Core.Models;

public sealed class SpFile
{
    public required string Id { get; init; }
    public required string ListId { get; init; }
    public string? ParentId { get; init; }
    public required string Name { get; init; }
    public string? MimeType { get; init; }
    public long Size { get; init; }
    public string? ServerRelativeUrl { get; init; }
    public string? DownloadUrl { get; init; }
    public DateTimeOffset? Modified { get; init; }
}

public sealed class SpFileVersion
{
    public required string Id { get; init; }
    public required string FileId { get; init; }
    public string? Label { get; init; }
    public DateTimeOffset? CreatedAt { get; init; }
    public string? Comment { get; init; }
    public string? CreatedBy { get; init; }
    public bool IsCurrent { get; init; }
    public long? Size { get; init; }
}
