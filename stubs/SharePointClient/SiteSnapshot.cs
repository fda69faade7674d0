// Stand-in, not the vendor's client library: the site content as the SharePoint stand-in returns it
// from ProcessQuery (the JSON of stubs/SharePointServer/site.json), with the look-ups the object
// model needs.
using System.Text.Json;

namespace Microsoft.SharePoint.Client;

internal sealed class SiteSnapshot(SiteDto site, Uri baseUri)
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public SiteDto Site { get; } = site;

    public string Absolute(string serverRelativeUrl) => new Uri(baseUri, serverRelativeUrl).ToString().TrimEnd('/');

    public IEnumerable<WebDto> AllWebs()
    {
        var stack = new Stack<WebDto>([Site.RootWeb]);
        while (stack.Count > 0)
        {
            var web = stack.Pop();
            yield return web;
            foreach (var child in web.Webs)
                stack.Push(child);
        }
    }

    public WebDto Web(Guid id) => AllWebs().FirstOrDefault(web => web.Id == id)
        ?? throw new ServerException($"Web {id} not found.");

    /// <summary>The web at a server-relative URL; the deepest web whose URL starts the path.</summary>
    public WebDto WebAt(string serverRelativeUrl)
    {
        var path = Uri.UnescapeDataString(serverRelativeUrl).TrimEnd('/');
        return AllWebs()
            .Where(web => path.Equals(web.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(web.ServerRelativeUrl + "/", StringComparison.OrdinalIgnoreCase))
            .MaxBy(web => web.ServerRelativeUrl.Length)
            ?? throw new ServerException($"No web at {serverRelativeUrl}.");
    }

    public WebDto? ParentOf(WebDto web) => AllWebs().FirstOrDefault(parent => parent.Webs.Contains(web));

    public ListDto List(Guid id) => AllWebs().SelectMany(web => web.Lists).FirstOrDefault(list => list.Id == id)
        ?? throw new ServerException($"List {id} does not exist.");

    public WebDto WebOf(ListDto list) => AllWebs().First(web => web.Lists.Contains(list));

    public ItemDto Item(ListDto list, int id) => list.Items.FirstOrDefault(item => item.Id == id)
        ?? throw new ServerException($"Item {id} does not exist in list {list.Title}.");

    /// <summary>The file item at a server-relative URL.</summary>
    public (ListDto List, ItemDto Item) FileAt(string serverRelativeUrl)
    {
        var path = Uri.UnescapeDataString(serverRelativeUrl).TrimEnd('/');
        foreach (var list in AllWebs().SelectMany(web => web.Lists))
            foreach (var item in list.Items)
                if (!item.IsFolder && item.Versions.Count > 0
                    && string.Equals(ItemUrl(list, item), path, StringComparison.OrdinalIgnoreCase))
                    return (list, item);
        throw new ServerException($"File Not Found: {serverRelativeUrl}");
    }

    public static string FolderUrl(ListDto list, string folder)
        => folder.Length == 0 ? list.RootFolderUrl : $"{list.RootFolderUrl}/{folder}";

    public static string ItemUrl(ListDto list, ItemDto item)
        => $"{FolderUrl(list, item.Folder)}/{item.Name ?? item.Id.ToString()}";

    public static string FolderPath(ItemDto folder)
        => folder.Folder.Length == 0 ? folder.Name ?? "" : $"{folder.Folder}/{folder.Name}";

    public static string VersionUrl(WebDto web, ListDto list, ItemDto item, VersionDto version)
        => $"{web.ServerRelativeUrl}/_vti_history/{version.Id}/{ItemUrl(list, item)[(web.ServerRelativeUrl.Length + 1)..]}";

    public IReadOnlyList<RoleAssignmentDto> EffectiveAssignments(WebDto web)
        => web.RoleAssignments ?? (ParentOf(web) is { } parent ? EffectiveAssignments(parent) : []);

    public IReadOnlyList<RoleAssignmentDto> EffectiveAssignments(ListDto list)
        => list.RoleAssignments ?? EffectiveAssignments(WebOf(list));

    /// <summary>An item's own assignments, else those of the nearest folder above it, else the list's.</summary>
    public IReadOnlyList<RoleAssignmentDto> EffectiveAssignments(ListDto list, ItemDto item)
    {
        if (item.RoleAssignments is not null)
            return item.RoleAssignments;
        var parent = list.Items.FirstOrDefault(other => other.IsFolder && FolderPath(other) == item.Folder && item.Folder.Length > 0);
        return parent is null ? EffectiveAssignments(list) : EffectiveAssignments(list, parent);
    }

    public UserDto? User(int id) => Site.Users.FirstOrDefault(user => user.Id == id);
}

internal sealed class SiteDto
{
    public required WebDto RootWeb { get; set; }
    public List<UserDto> Users { get; set; } = [];
    public List<GroupDto> Groups { get; set; } = [];
    public List<RoleDefinitionDto> RoleDefinitions { get; set; } = [];
}

internal sealed class UserDto
{
    public int Id { get; set; }
    public string LoginName { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Email { get; set; }
    public int PrincipalType { get; set; } = 1;
}

internal sealed class GroupDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public List<int> MemberIds { get; set; } = [];
}

internal sealed class RoleDefinitionDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

internal sealed class RoleAssignmentDto
{
    public int PrincipalId { get; set; }
    public List<int> RoleDefinitionIds { get; set; } = [];
}

internal sealed class WebDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = "";
    public string ServerRelativeUrl { get; set; } = "";
    public string? Description { get; set; }
    public bool NavigationInheritsFromParent { get; set; }
    public List<RoleAssignmentDto>? RoleAssignments { get; set; }
    public List<ListDto> Lists { get; set; } = [];
    public List<WebDto> Webs { get; set; } = [];
}

internal sealed class ListDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = "";
    public string RootFolderUrl { get; set; } = "";
    public int BaseTemplate { get; set; }
    public string? Description { get; set; }
    public Guid RootFolderId { get; set; }
    public List<RoleAssignmentDto>? RoleAssignments { get; set; }
    public List<FieldDto> Fields { get; set; } = [];
    public List<ViewDto> Views { get; set; } = [];
    public List<ItemDto> Items { get; set; } = [];
}

internal sealed class FieldDto
{
    public Guid Id { get; set; }
    public string InternalName { get; set; } = "";
    public string Title { get; set; } = "";
    public string TypeAsString { get; set; } = "";
    public bool Required { get; set; }
    public bool Hidden { get; set; }
    public bool ReadOnly { get; set; }
    public string? DefaultValue { get; set; }
    public List<string>? Choices { get; set; }
    public bool RichText { get; set; }
    public Guid? LookupListId { get; set; }
    public string? LookupField { get; set; }
    public bool AllowMultipleValues { get; set; }
    public string? Formula { get; set; }
    public string? OutputType { get; set; }
}

internal sealed class ViewDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = "";
    public bool DefaultView { get; set; }
    public bool Hidden { get; set; }
    public bool PersonalView { get; set; }
    public string? ViewQuery { get; set; }
    public uint RowLimit { get; set; }
    public string ViewType { get; set; } = "HTML";
    public string? ServerRelativeUrl { get; set; }
    public List<string> ViewFields { get; set; } = [];
}

internal sealed class ItemDto
{
    public int Id { get; set; }
    public Guid UniqueId { get; set; }
    public string? Name { get; set; }
    public string Folder { get; set; } = "";
    public bool IsFolder { get; set; }
    public DateTime Created { get; set; }
    public DateTime Modified { get; set; }
    public int AuthorId { get; set; }
    public int EditorId { get; set; }
    public Dictionary<string, JsonElement> Fields { get; set; } = [];
    public List<AttachmentDto> Attachments { get; set; } = [];
    public List<VersionDto> Versions { get; set; } = [];
    public List<RoleAssignmentDto>? RoleAssignments { get; set; }
}

internal sealed class AttachmentDto
{
    public string FileName { get; set; } = "";
}

internal sealed class VersionDto
{
    public int Id { get; set; }
    public string Label { get; set; } = "";
    public DateTime Created { get; set; }
    public int CreatedById { get; set; }
    public string? Comment { get; set; }
    /// <summary>Read only for the version's size; the bytes are downloaded by URL.</summary>
    public string Content { get; set; } = "";
}
