// Stand-in, not the vendor's client library: the site as the SharePoint stand-in returns it from
// ProcessQuery (the site model of stubs/SharePointServer/SiteData.cs, linked into this project),
// with the look-ups the object model needs.
namespace Microsoft.SharePoint.Client;

internal sealed class SiteSnapshot(SiteData site, Uri baseUri)
{
    public SiteData Site { get; } = site;

    public string Absolute(string serverRelativeUrl) => new Uri(baseUri, serverRelativeUrl).ToString().TrimEnd('/');

    public WebData Web(Guid id) => Site.FindWeb(id) ?? throw new ServerException($"Web {id} not found.");

    /// <summary>The web at a server-relative URL; the deepest web whose URL starts the path.</summary>
    public WebData WebAt(string serverRelativeUrl)
    {
        var path = Uri.UnescapeDataString(serverRelativeUrl).TrimEnd('/');
        return Site.AllWebs()
            .Where(web => path.Equals(web.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(web.ServerRelativeUrl + "/", StringComparison.OrdinalIgnoreCase))
            .MaxBy(web => web.ServerRelativeUrl.Length)
            ?? throw new ServerException($"No web at {serverRelativeUrl}.");
    }

    public ListData List(Guid id) => Site.FindList(id) ?? throw new ServerException($"List {id} does not exist.");

    public WebData WebOf(ListData list) => Site.AllWebs().First(web => web.Lists.Contains(list));

    public ItemData Item(ListData list, int id) => list.Items.FirstOrDefault(item => item.Id == id)
        ?? throw new ServerException($"Item {id} does not exist in list {list.Title}.");

    /// <summary>The file item at a server-relative URL.</summary>
    public (ListData List, ItemData Item) FileAt(string serverRelativeUrl)
    {
        var path = Uri.UnescapeDataString(serverRelativeUrl).TrimEnd('/');
        foreach (var list in Site.AllWebs().SelectMany(web => web.Lists))
            foreach (var item in list.Items)
                if (!item.IsFolder && item.Versions.Count > 0
                    && string.Equals(item.ServerRelativeUrl(list), path, StringComparison.OrdinalIgnoreCase))
                    return (list, item);
        throw new ServerException($"File Not Found: {serverRelativeUrl}");
    }

    public static string FolderUrl(ListData list, string folder)
        => folder.Length == 0 ? list.RootFolderUrl : $"{list.RootFolderUrl}/{folder}";

    public IReadOnlyList<RoleAssignmentData> EffectiveAssignments(WebData web)
        => web.RoleAssignments ?? (Site.ParentOf(web) is { } parent ? EffectiveAssignments(parent) : []);

    public IReadOnlyList<RoleAssignmentData> EffectiveAssignments(ListData list)
        => list.RoleAssignments ?? EffectiveAssignments(WebOf(list));

    /// <summary>An item's own assignments, else those of the nearest folder above it, else the list's.</summary>
    public IReadOnlyList<RoleAssignmentData> EffectiveAssignments(ListData list, ItemData item)
    {
        if (item.RoleAssignments is not null)
            return item.RoleAssignments;
        var parent = list.Items.FirstOrDefault(other => other.IsFolder && other.LeafPath == item.Folder && item.Folder.Length > 0);
        return parent is null ? EffectiveAssignments(list) : EffectiveAssignments(list, parent);
    }
}
