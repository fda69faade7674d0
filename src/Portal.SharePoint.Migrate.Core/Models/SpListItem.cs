/*
 * A list item held as a loose name-to-value map of its fields, with an optional drive item id and
 * attachment records. DocumentLibraryFields reads ids, names and folder state out of FieldValues.
 */
namespace Portal.SharePoint.Migrate.Core.Models;

public sealed class SpListItem
{
    public required string Id { get; init; }
    public required string ListId { get; init; }
    public string? DriveItemId { get; init; }
    public Dictionary<string, object?> FieldValues { get; init; } = new();
    public IReadOnlyList<SpAttachmentInfo> Attachments { get; init; } = Array.Empty<SpAttachmentInfo>();
}

public sealed class SpAttachmentInfo
{
    public required string FileName { get; init; }
    public required string Url { get; init; }
    public long? Size { get; init; }
}
