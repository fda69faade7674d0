/*
 * Streams a SharePoint list's items and their permissions page by page. The permissions path
 * resolves the list's web URL, reads items through the SharePoint REST API 200 at a time, and
 * fetches and parses RoleAssignments only for items flagged with unique role assignments. The item
 * path resolves a web id and pages through Graph list items with fields and driveItem expanded.
 * Both are lazy async iterators, so requests run only as the caller pulls results.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Graph.Models;
using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Mapping;
using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Graph;

public sealed partial class GraphSharePointSource : ISharePointSource, IFileVersionSource, IAsyncDisposable
{
/// <summary>
/// Реальные права конкретного list item. Вызывается только по объектам, которые SharePoint сообщил
/// как item-level unique permissions; остальные считаются наследуемыми.
/// </summary>
public async IAsyncEnumerable<SpLibraryObjectAcl> EnumerateListItemPermissionsAsync(
	string listId,
	[EnumeratorCancellation] CancellationToken cancellationToken = default)
{
	var webUrl = await ResolveWebUrlForListAsync(listId, cancellationToken);
	// The normalized GUID is reused in both the listing URL and each per-item RoleAssignments URL.
	var normalizedListId = NormalizeListGuid(listId);
	var firstUrl = webUrl.TrimEnd('/') +
	               "/_api/web/lists(guid'" + normalizedListId + "')/items" +
	               "?$select=Id,FileSystemObjectType,HasUniqueRoleAssignments&$top=200";

	// Limits runaway next-link chains; at 200 items per page this allows about two million items
	// before throwing.
	const int maxPages = 10000;
	var pageCount = 0;
	var nextLink = firstUrl;

	while (!string.IsNullOrWhiteSpace(nextLink))
	{
		cancellationToken.ThrowIfCancellationRequested();

		if (++pageCount > maxPages)
		{
			throw new InvalidOperationException("Слишком много страниц при чтении прав элементов SharePoint.");
		}

		// The page stays open while its items are yielded, and it is disposed only after its next
		// link has been read.
		using (var page = await GetSharePointJsonAsync(nextLink, cancellationToken))
		{
			foreach (var item in SharePointRoleAssignmentParser.ReadListItems(page.RootElement))
			{
				if (!item.HasUniqueRoleAssignments)
				{
					// Inheriting items carry no Permissions and cost no extra request.
					yield return new SpLibraryObjectAcl
					{
						ObjectId = item.ItemId,
						IsFolder = item.IsFolder,
						InheritsFromParent = true
					};
					continue;
				}

				var roleAssignmentsUrl = webUrl.TrimEnd('/') +
				                         "/_api/web/lists(guid'" + normalizedListId + "')" +
				                         "/items(" + item.ItemId + ")/RoleAssignments" +
				                         "?$expand=Member,RoleDefinitionBindings";

				// Each uniquely permissioned item costs one additional request.
				using (var details = await GetSharePointJsonAsync(roleAssignmentsUrl, cancellationToken))
				{
					yield return new SpLibraryObjectAcl
					{
						ObjectId = item.ItemId,
						IsFolder = item.IsFolder,
						InheritsFromParent = false,
						Permissions = SharePointRoleAssignmentParser.Parse(details.RootElement, item.ItemId)
					};
				}
			}

			// A null or blank next link ends the while loop.
			nextLink = SharePointRoleAssignmentParser.ReadNextLink(page.RootElement)!;
		}
	}
}

	
	public async IAsyncEnumerable<SpListItem> EnumerateListItemsAsync(
		string listId,
		[EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		var webId = await ResolveWebIdForListAsync(listId, cancellationToken);
		var page = await _graph.Sites[webId].Lists[listId].Items.GetAsync(cfg =>
		{
			cfg.QueryParameters.Expand = ["fields", "driveItem"];
			cfg.QueryParameters.Top = 200;
		}, cancellationToken);

		while (page?.Value is not null)
		{
			foreach (var item in page.Value)
			{
				// Items without an Id are skipped.
				if (item.Id is null) continue;

				yield return new SpListItem
				{
					Id = item.Id,
					ListId = listId,
					FieldValues = BuildGraphFieldValues(item),
					DriveItemId = item.DriveItem?.Id
				};
			}

			if (page.OdataNextLink is not null)
			{
				page = await _graph.Sites[webId].Lists[listId].Items
					.WithUrl(page.OdataNextLink)
					.GetAsync(cancellationToken: cancellationToken);
			}
			else
			{
				// The loop also ends if a page or its Value comes back null.
				break;
			}
		}
	}

}
