/*
 * Builds one permission record per folder or file in a document library by joining two views of
 * it: SharePoint REST list items, which give the item number and the unique-permissions flag, and
 * Graph drive items, which give the object id. Both sides are matched on a path normalized by
 * LibraryObjectPath.Normalize and compared ignoring case. Records are yielded only in the last
 * loop, after the REST and Graph passes have finished. Only objects with unique role assignments
 * cost an extra RoleAssignments request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using Azure.Core;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using Portal.SharePoint.Migrate.Core;
using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Models;
using Portal.SharePoint.Migrate.Core.Mapping;

namespace Portal.SharePoint.Migrate.Graph;

public sealed partial class GraphSharePointSource : ISharePointSource, IFileVersionSource, IAsyncDisposable
{
    public async IAsyncEnumerable<SpLibraryObjectAcl> EnumerateLibraryObjectPermissionsAsync(
        string listId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var webUrl = await ResolveWebUrlForListAsync(listId, cancellationToken);
        var listGuid = NormalizeListGuid(listId);
        // Keyed by the normalized FileRef; if two items normalize to the same key, the one read
        // later replaces the earlier.
        var restItemsByPath = new Dictionary<string, SpLibraryListItem>(StringComparer.OrdinalIgnoreCase);

        var itemsUrl = $"{webUrl.TrimEnd('/')}/_api/web/lists(guid'{listGuid}')/items?$select=Id,FileRef,FileSystemObjectType,HasUniqueRoleAssignments&$top=200";
        var pageCount = 0;
        while (!string.IsNullOrWhiteSpace(itemsUrl))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Stops a next link chain that never ends; at 200 items a page this allows two million
            // items before throwing.
            if (++pageCount > 10000)
                throw new InvalidOperationException("Слишком много страниц при чтении прав папок и файлов SharePoint.");

            using var doc = await GetSharePointJsonAsync(itemsUrl, cancellationToken);
            foreach (var item in SharePointRoleAssignmentParser.ReadLibraryItems(doc.RootElement))
            {
                var key = LibraryObjectPath.Normalize(item.FileRef);
                if (key.Length > 0)
                    restItemsByPath[key] = item;
            }

            // A null or blank next link ends the loop.
            itemsUrl = SharePointRoleAssignmentParser.ReadNextLink(doc.RootElement);
        }

        var graphItems = new List<(DriveItem Item, SpLibraryListItem Metadata, string Path)>();
        await foreach (var item in EnumerateDriveItemsAsync(listId, cancellationToken))
        {
            // Items with no id, or that are neither folder nor file, have nothing to match and are
            // skipped.
            if (item.Id is null || (item.Folder is null && item.File is null))
                continue;

            var path = LibraryObjectPath.Normalize(item.WebUrl);
            if (path.Length == 0 || !restItemsByPath.TryGetValue(path, out var metadata))
                continue;
            // Skips matches where REST and Graph disagree on folder versus file.
            if (metadata.IsFolder != (item.Folder is not null))
                continue;

            graphItems.Add((item, metadata, path));
        }

        // Folders come first, then shorter paths first; a parent's path is shorter than its
        // child's, so each folder is yielded before its subfolders.
        foreach (var graphItem in graphItems.OrderBy(entry => entry.Metadata.IsFolder ? 0 : 1).ThenBy(entry => entry.Path.Length))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!graphItem.Metadata.HasUniqueRoleAssignments)
            {
                yield return new SpLibraryObjectAcl
                {
                    ObjectId = graphItem.Item.Id!,
                    IsFolder = graphItem.Metadata.IsFolder,
                    InheritsFromParent = true
                };
                continue;
            }

            // ItemId is the REST list item number, not the Graph id; expanding Member and
            // RoleDefinitionBindings puts principals and roles in one response.
            var roleUrl = $"{webUrl.TrimEnd('/')}/_api/web/lists(guid'{listGuid}')/items({graphItem.Metadata.ItemId})/RoleAssignments?$expand=Member,RoleDefinitionBindings";
            using var roleDoc = await GetSharePointJsonAsync(roleUrl, cancellationToken);
            yield return new SpLibraryObjectAcl
            {
                ObjectId = graphItem.Item.Id!,
                IsFolder = graphItem.Metadata.IsFolder,
                InheritsFromParent = false,
                Permissions = SharePointRoleAssignmentParser.Parse(roleDoc.RootElement, graphItem.Item.Id!)
            };
        }
    }
}
