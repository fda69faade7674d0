/*
 * Streams a SharePoint list's column definitions and its document library items from Microsoft
 * Graph as async sequences. Both methods first resolve the site id for the list and then address
 * the list under that site. Columns come back in Graph's order, each tagged with a running sort
 * index. Drive items are walked breadth-first from the drive root, following each folder's paging
 * links.
 */
using System.Runtime.CompilerServices;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Graph;

public sealed partial class GraphSharePointSource : ISharePointSource, IFileVersionSource, IAsyncDisposable
{
    public async IAsyncEnumerable<SpField> EnumerateFieldsAsync(
      string listId,
      [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var webId = await ResolveWebIdForListAsync(listId, cancellationToken);
        var columns = await _graph.Sites[webId].Lists[listId].Columns
            .GetAsync(cancellationToken: cancellationToken);
        // A missing response or value collection ends the sequence empty rather than throwing.
        if (columns?.Value == null)
            yield break;

        var sortOrder = 0;
        foreach (var column in columns.Value)
        {
            // Unnamed columns are skipped without using up a sort index, so SortOrder stays
            // contiguous: among three columns with the second unnamed, the others get 0 and 1.
            if (column.Name == null || column.DisplayName == null)
                continue;

            yield return new SpField
            {
                Id = column.Id ?? column.Name,
                ListId = listId,
                InternalName = column.Name,
                Title = column.DisplayName,
                FieldType = MapColumnType(column),
                IsRequired = column.Required ?? false,
                IsReadOnly = column.ReadOnly ?? false,
                IsHidden = column.Hidden ?? false,
                SortOrder = sortOrder++,
                Settings = BuildColumnSettings(column)
            };
        }
    }

    private async IAsyncEnumerable<DriveItem> EnumerateDriveItemsAsync(
      string listId,
      [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var webId = await ResolveWebIdForListAsync(listId, cancellationToken);
        var drive = await _graph.Sites[webId].Lists[listId].Drive
            .GetAsync(cancellationToken: cancellationToken);
        // If the list has no drive or the drive has no id, nothing is yielded.
        if (drive?.Id == null)
            yield break;

        // Holds folder ids still to be listed, starting from Graph's "root" alias for the drive
        // root.
        var folders = new Queue<string>();
        folders.Enqueue("root");

        while (folders.Count > 0)
        {
            var folderId = folders.Dequeue();
            // Requests at most 200 children per page.
            var page = await _graph.Drives[drive.Id].Items[folderId].Children
                .GetAsync(requestConfiguration => requestConfiguration.QueryParameters.Top = 200, cancellationToken);

            while (page?.Value != null)
            {
                foreach (var item in page.Value)
                {
                    if (item.Id == null)
                        continue;

                    // A folder is yielded before its own children, which are listed only after the
                    // folders queued ahead of it.
                    yield return item;

                    if (item.Folder != null)
                        folders.Enqueue(item.Id);
                }

                // The next link is an absolute URL, so WithUrl replaces the built path for the
                // following page.
                if (page.OdataNextLink == null)
                    break;

                page = await _graph.Drives[drive.Id].Items[folderId].Children
                    .WithUrl(page.OdataNextLink)
                    .GetAsync(cancellationToken: cancellationToken);
            }
        }
    }
}
