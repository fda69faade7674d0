using System.Runtime.CompilerServices;
using Azure.Core;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Mapping;
using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Graph;

/// <summary>
/// Enumerates a SharePoint site through Microsoft Graph: the web tree,
/// draft-inclusive list items and document libraries. Implements
/// <see cref="ISharePointSource"/>, the same contract as the on-premises source —
/// the import engine only sees Core models.
/// </summary>
public sealed partial class GraphSharePointSource : ISharePointSource, IFileVersionSource, IAsyncDisposable
{
    /// <summary>
    /// Enumerates the root web and all sub-webs, recursively:
    /// root first, each web followed by its sub-webs (<c>ParentId</c> is set on all but the root).
    /// </summary>
    public async IAsyncEnumerable<SpWeb> EnumerateWebsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var root = await GetRootWebAsync(cancellationToken);
        // The set is seeded with the root's normalized id and compares ignoring case, so the root
        // counts as already seen when child enumeration receives the same set.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { SharePointId.Normalize(root.Id) };
        yield return root;

        // The root is yielded before any child web is requested, so a consumer that cancels early
        // has still received it.
        await foreach (var child in EnumerateChildWebsAsync(root, seen, cancellationToken))
            yield return child;
    }
}
