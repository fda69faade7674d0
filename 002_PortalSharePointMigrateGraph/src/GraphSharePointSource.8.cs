using System.Runtime.CompilerServices;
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
    public async IAsyncEnumerable<SpListView> EnumerateViewsAsync(
        string listId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _ = listId;
        await Task.Yield();
        yield break;
    }

    /// <summary>
    /// Lists the permissions on the site whose Graph site id is webId, mapping each to migration
    /// permission records tagged with that id.
    /// </summary>
    public async IAsyncEnumerable<SpPermission> EnumerateWebPermissionsAsync(
        string webId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var response = await _graph.Sites[webId].Permissions.GetAsync(cancellationToken: cancellationToken);
        // A null response or null Value gives an empty sequence instead of an error.
        if (response?.Value == null)
        {
            yield break;
        }

        foreach (var permission in response.Value)
        {
            // One Graph permission can map to zero or several records.
            foreach (var mapped in MapGraphPermission(permission, webId, SpPermissionResourceKind.Site))
            {
                yield return mapped;
            }
        }
    }
}
