using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Core.Abstractions;

/// <summary>
/// Reads one SharePoint site. Webs come parent first; every id is the source's own.
/// </summary>
public interface ISharePointSource : IFileVersionSource, IAsyncDisposable
{
    /// <summary>"graph" or "onprem".</summary>
    string SourceType { get; }

    Task<SpWeb> GetRootWebAsync(CancellationToken cancellationToken = default);
    IAsyncEnumerable<SpWeb> EnumerateWebsAsync(CancellationToken cancellationToken = default);
    IAsyncEnumerable<SpList> EnumerateListsAsync(string webId, CancellationToken cancellationToken = default);
    IAsyncEnumerable<SpField> EnumerateFieldsAsync(string listId, CancellationToken cancellationToken = default);
    IAsyncEnumerable<SpListView> EnumerateViewsAsync(string listId, CancellationToken cancellationToken = default);
    IAsyncEnumerable<SpListItem> EnumerateListItemsAsync(string listId, CancellationToken cancellationToken = default);
    IAsyncEnumerable<SpFolder> EnumerateFoldersAsync(string listId, CancellationToken cancellationToken = default);
    IAsyncEnumerable<SpFile> EnumerateFilesAsync(string listId, CancellationToken cancellationToken = default);
    Task<int> CountListItemsAsync(string listId, CancellationToken cancellationToken = default);
    Task<int> CountFilesAsync(string listId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SpAttachmentInfo>> ListAttachmentsAsync(string listId, string itemId, CancellationToken cancellationToken = default);
    Task<Stream> DownloadAttachmentAsync(string listId, string itemId, SpAttachmentInfo attachment, CancellationToken cancellationToken = default);
    Task<Stream> DownloadFileAsync(SpFile file, CancellationToken cancellationToken = default);
    IAsyncEnumerable<SpPermission> EnumerateWebPermissionsAsync(string webId, CancellationToken cancellationToken = default);
    IAsyncEnumerable<SpPermission> EnumerateListPermissionsAsync(string listId, CancellationToken cancellationToken = default);
    Task<bool> ListHasUniquePermissionsAsync(string listId, CancellationToken cancellationToken = default);
    IAsyncEnumerable<SpLibraryObjectAcl> EnumerateLibraryObjectPermissionsAsync(string listId, CancellationToken cancellationToken = default);
    IAsyncEnumerable<SpLibraryObjectAcl> EnumerateListItemPermissionsAsync(string listId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SpGroupMember>> ListSharePointGroupMembersAsync(string groupName, CancellationToken cancellationToken = default);
}

/// <summary>
/// The earlier versions of a file, for the history import.
/// </summary>
public interface IFileVersionSource
{
    Task<IReadOnlyList<SpFileVersion>> ListFileVersionsAsync(SpFile file, CancellationToken cancellationToken = default);
    Task<Stream> DownloadFileVersionAsync(SpFile file, SpFileVersion version, CancellationToken cancellationToken = default);
}
