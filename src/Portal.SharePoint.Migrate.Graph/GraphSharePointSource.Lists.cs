/*
 * Reads SharePoint lists and their permissions for migration, using Microsoft Graph for list
 * metadata and the SharePoint REST API for role assignments. Both methods are async iterators, so
 * no request is sent until the caller starts enumerating. EnumerateListsAsync fills _listWebMap
 * with each list's web, a map that other members of the class may read.
 */
namespace Portal.SharePoint.Migrate.Graph
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using System.Threading;
    using Microsoft.Graph;
    using Microsoft.Graph.Models;
    using Portal.SharePoint.Migrate.Core.Abstractions;
    using Portal.SharePoint.Migrate.Core.Mapping;
    using Portal.SharePoint.Migrate.Core.Models;

    public sealed partial class GraphSharePointSource : ISharePointSource, IFileVersionSource, IAsyncDisposable
    {
        public async IAsyncEnumerable<SpPermission> EnumerateListPermissionsAsync(string listId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // A list that inherits its permissions yields an empty sequence, so only uniquely
            // secured lists produce entries.
            if (!await this.ListHasUniquePermissionsAsync(listId, cancellationToken))
            {
                yield break;
            }

            var webUrl = await this.ResolveWebUrlForListAsync(listId, cancellationToken);
            var listGuid = NormalizeListGuid(listId);
            // Trimming the trailing slash avoids a double slash in the URL, and expanding Member
            // and RoleDefinitionBindings gets principals and roles in one call.
            var url = webUrl.TrimEnd('/') + "/_api/web/lists(guid'" + listGuid + "')/RoleAssignments?$expand=Member,RoleDefinitionBindings";
            // Because this is an iterator, the JSON document stays alive until the caller finishes
            // or disposes the enumeration.
            using var doc = await this.GetSharePointJsonAsync(url, cancellationToken);
            foreach (var permission in SharePointRoleAssignmentParser.Parse(doc.RootElement, listId))
            {
                yield return permission;
            }
        }

        public async IAsyncEnumerable<SpList> EnumerateListsAsync(string webId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var response = await this._graph.Sites[webId].Lists.GetAsync(rc => rc.QueryParameters.Expand = ["columns"], cancellationToken);
            // Pages are followed through OdataNextLink; the loop ends on a page with no Value or no
            // next link.
            while (response?.Value is not null)
            {
                foreach (var item in response.Value)
                {
                    // Lists without an Id or DisplayName are skipped silently, since SpList needs
                    // both.
                    if (item.Id is null || item.DisplayName is null)
                    {
                        continue;
                    }

                    // The entry is stored before the list is yielded, and a repeated Id overwrites
                    // the earlier web.
                    this._listWebMap[item.Id] = webId;
                    yield return new SpList
                    {
                        Id = item.Id,
                        WebId = webId,
                        Title = item.DisplayName,
                        InternalName = item.Name ?? item.DisplayName,
                        BaseTemplate = await this.IsDocumentLibraryAsync(webId, item.Id, cancellationToken) ? 101 : 100,
                        Description = item.Description
                    };
                }

                if (response.OdataNextLink is null)
                {
                    break;
                }

                response = await this._graph.Sites[webId].Lists.WithUrl(response.OdataNextLink).GetAsync(cancellationToken: cancellationToken);
            }
        }
    }
}
