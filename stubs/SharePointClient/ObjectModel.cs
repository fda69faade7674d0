// Stand-in, not the vendor's client library: the CSOM object model members the on-premises source
// uses. Each object is a path into the site; its values are read from the site as the last
// ExecuteQuery received it, so they are available only after a query.
using System.Collections;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client;

public abstract class ClientObject
{
    private protected ClientObject(ClientRuntimeContext context) => Context = context;

    internal ClientRuntimeContext Context { get; }

    /// <summary>
    /// Every property reads from the whole-site snapshot taken by the last ExecuteQuery, so after
    /// any query has run, any object's values can be read without a Load call. CSOM instead throws
    /// PropertyOrFieldNotInitializedException for each property that was not requested in a Load.
    /// Here only the case where no query has run yet throws, and it throws a plain
    /// InvalidOperationException carrying that message.
    /// </summary>
    internal SiteSnapshot Site => Context.Snapshot ?? throw new InvalidOperationException(
        "The property or field has not been initialized. It has not been requested or the request has not been executed.");

    /// <summary>Run after a query for each loaded object; throws when the site does not hold it.</summary>
    internal virtual void Validate() { }
}

public abstract class ClientObjectCollection<T> : ClientObject, IEnumerable<T>
{
    private readonly Func<SiteSnapshot, IEnumerable<T>> _items;

    private protected ClientObjectCollection(ClientRuntimeContext context, Func<SiteSnapshot, IEnumerable<T>> items)
        : base(context) => _items = items;

    public int Count => _items(Site).Count();
    public IEnumerator<T> GetEnumerator() => _items(Site).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    internal override void Validate() => _ = _items(Site).ToList();
}

public abstract class SecurableObject : ClientObject
{
    private protected SecurableObject(ClientRuntimeContext context) : base(context) { }

    /// <summary>Own assignments; null when inheriting.</summary>
    private protected abstract IReadOnlyList<RoleAssignmentData>? Own(SiteSnapshot site);
    private protected abstract IReadOnlyList<RoleAssignmentData> Effective(SiteSnapshot site);

    public bool HasUniqueRoleAssignments => Own(Site) is not null;

    public RoleAssignmentCollection RoleAssignments => new(Context,
        site => Effective(site).Select(assignment => new RoleAssignment(Context, site, assignment)));
}

public sealed class Web : SecurableObject
{
    private readonly Func<SiteSnapshot, WebData> _locate;

    internal Web(ClientRuntimeContext context, Func<SiteSnapshot, WebData> locate) : base(context) => _locate = locate;

    internal WebData Locate(SiteSnapshot site) => _locate(site);
    private WebData Data => _locate(Site);

    public Guid Id => Data.Id;
    public string Title => Data.Title;
    /// <summary>Absolute URL of the web.</summary>
    public string Url => Site.Absolute(Data.ServerRelativeUrl);
    public string Description => Data.Description ?? "";

    public WebCollection Webs => new(Context, site => _locate(site).Webs
        .Select(child => child.Id)
        .Select(id => new Web(Context, snapshot => snapshot.Web(id))));

    public ListCollection Lists => new(Context, this);

    public GroupCollection SiteGroups => new(Context);

    public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        => new(Context, site => site.FileAt(serverRelativeUrl), _ => serverRelativeUrl);

    private protected override IReadOnlyList<RoleAssignmentData>? Own(SiteSnapshot site) => _locate(site).RoleAssignments;
    private protected override IReadOnlyList<RoleAssignmentData> Effective(SiteSnapshot site) => site.EffectiveAssignments(_locate(site));
    internal override void Validate() => _locate(Site);
}

public sealed class WebCollection : ClientObjectCollection<Web>
{
    internal WebCollection(ClientRuntimeContext context, Func<SiteSnapshot, IEnumerable<Web>> items) : base(context, items) { }
}

public sealed class ListCollection : ClientObjectCollection<List>
{
    private readonly Web _web;

    internal ListCollection(ClientRuntimeContext context, Web web)
        : base(context, site => web.Locate(site).Lists.Select(list => ById(context, web, list.Id))) => _web = web;

    /// <summary>A list of this web; a list of another web fails the query.</summary>
    public List GetById(Guid id) => ById(Context, _web, id);

    private static List ById(ClientRuntimeContext context, Web web, Guid id)
        => new(context, site => web.Locate(site).Lists.FirstOrDefault(list => list.Id == id)
            ?? throw new ServerException($"List {id} does not exist at site {web.Locate(site).ServerRelativeUrl}."));
}

public sealed class List : SecurableObject
{
    private readonly Func<SiteSnapshot, ListData> _locate;

    internal List(ClientRuntimeContext context, Func<SiteSnapshot, ListData> locate) : base(context) => _locate = locate;

    internal ListData Locate(SiteSnapshot site) => _locate(site);
    private ListData Data => _locate(Site);

    public Guid Id => Data.Id;
    public string Title => Data.Title;
    public int BaseTemplate => Data.BaseTemplate;
    public string Description => Data.Description ?? "";
    /// <summary>Every item, folders included.</summary>
    public int ItemCount => Data.Items.Count;

    public FieldCollection Fields => new(Context, site => _locate(site).Fields.Select(data => Field.Create(Context, data)));

    public Folder RootFolder => new(Context, site => (_locate(site), null));

    public ViewCollection Views => new(Context, site => _locate(site).Views.Select(view => new View(Context, view)));

    public ListItemCollection GetItems(CamlQuery query)
        => new(Context, this, query.ViewXml, query.ListItemCollectionPosition?.PagingInfo);

    public ListItem GetItemById(int id) => new(Context, site =>
    {
        var list = _locate(site);
        return (list, site.Item(list, id));
    });

    private protected override IReadOnlyList<RoleAssignmentData>? Own(SiteSnapshot site) => _locate(site).RoleAssignments;
    private protected override IReadOnlyList<RoleAssignmentData> Effective(SiteSnapshot site) => site.EffectiveAssignments(_locate(site));
    internal override void Validate() => _locate(Site);
}

public enum FileSystemObjectType
{
    File,
    Folder,
}

public sealed class ListItem : SecurableObject
{
    private readonly Func<SiteSnapshot, (ListData List, ItemData Item)> _locate;

    internal ListItem(ClientRuntimeContext context, Func<SiteSnapshot, (ListData List, ItemData Item)> locate)
        : base(context) => _locate = locate;

    public int Id => _locate(Site).Item.Id;

    public FileSystemObjectType FileSystemObjectType
        => _locate(Site).Item.IsFolder ? FileSystemObjectType.Folder : FileSystemObjectType.File;

    /// <summary>Column values by internal name, typed as CSOM returns them (lookup and user values, URL values, arrays).</summary>
    public IDictionary<string, object?> FieldValues => BuildValues(Site);

    /// <summary>
    /// A name missing from the values gives null here, whereas CSOM throws for a field that was not
    /// loaded into FieldValues. This indexer also has no setter, unlike the one on CSOM's ListItem.
    /// </summary>
    public object? this[string fieldName] => FieldValues.TryGetValue(fieldName, out var value) ? value : null;

    public AttachmentCollection AttachmentFiles => new(Context, site =>
    {
        var (list, item) = _locate(site);
        return item.Attachments.Select(attachment => new Attachment(Context, attachment.FileName,
            attachment.ServerRelativeUrl(list, item)));
    });

    private protected override IReadOnlyList<RoleAssignmentData>? Own(SiteSnapshot site) => _locate(site).Item.RoleAssignments;

    private protected override IReadOnlyList<RoleAssignmentData> Effective(SiteSnapshot site)
    {
        var (list, item) = _locate(site);
        return site.EffectiveAssignments(list, item);
    }

    internal override void Validate() => _locate(Site);

    private Dictionary<string, object?> BuildValues(SiteSnapshot site)
    {
        var (list, item) = _locate(site);
        var values = new Dictionary<string, object?>
        {
            ["ID"] = item.Id,
            ["Created"] = item.Created,
            ["Modified"] = item.Modified,
            ["Author"] = UserValue(site, item.AuthorId),
            ["Editor"] = UserValue(site, item.EditorId),
            ["FSObjType"] = item.IsFolder ? 1 : 0,
            ["UniqueId"] = item.UniqueId,
            ["FileRef"] = item.ServerRelativeUrl(list),
            ["FileDirRef"] = SiteSnapshot.FolderUrl(list, item.Folder),
            ["ContentType"] = item.IsFolder ? "Folder" : list.BaseTemplate == 101 ? "Document" : "Item"
        };
        if (list.BaseTemplate == 101)
            values["FileLeafRef"] = item.Name;
        else
            values["Attachments"] = item.Attachments.Count > 0;
        foreach (var field in list.Fields)
            if (item.Fields.TryGetValue(field.InternalName, out var raw))
                values[field.InternalName] = Convert(site, field, raw);
        return values;
    }

    private static object? Convert(SiteSnapshot site, FieldData field, JsonElement raw)
    {
        if (raw.ValueKind == JsonValueKind.Null)
            return null;
        return field.TypeAsString switch
        {
            "Lookup" => LookupValue(site, field, raw.GetInt32()),
            "LookupMulti" => raw.EnumerateArray().Select(id => LookupValue(site, field, id.GetInt32())).ToArray(),
            "User" => UserValue(site, raw.GetInt32()),
            "UserMulti" => raw.EnumerateArray().Select(id => UserValue(site, id.GetInt32())).ToArray(),
            "URL" => new FieldUrlValue
            {
                Url = raw.GetProperty("url").GetString() ?? "",
                Description = raw.TryGetProperty("description", out var description) ? description.GetString() ?? "" : ""
            },
            "DateTime" => raw.GetDateTime(),
            "MultiChoice" => raw.EnumerateArray().Select(choice => choice.GetString() ?? "").ToArray(),
            _ => Plain(raw)
        };
    }

    private static object? Plain(JsonElement raw) => raw.ValueKind switch
    {
        JsonValueKind.String => raw.GetString(),
        JsonValueKind.Number => raw.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Array => raw.EnumerateArray().Select(Plain).ToArray(),
        _ => raw.ToString()
    };

    private static FieldLookupValue LookupValue(SiteSnapshot site, FieldData field, int id)
    {
        var target = field.LookupListId is { } listId ? site.List(listId).Items.FirstOrDefault(item => item.Id == id) : null;
        var shown = target is not null && target.Fields.TryGetValue(field.LookupField ?? "Title", out var value) ? Plain(value)?.ToString() : null;
        return new FieldLookupValue { LookupId = id, LookupValue = shown ?? "" };
    }

    private static FieldUserValue UserValue(SiteSnapshot site, int id)
    {
        var user = site.Site.FindUser(id);
        return new FieldUserValue { LookupId = id, LookupValue = user?.Title ?? "", Email = user?.Email ?? "" };
    }
}

public sealed class ListItemCollection : ClientObjectCollection<ListItem>
{
    private readonly List _list;
    private readonly string? _viewXml;
    private readonly string? _pagingInfo;

    internal ListItemCollection(ClientRuntimeContext context, List list, string? viewXml, string? pagingInfo)
        : base(context, site => Page(context, list, viewXml, pagingInfo, site).Items)
    {
        _list = list;
        _viewXml = viewXml;
        _pagingInfo = pagingInfo;
    }

    /// <summary>Where the next page starts; null after the last page.</summary>
    public ListItemCollectionPosition? ListItemCollectionPosition => Page(Context, _list, _viewXml, _pagingInfo, Site).Next;

    /// <summary>
    /// Items ordered by id after the paging position, RowLimit at a time; Scope='RecursiveAll'
    /// includes the items inside folders.
    /// </summary>
    private static (IEnumerable<ListItem> Items, ListItemCollectionPosition? Next) Page(
        ClientRuntimeContext context, List list, string? viewXml, string? pagingInfo, SiteSnapshot site)
    {
        // Only the Scope attribute and RowLimit are read from the view XML, so the CAML Where,
        // OrderBy and ViewFields are ignored and every item comes back in id order, whereas CSOM
        // filters and sorts by them. Scope='Recursive' is treated like the default scope here,
        // while in CSOM it returns the files in all folders.
        var data = list.Locate(site);
        var view = viewXml ?? "";
        var recursive = Regex.IsMatch(view, "Scope=['\"]RecursiveAll['\"]", RegexOptions.IgnoreCase);
        var limitMatch = Regex.Match(view, @"<RowLimit[^>]*>\s*(\d+)\s*</RowLimit>", RegexOptions.IgnoreCase);
        var rowLimit = limitMatch.Success ? int.Parse(limitMatch.Groups[1].Value) : int.MaxValue;
        var afterMatch = Regex.Match(pagingInfo ?? "", @"p_ID=(\d+)");
        var after = afterMatch.Success ? int.Parse(afterMatch.Groups[1].Value) : 0;
        var rows = data.Items
            .Where(item => recursive || item.Folder.Length == 0)
            .Where(item => item.Id > after)
            .OrderBy(item => item.Id)
            .ToList();
        var page = rows.Take(rowLimit).ToList();
        var next = rows.Count > page.Count
            ? new ListItemCollectionPosition { PagingInfo = $"Paged=TRUE&p_ID={page[^1].Id}" }
            : null;
        var listId = data.Id;
        return (page.Select(item => item.Id).Select(id => new ListItem(context, snapshot =>
        {
            var owner = snapshot.List(listId);
            return (owner, snapshot.Item(owner, id));
        })).ToList(), next);
    }
}

public sealed class ListItemCollectionPosition
{
    public string PagingInfo { get; set; } = "";
}

public sealed class CamlQuery
{
    public string ViewXml { get; set; } = "";
    public ListItemCollectionPosition? ListItemCollectionPosition { get; set; }

    public static CamlQuery CreateAllItemsQuery() => new() { ViewXml = "<View Scope='RecursiveAll'><Query></Query></View>" };
}

public sealed class Attachment : ClientObject
{
    internal Attachment(ClientRuntimeContext context, string fileName, string serverRelativeUrl) : base(context)
    {
        FileName = fileName;
        ServerRelativeUrl = serverRelativeUrl;
    }

    public string FileName { get; }
    public string ServerRelativeUrl { get; }
}

public sealed class AttachmentCollection : ClientObjectCollection<Attachment>
{
    internal AttachmentCollection(ClientRuntimeContext context, Func<SiteSnapshot, IEnumerable<Attachment>> items) : base(context, items) { }
}

public enum FieldType
{
    Invalid,
    Counter,
    Text,
    Note,
    Number,
    Currency,
    DateTime,
    Boolean,
    Choice,
    MultiChoice,
    Lookup,
    User,
    URL,
    Calculated,
    Computed,
    Attachments,
    File,
}

public class Field : ClientObject
{
    private protected readonly FieldData Data;

    private protected Field(ClientRuntimeContext context, FieldData data) : base(context) => Data = data;

    public Guid Id => Data.Id;
    public string InternalName => Data.InternalName;
    public string Title => Data.Title;
    public string TypeAsString => Data.TypeAsString;
    /// <summary>LookupMulti and UserMulti are of kind Lookup and User; unknown types are Invalid.</summary>
    public FieldType FieldTypeKind => Enum.TryParse<FieldType>(
        Data.TypeAsString switch { "LookupMulti" => "Lookup", "UserMulti" => "User", var type => type },
        out var kind) ? kind : FieldType.Invalid;
    public bool Required => Data.Required;
    public bool Hidden => Data.Hidden;
    public bool ReadOnlyField => Data.ReadOnly;

    /// <summary>
    /// Only ID, Name, DisplayName, Type, List and Mult are written, so this XML lacks the other
    /// attributes and child elements that CSOM's schema carries, such as Required, Hidden or the
    /// CHOICES of a choice column.
    /// </summary>
    public string SchemaXml => new XElement("Field",
        new XAttribute("ID", $"{{{Data.Id}}}"),
        new XAttribute("Name", Data.InternalName),
        new XAttribute("DisplayName", Data.Title),
        new XAttribute("Type", Data.TypeAsString),
        Data.LookupListId is { } list ? new XAttribute("List", $"{{{list}}}") : null,
        Data.AllowMultipleValues ? new XAttribute("Mult", "TRUE") : null).ToString();

    internal static Field Create(ClientRuntimeContext context, FieldData data) => data.TypeAsString switch
    {
        "Calculated" => new FieldCalculated(context, data),
        "Lookup" or "LookupMulti" => new FieldLookup(context, data),
        "Choice" => new FieldChoice(context, data),
        "MultiChoice" => new FieldMultiChoice(context, data),
        "Note" => new FieldMultiLineText(context, data),
        _ => new Field(context, data)
    };
}

public sealed class FieldCalculated : Field
{
    internal FieldCalculated(ClientRuntimeContext context, FieldData data) : base(context, data) { }

    public FieldType OutputType => Enum.TryParse<FieldType>(Data.OutputType, out var type) ? type : FieldType.Text;
    public string Formula => Data.Formula ?? "";
}

public sealed class FieldLookup : Field
{
    internal FieldLookup(ClientRuntimeContext context, FieldData data) : base(context, data) { }

    /// <summary>The target list id in braces.</summary>
    public string LookupList => Data.LookupListId is { } list ? $"{{{list}}}" : "";
    public bool AllowMultipleValues => Data.AllowMultipleValues || Data.TypeAsString == "LookupMulti";
}

public class FieldMultiChoice : Field
{
    internal FieldMultiChoice(ClientRuntimeContext context, FieldData data) : base(context, data) { }

    public string[] Choices => [.. Data.Choices ?? []];
}

public sealed class FieldChoice : FieldMultiChoice
{
    internal FieldChoice(ClientRuntimeContext context, FieldData data) : base(context, data) { }
}

public sealed class FieldMultiLineText : Field
{
    internal FieldMultiLineText(ClientRuntimeContext context, FieldData data) : base(context, data) { }

    public bool RichText => Data.RichText;
}

public sealed class FieldCollection : ClientObjectCollection<Field>
{
    internal FieldCollection(ClientRuntimeContext context, Func<SiteSnapshot, IEnumerable<Field>> items) : base(context, items) { }
}

public class FieldLookupValue
{
    public int LookupId { get; set; }
    public string LookupValue { get; set; } = "";
}

public sealed class FieldUserValue : FieldLookupValue
{
    public string Email { get; set; } = "";
}

public sealed class FieldUrlValue
{
    public string Url { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>A folder of a list; the root folder has no item behind it.</summary>
public sealed class Folder : ClientObject
{
    private readonly Func<SiteSnapshot, (ListData List, ItemData? Item)> _locate;

    internal Folder(ClientRuntimeContext context, Func<SiteSnapshot, (ListData List, ItemData? Item)> locate)
        : base(context) => _locate = locate;

    private string Path(SiteSnapshot site)
        => _locate(site).Item is { } item ? item.LeafPath : "";

    public string Name => _locate(Site) is var (list, item) && item is not null
        ? item.Name ?? ""
        : list.RootFolderUrl[(list.RootFolderUrl.LastIndexOf('/') + 1)..];

    public string ServerRelativeUrl => SiteSnapshot.FolderUrl(_locate(Site).List, Path(Site));

    public Guid UniqueId => _locate(Site) is var (list, item) && item is not null ? item.UniqueId : list.RootFolderId;

    public FileCollection Files => new(Context, site =>
    {
        var (list, _) = _locate(site);
        var path = Path(site);
        return list.Items.Where(item => !item.IsFolder && item.Folder == path)
            .Select(item => ItemRef(list.Id, item.Id))
            .Select(locate => new File(Context, locate, snapshot =>
            {
                var (owner, file) = locate(snapshot);
                return file.ServerRelativeUrl(owner);
            }));
    });

    public FolderCollection Folders => new(Context, site =>
    {
        var (list, _) = _locate(site);
        var path = Path(site);
        return list.Items.Where(item => item.IsFolder && item.Folder == path)
            .Select(item => ItemRef(list.Id, item.Id))
            .Select(locate => new Folder(Context, snapshot => locate(snapshot)));
    });

    internal override void Validate() => _locate(Site);

    private static Func<SiteSnapshot, (ListData, ItemData)> ItemRef(Guid listId, int itemId) => snapshot =>
    {
        var list = snapshot.List(listId);
        return (list, snapshot.Item(list, itemId));
    };
}

public sealed class FolderCollection : ClientObjectCollection<Folder>
{
    internal FolderCollection(ClientRuntimeContext context, Func<SiteSnapshot, IEnumerable<Folder>> items) : base(context, items) { }
}

public sealed class File : ClientObject
{
    private readonly Func<SiteSnapshot, (ListData List, ItemData Item)> _locate;
    private readonly Func<SiteSnapshot, string> _url;

    internal File(ClientRuntimeContext context, Func<SiteSnapshot, (ListData List, ItemData Item)> locate, Func<SiteSnapshot, string> url)
        : base(context)
    {
        _locate = locate;
        _url = url;
    }

    public Guid UniqueId => _locate(Site).Item.UniqueId;
    public string Name => _locate(Site).Item.Name ?? "";
    public string ServerRelativeUrl => _url(Site);

    /// <summary>The earlier versions; the current one is not among them.</summary>
    public FileVersionCollection Versions => new(Context, _locate);

    /// <summary>The bytes, downloaded by the next ExecuteQuery.</summary>
    public ClientResult<Stream> OpenBinaryStream()
    {
        var result = new ClientResult<Stream>();
        Context.AddDownload(result, _url);
        return result;
    }

    internal override void Validate() => _locate(Site);
}

public sealed class FileCollection : ClientObjectCollection<File>
{
    internal FileCollection(ClientRuntimeContext context, Func<SiteSnapshot, IEnumerable<File>> items) : base(context, items) { }
}

public sealed class FileVersionCollection : ClientObjectCollection<FileVersion>
{
    private readonly Func<SiteSnapshot, (ListData List, ItemData Item)> _file;

    internal FileVersionCollection(ClientRuntimeContext context, Func<SiteSnapshot, (ListData List, ItemData Item)> file)
        : base(context, site => file(site).Item.Versions.SkipLast(1).Select(version => version.Id)
            .Select(id => new FileVersion(context, snapshot => Find(snapshot, file, id))).ToList())
        => _file = file;

    public FileVersion GetById(int versionId) => new(Context, site => Find(site, _file, versionId));

    private static (WebData, ListData, ItemData, VersionData) Find(
        SiteSnapshot site, Func<SiteSnapshot, (ListData List, ItemData Item)> file, int versionId)
    {
        var (list, item) = file(site);
        var version = item.Versions.FirstOrDefault(candidate => candidate.Id == versionId)
            ?? throw new ServerException($"Version {versionId} does not exist.");
        return (site.WebOf(list), list, item, version);
    }
}

public sealed class FileVersion : ClientObject
{
    private readonly Func<SiteSnapshot, (WebData Web, ListData List, ItemData Item, VersionData Version)> _locate;

    internal FileVersion(ClientRuntimeContext context, Func<SiteSnapshot, (WebData, ListData, ItemData, VersionData)> locate)
        : base(context) => _locate = locate;

    private VersionData Data => _locate(Site).Version;

    public int ID => Data.Id;
    public string VersionLabel => Data.Label;
    public DateTime Created => Data.Created;
    public string CheckInComment => Data.Comment ?? "";
    public bool IsCurrentVersion => _locate(Site) is var (_, _, item, version) && item.Versions[^1] == version;
    public int Size => System.Text.Encoding.UTF8.GetByteCount(Data.Content);
    public User CreatedBy => new(Context, Site.Site.FindUser(Data.CreatedById) ?? new UserData { LoginName = "", Title = "" });

    public ClientResult<Stream> OpenBinaryStream()
    {
        var result = new ClientResult<Stream>();
        Context.AddDownload(result, Address);
        return result;
    }

    private string Address(SiteSnapshot site)
    {
        var (web, list, item, version) = _locate(site);
        return version.ServerRelativeUrl(web, list, item);
    }

    internal override void Validate() => _locate(Site);
}

public sealed class View : ClientObject
{
    private readonly ViewData _data;

    internal View(ClientRuntimeContext context, ViewData data) : base(context) => _data = data;

    public Guid Id => _data.Id;
    public string Title => _data.Title;
    public bool DefaultView => _data.DefaultView;
    public bool Hidden => _data.Hidden;
    public bool PersonalView => _data.PersonalView;
    public string? ViewQuery => _data.ViewQuery;
    public uint RowLimit => _data.RowLimit;
    public string ViewType => _data.ViewType;
    public string? ServerRelativeUrl => _data.ServerRelativeUrl;
    public ViewFieldCollection ViewFields => new(Context, _ => _data.ViewFields);
}

public sealed class ViewCollection : ClientObjectCollection<View>
{
    internal ViewCollection(ClientRuntimeContext context, Func<SiteSnapshot, IEnumerable<View>> items) : base(context, items) { }
}

public sealed class ViewFieldCollection : ClientObjectCollection<string>
{
    internal ViewFieldCollection(ClientRuntimeContext context, Func<SiteSnapshot, IEnumerable<string>> items) : base(context, items) { }
}

public sealed class RoleAssignment : ClientObject
{
    internal RoleAssignment(ClientRuntimeContext context, SiteSnapshot site, RoleAssignmentData data) : base(context)
    {
        PrincipalId = data.PrincipalId;
        Member = Principal.Find(context, site, data.PrincipalId);
        RoleDefinitionBindings = new RoleDefinitionBindingCollection(context, _ => data.RoleDefinitionIds
            .Select(id => site.Site.RoleDefinitions.FirstOrDefault(definition => definition.Id == id))
            .OfType<RoleDefinitionData>()
            .Select(definition => new RoleDefinition(context, definition.Name))
            .ToList());
    }

    public int PrincipalId { get; }
    public Principal? Member { get; }
    public RoleDefinitionBindingCollection RoleDefinitionBindings { get; }
}

public sealed class RoleAssignmentCollection : ClientObjectCollection<RoleAssignment>
{
    internal RoleAssignmentCollection(ClientRuntimeContext context, Func<SiteSnapshot, IEnumerable<RoleAssignment>> items) : base(context, items) { }
}

public sealed class RoleDefinition : ClientObject
{
    internal RoleDefinition(ClientRuntimeContext context, string name) : base(context) => Name = name;

    public string Name { get; }
}

public sealed class RoleDefinitionBindingCollection : ClientObjectCollection<RoleDefinition>
{
    internal RoleDefinitionBindingCollection(ClientRuntimeContext context, Func<SiteSnapshot, IEnumerable<RoleDefinition>> items) : base(context, items) { }
}

public enum PrincipalType
{
    None = 0,
    User = 1,
    DistributionList = 2,
    SecurityGroup = 4,
    SharePointGroup = 8,
}

public abstract class Principal : ClientObject
{
    private protected Principal(ClientRuntimeContext context) : base(context) { }

    public abstract string LoginName { get; }
    public abstract string Title { get; }
    public abstract PrincipalType PrincipalType { get; }

    internal static Principal? Find(ClientRuntimeContext context, SiteSnapshot site, int id)
        => site.Site.FindUser(id) is { } user ? new User(context, user)
            : site.Site.Groups.Any(group => group.Id == id) ? new Group(context, snapshot => snapshot.Site.Groups.First(group => group.Id == id))
            : null;
}

public sealed class User : Principal
{
    private readonly UserData _data;

    internal User(ClientRuntimeContext context, UserData data) : base(context) => _data = data;

    public override string LoginName => _data.LoginName;
    public override string Title => _data.Title;
    public override PrincipalType PrincipalType => (PrincipalType)_data.PrincipalType;
    public string Email => _data.Email ?? "";
}

public sealed class UserCollection : ClientObjectCollection<User>
{
    internal UserCollection(ClientRuntimeContext context, Func<SiteSnapshot, IEnumerable<User>> items) : base(context, items) { }
}

/// <summary>A SharePoint group; its login name is its title.</summary>
public sealed class Group : Principal
{
    private readonly Func<SiteSnapshot, GroupData> _locate;

    internal Group(ClientRuntimeContext context, Func<SiteSnapshot, GroupData> locate) : base(context) => _locate = locate;

    public override string LoginName => _locate(Site).Title;
    public override string Title => _locate(Site).Title;
    public override PrincipalType PrincipalType => PrincipalType.SharePointGroup;

    public UserCollection Users => new(Context, site => _locate(site).MemberIds
        .Select(site.Site.FindUser).OfType<UserData>().Select(user => new User(Context, user)).ToList());

    internal override void Validate() => _locate(Site);
}

/// <summary>
/// CSOM's GroupCollection can be enumerated, counted and loaded, and it has members such as GetById
/// and Add. This one offers only GetByName.
/// </summary>
public sealed class GroupCollection : ClientObject
{
    internal GroupCollection(ClientRuntimeContext context) : base(context) { }

    /// <summary>Matches the title ignoring case; an unknown name fails the query.</summary>
    public Group GetByName(string name) => new(Context, site => site.Site.Groups
        .FirstOrDefault(group => string.Equals(group.Title, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ServerException("Group cannot be found."));
}
