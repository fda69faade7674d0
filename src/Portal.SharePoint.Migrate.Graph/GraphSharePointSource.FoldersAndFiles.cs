/*
 * Turns the drive items of one list, streamed from EnumerateDriveItemsAsync, into folder and file
 * models. Each method runs its own pass over that stream and keeps only its own kind of item.
 * Results are yielded one at a time as items arrive.
 */
using System.Runtime.CompilerServices;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Graph;

public sealed partial class GraphSharePointSource : ISharePointSource, IFileVersionSource, IAsyncDisposable
{
    public async IAsyncEnumerable<SpFolder> EnumerateFoldersAsync(
        string listId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var item in EnumerateDriveItemsAsync(listId, cancellationToken))
        {
            // An item counts as a folder only when it has a Folder facet; one lacking Id or Name
            // is skipped instead of failing the stream.
            if (item.Folder is null || item.Id is null || item.Name is null)
                continue;

            yield return new SpFolder
            {
                Id = item.Id,
                ListId = listId,
                ParentId = item.ParentReference?.Id,
                Name = item.Name,
                ServerRelativeUrl = item.WebUrl
            };
        }
    }

    public async IAsyncEnumerable<SpFile> EnumerateFilesAsync(
        string listId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var item in EnumerateDriveItemsAsync(listId, cancellationToken))
        {
            // Same filter keyed on the File facet, so an item with neither facet is yielded by
            // neither method.
            if (item.File is null || item.Id is null || item.Name is null)
                continue;

            // A missing Size becomes 0, and both URL fields take WebUrl.
            yield return new SpFile
            {
                Id = item.Id,
                ListId = listId,
                ParentId = item.ParentReference?.Id,
                Name = item.Name,
                MimeType = item.File.MimeType,
                Size = item.Size ?? 0,
                ServerRelativeUrl = item.WebUrl,
                DownloadUrl = item.WebUrl,
                Modified = item.LastModifiedDateTime
            };
        }
    }
}
