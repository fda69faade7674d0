// Stand-in, not a SharePoint server: the data model of the one demo site that the SharePoint
// stand-in serves (read from site.json). The CSOM replacement gets this whole model as JSON from
// ProcessQuery; the Graph and /_api routes read the same objects. This one file is compiled into
// both stubs/SharePointServer and stubs/SharePointClient, so its types are internal.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Portal.SharePoint.Migrate.Stubs.SharePointServer;

/// <summary>One site collection: its root web (with subwebs), users, groups and role definitions.</summary>
internal sealed class SiteData
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public required WebData RootWeb { get; set; }
    /// <summary>Site users; PrincipalType 1 is a user, 4 a security group.</summary>
    public List<UserData> Users { get; set; } = [];
    /// <summary>SharePoint groups (PrincipalType 8).</summary>
    public List<GroupData> Groups { get; set; } = [];
    public List<RoleDefinitionData> RoleDefinitions { get; set; } = [];

    public static SiteData Load(string path)
        => JsonSerializer.Deserialize<SiteData>(System.IO.File.ReadAllText(path), Json)
           ?? throw new InvalidDataException($"Empty site file: {path}");

    /// <summary>Every web, root first, parents before children.</summary>
    public IEnumerable<WebData> AllWebs()
    {
        var stack = new Stack<WebData>([RootWeb]);
        while (stack.Count > 0)
        {
            var web = stack.Pop();
            yield return web;
            for (var i = web.Webs.Count - 1; i >= 0; i--)
                stack.Push(web.Webs[i]);
        }
    }

    public WebData? FindWeb(Guid id) => AllWebs().FirstOrDefault(web => web.Id == id);

    public ListData? FindList(Guid id) => AllWebs().SelectMany(web => web.Lists).FirstOrDefault(list => list.Id == id);

    /// <summary>The parent of a web, or null for the root web.</summary>
    public WebData? ParentOf(WebData web) => AllWebs().FirstOrDefault(parent => parent.Webs.Contains(web));

    public UserData? FindUser(int id) => Users.FirstOrDefault(user => user.Id == id);

    /// <summary>A user or a SharePoint group by principal id.</summary>
    public (UserData? User, GroupData? Group) FindPrincipal(int id)
        => (FindUser(id), Groups.FirstOrDefault(group => group.Id == id));

    /// <summary>
    /// The bytes stored under a server-relative URL: a file's current version, an earlier version
    /// ("{web}/_vti_history/{versionId}/{file path}") or an item attachment
    /// ("{list}/Attachments/{itemId}/{fileName}"). Comparison ignores case.
    /// </summary>
    public string? FindContent(string serverRelativeUrl)
    {
        var url = Uri.UnescapeDataString(serverRelativeUrl).TrimEnd('/');
        foreach (var web in AllWebs())
        {
            foreach (var list in web.Lists)
            {
                foreach (var item in list.Items)
                {
                    if (item.Versions.Count > 0 && Same(item.ServerRelativeUrl(list), url))
                        return item.Versions[^1].Content;
                    foreach (var version in item.Versions)
                        if (Same(version.ServerRelativeUrl(web, list, item), url))
                            return version.Content;
                    foreach (var attachment in item.Attachments)
                        if (Same(attachment.ServerRelativeUrl(list, item), url))
                            return attachment.Content;
                }
            }
        }
        return null;
    }

    private static bool Same(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}

internal sealed class UserData
{
    public int Id { get; set; }
    /// <summary>Claims login, e.g. "i:0#.w|demo\ivanov".</summary>
    public required string LoginName { get; set; }
    public required string Title { get; set; }
    public string? Email { get; set; }
    public int PrincipalType { get; set; } = 1;
}

internal sealed class GroupData
{
    public int Id { get; set; }
    public required string Title { get; set; }
    public string? Description { get; set; }
    /// <summary>Ids of the users in the group.</summary>
    public List<int> MemberIds { get; set; } = [];
}

internal sealed class RoleDefinitionData
{
    public int Id { get; set; }
    public required string Name { get; set; }
    /// <summary>1 guest (limited access), 2 reader, 3 contributor, 4 web designer, 5 administrator, 6 editor.</summary>
    public int RoleTypeKind { get; set; }
}

internal sealed class RoleAssignmentData
{
    public int PrincipalId { get; set; }
    public List<int> RoleDefinitionIds { get; set; } = [];
}

internal sealed class WebData
{
    public Guid Id { get; set; }
    public required string Title { get; set; }
    /// <summary>Server-relative URL, e.g. "/sites/demo" or "/sites/demo/projects".</summary>
    public required string ServerRelativeUrl { get; set; }
    public string? Description { get; set; }
    /// <summary>Whether the web's current navigation inherits from its parent web.</summary>
    public bool NavigationInheritsFromParent { get; set; }
    /// <summary>Null means the web inherits its parent's role assignments.</summary>
    public List<RoleAssignmentData>? RoleAssignments { get; set; }
    public List<ListData> Lists { get; set; } = [];
    public List<WebData> Webs { get; set; } = [];
}

internal sealed class ListData
{
    public Guid Id { get; set; }
    public required string Title { get; set; }
    /// <summary>Server-relative URL of the root folder, e.g. "/sites/demo/Lists/Tasks".</summary>
    public required string RootFolderUrl { get; set; }
    /// <summary>100 custom list, 101 document library.</summary>
    public int BaseTemplate { get; set; } = 100;
    public string? Description { get; set; }
    /// <summary>Null means the list inherits its web's role assignments.</summary>
    public List<RoleAssignmentData>? RoleAssignments { get; set; }
    public List<FieldData> Fields { get; set; } = [];
    public List<ViewData> Views { get; set; } = [];
    public List<ItemData> Items { get; set; } = [];
    /// <summary>UniqueId of the list's root folder.</summary>
    public Guid RootFolderId { get; set; }
}

internal sealed class FieldData
{
    public Guid Id { get; set; }
    public required string InternalName { get; set; }
    public required string Title { get; set; }
    /// <summary>Text, Note, Choice, MultiChoice, Number, DateTime, Boolean, Lookup, LookupMulti, User, UserMulti, URL, Calculated, Counter…</summary>
    public required string TypeAsString { get; set; }
    public bool Required { get; set; }
    public bool Hidden { get; set; }
    public bool ReadOnly { get; set; }
    public List<string>? Choices { get; set; }
    public bool RichText { get; set; }
    /// <summary>Lookup target list and the target column shown as the lookup value.</summary>
    public Guid? LookupListId { get; set; }
    public string? LookupField { get; set; }
    public bool AllowMultipleValues { get; set; }
    public string? Formula { get; set; }
    /// <summary>Calculated output type: Text, Number, DateTime, Boolean.</summary>
    public string? OutputType { get; set; }
    /// <summary>DateTime columns: "DateOnly", or null/"DateTime" for date and time.</summary>
    public string? DisplayFormat { get; set; }
}

internal sealed class ViewData
{
    public Guid Id { get; set; }
    public required string Title { get; set; }
    public bool DefaultView { get; set; }
    public bool Hidden { get; set; }
    public bool PersonalView { get; set; }
    public string? ViewQuery { get; set; }
    public uint RowLimit { get; set; } = 30;
    public string ViewType { get; set; } = "HTML";
    public string? ServerRelativeUrl { get; set; }
    public List<string> ViewFields { get; set; } = [];
}

/// <summary>
/// A list item. In a library an item is a folder (IsFolder) or a file (Versions, the last one
/// current); Name is its leaf name and Folder its parent folder path below the root folder ("" at
/// the top, "A/B" deeper).
/// </summary>
internal sealed class ItemData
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
    /// <summary>
    /// Column values by internal name. Lookup and User columns hold the target item id or user id
    /// (an array for the Multi types); URL holds {"url","description"}.
    /// </summary>
    public Dictionary<string, JsonElement> Fields { get; set; } = [];
    public List<AttachmentData> Attachments { get; set; } = [];
    public List<VersionData> Versions { get; set; } = [];
    /// <summary>Null means the item inherits its list's (or folder's) role assignments.</summary>
    public List<RoleAssignmentData>? RoleAssignments { get; set; }

    /// <summary>Path below the list root, e.g. "Договоры/Договор-001.txt"; the item id for list items.</summary>
    public string LeafPath => string.IsNullOrEmpty(Folder) ? Name ?? Id.ToString() : $"{Folder}/{Name ?? Id.ToString()}";

    public string ServerRelativeUrl(ListData list) => $"{list.RootFolderUrl}/{LeafPath}";
}

internal sealed class AttachmentData
{
    public required string FileName { get; set; }
    public string Content { get; set; } = "";

    public string ServerRelativeUrl(ListData list, ItemData item) => $"{list.RootFolderUrl}/Attachments/{item.Id}/{FileName}";
}

internal sealed class VersionData
{
    /// <summary>SharePoint-style version id: 512 per major version (512 = 1.0, 513 = 1.1, 1024 = 2.0).</summary>
    public int Id { get; set; }
    public required string Label { get; set; }
    public DateTime Created { get; set; }
    public int CreatedById { get; set; }
    public string? Comment { get; set; }
    public string Content { get; set; } = "";

    /// <summary>"{web}/_vti_history/{Id}/{file path below the web}".</summary>
    public string ServerRelativeUrl(WebData web, ListData list, ItemData item)
        => $"{web.ServerRelativeUrl}/_vti_history/{Id}/{item.ServerRelativeUrl(list)[(web.ServerRelativeUrl.Length + 1)..]}";
}
