/*
 * Maps Graph identity sets to permission records and walks a site's subsites depth-first, yielding
 * each one as a web record. The child walk recurses once per subsite and shares one set of
 * normalized ids across all levels, so a site reached twice is yielded only once.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Azure.Identity;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Mapping;
using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Graph;

public sealed partial class GraphSharePointSource : ISharePointSource, IFileVersionSource, IAsyncDisposable
{
    // -------- Permission mapping --------

    private static SpPermission? MapGraphIdentity(SharePointIdentitySet? identity, string resourceId, SpPermissionResourceKind resourceKind, string level)
    {
        // The checks run user, then site group, then directory group, and the first match wins.
        // The login falls back from display name to id to the resource id.
        if (identity?.User is { } u)
        {
            return new SpPermission { ResourceKind = resourceKind, ResourceId = resourceId, PrincipalType = "user", PrincipalKind = SpPrincipalKind.User,
                PrincipalLogin = u.DisplayName ?? u.Id ?? resourceId, PrincipalDisplayName = u.DisplayName, PermissionLevel = level };
        }
        if (identity?.SiteGroup is { } sg)
        {
            return new SpPermission { ResourceKind = resourceKind, ResourceId = resourceId, PrincipalType = "group", PrincipalKind = SpPrincipalKind.SharePointGroup,
                PrincipalLogin = sg.DisplayName ?? sg.Id ?? resourceId, PrincipalDisplayName = sg.DisplayName, PermissionLevel = level };
        }
        if (identity?.Group is { } g)
        {
            return new SpPermission { ResourceKind = resourceKind, ResourceId = resourceId, PrincipalType = "group", PrincipalKind = SpPrincipalKind.ActiveDirectoryGroup,
                PrincipalLogin = g.DisplayName ?? g.Id ?? resourceId, PrincipalDisplayName = g.DisplayName, PermissionLevel = level };
        }
        // This is reached when the identity is null or carries none of the three principal kinds.
        return null;
    }

    private async IAsyncEnumerable<SpWeb> EnumerateChildWebsAsync(SpWeb parent, HashSet<string> seen, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var sites = await _graph.Sites[parent.Id].Sites.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        if (sites?.Value == null) yield break;

        foreach (var subSite in sites.Value)
        {
            // Adding the normalized id both tests and marks it. A false result means this walk
            // already yielded the site, so the site and its subtree are skipped.
            if (subSite.Id == null || !seen.Add(SharePointId.Normalize(subSite.Id))) continue;

            var web = new SpWeb
            {
                Id = subSite.Id,
                Title = subSite.DisplayName ?? subSite.Name ?? subSite.Id,
                Url = subSite.WebUrl ?? string.Empty,
                ParentId = parent.Id,
                Description = subSite.Description
            };

            // Each web is yielded before its descendants. For example, if the parent has children
            // B and C, and B has a child D, the order is B, D, C.
            yield return web;

            // The new web is passed as the parent, so each descendant gets this subsite's id as
            // its ParentId.
            await foreach (var descendant in EnumerateChildWebsAsync(web, seen, cancellationToken).ConfigureAwait(false))
                yield return descendant;
        }
    }
}
