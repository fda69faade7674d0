/*
 * Reads list views and site-level permissions for migration. Views come from SharePoint REST: the
 * list's web URL is resolved, then its views endpoint with expanded ViewFields is fetched as JSON.
 * Each view element becomes an SpListView, and missing or wrongly typed properties fall back to
 * null, false, 0 or empty. Web permissions come from the Graph site permissions collection, and
 * each entry is expanded through MapGraphPermission as a Site resource.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Sites.Item.Lists.Item.Items.Item.Versions;
using Microsoft.Kiota.Abstractions;
using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Graph;

/// <summary>
/// ISharePointSource implementation that enumerates sites/drives via Microsoft Graph.
/// Implements <see cref="IFileVersionSource"/> additively for version-history migration.
/// </summary>
public sealed partial class GraphSharePointSource : ISharePointSource, IFileVersionSource, IAsyncDisposable
{
    /// <summary>
    /// Graph gives no list views, so they are read through SharePoint REST under the list's web,
    /// with the names of their columns.
    /// </summary>
    public async IAsyncEnumerable<SpListView> EnumerateViewsAsync(
        string listId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The list's own web is resolved first so the views request goes to the web that holds the
        // list.
        var webUrl = await ResolveWebUrlForListAsync(listId, cancellationToken);
        // TrimEnd keeps a resolved URL ending in '/' from producing a double slash before _api.
        var url = $"{webUrl.TrimEnd('/')}/_api/web/lists(guid'{NormalizeListGuid(listId)}')/views?$expand=ViewFields";
        using var doc = await GetSharePointJsonAsync(url, cancellationToken);
        // A response without "value" ends the sequence with no views instead of failing.
        if (!doc.RootElement.TryGetProperty("value", out var views))
        {
            yield break;
        }

        foreach (var view in views.EnumerateArray())
        {
            // The document is already loaded, so this per-view check is the only point where
            // cancellation takes effect.
            cancellationToken.ThrowIfCancellationRequested();
            yield return new SpListView
            {
                Id = Text(view, "Id") ?? string.Empty,
                ListId = listId,
                Title = Text(view, "Title") ?? string.Empty,
                IsDefault = Flag(view, "DefaultView"),
                IsHidden = Flag(view, "Hidden"),
                IsPersonal = Flag(view, "PersonalView"),
                ViewType = Text(view, "ViewType"),
                ServerRelativeUrl = Text(view, "ServerRelativeUrl"),
                RowLimit = view.TryGetProperty("RowLimit", out var rowLimit) && rowLimit.TryGetInt32(out var limit) ? limit : 0,
                QueryXml = Text(view, "ViewQuery"),
                // Expanded ViewFields carry the column names in Items.
                FieldNames = view.TryGetProperty("ViewFields", out var fields) && fields.TryGetProperty("Items", out var names)
                    ? names.EnumerateArray().Select(name => name.GetString() ?? string.Empty).ToList()
                    : []
            };
        }

        // Returns null for both a missing and a non-string property, so a JSON null Title ends up
        // as an empty string.
        static string? Text(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        // Only a JSON true counts, so a missing flag or the string "true" gives false.
        static bool Flag(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
    }

    public async IAsyncEnumerable<SpPermission> EnumerateWebPermissionsAsync(
        string webId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var response = await _graph.Sites[webId].Permissions.GetAsync(cancellationToken: cancellationToken);
        // A null response or null Value yields no permissions.
        if (response?.Value == null)
        {
            yield break;
        }

        foreach (var permission in response.Value)
        {
            // One Graph permission can map to several entries, so each mapped result is yielded in
            // turn.
            foreach (var mapped in MapGraphPermission(permission, webId, SpPermissionResourceKind.Site))
            {
                yield return mapped;
            }
        }
    }
}
