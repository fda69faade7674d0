/*
 * Reads an on-premises SharePoint site through the CSOM client object model and maps its webs,
 * lists, fields, views, items, files, folders and permissions into the migration core's models.
 * One ClientContext is built lazily by the Context property, signs in with Windows credentials and
 * is reused until DisposeAsync drops it. Every ExecuteQuery goes through Query, which first makes
 * sure a current form digest exists and rewraps 401/403 failures as explanatory
 * InvalidOperationExceptions. Lists are reached through ResolveList, which picks the owning web
 * from _listWebMap and ResolveWeb, whose cache web enumeration fills. The async members do their
 * work synchronously on the calling thread and return completed tasks or iterators.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Publishing.Navigation;
using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Configuration;
using Portal.SharePoint.Migrate.Core.Mapping;
using Portal.SharePoint.Migrate.Core.Models;
using System.Net;
using File = Microsoft.SharePoint.Client.File;

namespace Portal.SharePoint.Migrate.OnPrem;

public sealed partial class OnPremSharePointSource(SourceConfig config)
    : ISharePointSource, IFileVersionSource
{
    private readonly SourceConfig _config = config;
    /// <summary>
    /// Built on first access by Context; DisposeAsync sets it back to null so the next access signs
    /// in again and builds a new context.
    /// </summary>
    private ClientContext? _context;
    /// <summary>
    /// Null until the first Query; the ExecutingWebRequest handler reads it to attach the
    /// X-RequestDigest header, and EnsureFormDigest replaces it once its Expiration passes.
    /// </summary>
    private FormDigestInfo? _formDigest;
    /// <summary>
    /// Maps a list id to the id of the web that holds it; uses the default ordinal, case-sensitive
    /// comparer, and ResolveList falls back to the root web when no entry matches.
    /// </summary>
    private readonly Dictionary<string, string> _listWebMap = [];
    /// <summary>
    /// Keyed by normalized web id, case-insensitive; RememberWeb and EnumerateChildWebsAsync fill
    /// it so ResolveWeb can skip a round trip.
    /// </summary>
    private readonly Dictionary<string, Web> _webCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Caches HasUniqueRoleAssignments per list id; entries are only ever added, so a list's answer
    /// is read from the server at most once per instance.
    /// </summary>
    private readonly Dictionary<string, bool> _uniqueListPermissions
        = new(StringComparer.OrdinalIgnoreCase);
    public string SourceType => "onprem";
    private ClientContext Context => _context ??= CreateContext();

    /// <summary>
    /// Loads only Id, Title, Url and Description, the properties MapWeb reads, then reads the
    /// navigation setting in a second round trip.
    /// </summary>
    public Task<SpWeb> GetRootWebAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var web = Context.Web;
        Context.Load(
            web,
            item => item.Id,
            item => item.Title,
            item => item.Url,
            item => item.Description);
        Query();
        return Task.FromResult(MapWeb(web, CurrentNavigationInherits(web)));
    }

    /// <summary>
    /// Resolves the list first, which loads it in its own round trip, then opens the file by its
    /// server-relative URL; the caller owns the returned stream.
    /// </summary>
    public Task<Stream> DownloadFileAsync(SpFile file, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ResolveList(file.ListId);
        var serverRelativeUrl = file.ServerRelativeUrl ??
            throw new InvalidOperationException($"Missing server relative url for {file.Name}");
        var result = Context.Web.GetFileByServerRelativeUrl(serverRelativeUrl).OpenBinaryStream();
        Query();
        // The ClientResult is only filled by the Query above, so Value must not be read before it.
        return Task.FromResult(result.Value);
    }

    /// <summary>
    /// Opens the binary content of one historical version of a file; the file URL must be non-blank
    /// and the version id must parse as an int because Versions.GetById takes one.
    /// </summary>
    public Task<Stream> DownloadFileVersionAsync(
        SpFile file,
        SpFileVersion version,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(file.ServerRelativeUrl))
            throw new InvalidOperationException($"Missing server relative url for {file.Name}");
        // A label such as "1.0" fails this parse and throws, so only the numeric version id is
        // accepted.
        if (!int.TryParse(version.Id, out var versionId))
            throw new InvalidOperationException($"Invalid SharePoint version id: {version.Id}");
        var result = Context.Web.GetFileByServerRelativeUrl(file.ServerRelativeUrl)
            .Versions.GetById(versionId).OpenBinaryStream();
        Query();
        return Task.FromResult(result.Value);
    }

    /// <summary>
    /// Treats the attachment Url as server-relative and opens it like any other file in one round
    /// trip.
    /// </summary>
    public Task<Stream> DownloadAttachmentAsync(
        string listId,
        string itemId,
        SpAttachmentInfo attachment,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var serverRelativeUrl = attachment.Url ??
            throw new InvalidOperationException($"Missing url for attachment {attachment.FileName}");
        var result = Context.Web.GetFileByServerRelativeUrl(serverRelativeUrl).OpenBinaryStream();
        Query();
        return Task.FromResult(result.Value);
    }

    /// <summary>
    /// List items are counted from the list's ItemCount; files are counted without the folders.
    /// </summary>
    public Task<int> CountListItemsAsync(string listId, CancellationToken cancellationToken = default)
        => Task.FromResult(ReadItemCount(listId, cancellationToken));

    /// <summary>
    /// Walks every row ReadLibraryItems returns and counts the non-folder ones, so its cost grows
    /// with library size, unlike ReadItemCount's single property.
    /// </summary>
    public Task<int> CountFilesAsync(string listId, CancellationToken cancellationToken = default)
        => Task.FromResult(ReadLibraryItems(ResolveList(listId), cancellationToken).Count(item => !item.IsFolder));

    /// <summary>
    /// Costs two round trips: one inside ResolveList and one to load ItemCount.
    /// </summary>
    private int ReadItemCount(string listId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var list = ResolveList(listId);
        Context.Load(list, item => item.ItemCount);
        Query();
        return list.ItemCount;
    }

    public Task<bool> ListHasUniquePermissionsAsync(
        string listId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Checked before ResolveList so a repeated call makes no server request at all.
        if (_uniqueListPermissions.TryGetValue(listId, out var cached))
            return Task.FromResult(cached);
        var list = ResolveList(listId);
        Context.Load(list, item => item.HasUniqueRoleAssignments);
        Query();
        _uniqueListPermissions[listId] = list.HasUniqueRoleAssignments;
        return Task.FromResult(list.HasUniqueRoleAssignments);
    }

    /// <summary>
    /// One row of a library or list as used by the permission walks: ItemId feeds GetItemById,
    /// ObjectId becomes the ACL's ObjectId, and the two flags decide folder status and whether role
    /// assignments must be read.
    /// </summary>
    private readonly record struct OnPremListItem(
        int ItemId,
        string ObjectId,
        bool IsFolder,
        bool HasUniqueRoleAssignments);

    /// <summary>
    /// Yields one ACL record per library object; items that inherit cost no extra request, while
    /// each item with unique permissions costs one role-assignment query.
    /// </summary>
    public async IAsyncEnumerable<SpLibraryObjectAcl> EnumerateLibraryObjectPermissionsAsync(
        string listId,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var list = ResolveList(listId);
        // Folders sort before files and each group is ordered ordinally by ObjectId, so the same
        // data gives the same sequence on every run; ToList reads all rows before the first yield.
        var items = ReadLibraryItems(list, cancellationToken)
            .OrderBy(row => row.IsFolder ? 0 : 1)
            .ThenBy(row => row.ObjectId, StringComparer.Ordinal)
            .ToList();
        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An inheriting item gets a record with InheritsFromParent set and no Permissions
            // list.
            if (!item.HasUniqueRoleAssignments)
            {
                yield return new SpLibraryObjectAcl
                {
                    ObjectId = item.ObjectId,
                    IsFolder = item.IsFolder,
                    InheritsFromParent = true
                };
                continue;
            }
            var permissions = new List<SpPermission>();
            // GetItemById only builds a client proxy; the item's role assignments are fetched
            // inside EnumerateRoleAssignmentsAsync.
            var securable = list.GetItemById(item.ItemId);
            await foreach (var permission in EnumerateRoleAssignmentsAsync(
                               securable,
                               item.ObjectId,
                               SpPermissionResourceKind.ListItem,
                               cancellationToken))
                permissions.Add(permission);
            yield return new SpLibraryObjectAcl
            {
                ObjectId = item.ObjectId,
                IsFolder = item.IsFolder,
                InheritsFromParent = false,
                Permissions = permissions
            };
        }
    }

    /// <summary>
    /// Works like the library walk but keeps the order in which ReadListItems returns rows, without
    /// sorting folders first.
    /// </summary>
    public async IAsyncEnumerable<SpLibraryObjectAcl> EnumerateListItemPermissionsAsync(
        string listId,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var list = ResolveList(listId);
        foreach (var item in ReadListItems(list, cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!item.HasUniqueRoleAssignments)
            {
                yield return new SpLibraryObjectAcl
                {
                    ObjectId = item.ObjectId,
                    IsFolder = item.IsFolder,
                    InheritsFromParent = true
                };
                continue;
            }
            var permissions = new List<SpPermission>();
            var securable = list.GetItemById(item.ItemId);
            await foreach (var permission in EnumerateRoleAssignmentsAsync(
                               securable,
                               item.ObjectId,
                               SpPermissionResourceKind.ListItem,
                               cancellationToken))
                permissions.Add(permission);
            yield return new SpLibraryObjectAcl
            {
                ObjectId = item.ObjectId,
                IsFolder = item.IsFolder,
                InheritsFromParent = false,
                Permissions = permissions
            };
        }
    }

    /// <summary>
    /// Yields nothing when the list inherits its permissions; otherwise yields the list's own
    /// assignments with listId as the resource id.
    /// </summary>
    public async IAsyncEnumerable<SpPermission> EnumerateListPermissionsAsync(
        string listId,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Uses the cached unique-permission flag, so this check may cost no round trip.
        if (!await ListHasUniquePermissionsAsync(listId, cancellationToken))
            yield break;
        var list = ResolveList(listId);
        await foreach (var permission in EnumerateRoleAssignmentsAsync(
                           list,
                           listId,
                           SpPermissionResourceKind.ListItem,
                           cancellationToken))
            yield return permission;
    }

    /// <summary>
    /// Only the context is dropped; a later call through Context signs in again and builds a fresh
    /// one.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _context?.Dispose();
        _context = null;
        await ValueTask.CompletedTask;
    }

    /// <summary>
    /// Needs a non-blank SiteUrl; a null password is sent as an empty string, and the sign-in fills
    /// the cookie container once before any CSOM request is made.
    /// </summary>
    private ClientContext CreateContext()
    {
        if (string.IsNullOrWhiteSpace(_config.SiteUrl))
            throw new InvalidOperationException("Укажите адрес сайта SharePoint.");
        var (account, domain) = OnPremWindowsLogin.Split(_config.Username, _config.Domain);
        var credential = OnPremWindowsSession.Ntlm(
            _config.SiteUrl, account, _config.Password ?? string.Empty, domain);
        var cookies = new CookieContainer();
        OnPremWindowsSession.SignIn(_config.SiteUrl, credential, cookies);
        var context = new ClientContext(_config.SiteUrl);
        // Runs before every request the context sends, reapplying the NTLM credential and the
        // session cookies.
        context.ExecutingWebRequest += (_, args) =>
        {
            OnPremWindowsSession.Apply(args.WebRequestExecutor.WebRequest, credential, cookies);
            // Until the first digest is fetched, requests go out without the digest header.
            if (_formDigest is null)
                return;
            var path = args.WebRequestExecutor.WebRequest.RequestUri.AbsolutePath;
            // The digest header is only added to calls whose path contains client.svc, matched
            // case-insensitively, which is the CSOM endpoint ExecuteQuery posts to.
            if (path.Contains("client.svc", StringComparison.OrdinalIgnoreCase))
                args.WebRequestExecutor.RequestHeaders["X-RequestDigest"] =
                    _formDigest.DigestValue;
        };
        return context;
    }

    /// <summary>
    /// Reuses the digest while the current UTC time is before its Expiration and otherwise fetches
    /// a new one with GetFormDigestDirect, which does not go through Query.
    /// </summary>
    private void EnsureFormDigest()
    {
        if (_formDigest is not null && DateTime.UtcNow < _formDigest.Expiration)
            return;
        _formDigest = Context.GetFormDigestDirect();
        // Reads the non-public RequestSchemaVersion property of FormDigestInfo by reflection; when
        // it is absent or not a Version, the context keeps its own schema version.
        var schemaProperty = typeof(FormDigestInfo)
            .GetProperty(
                "RequestSchemaVersion",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        if (schemaProperty?.GetValue(_formDigest) is Version schemaVersion)
            Context.RequestSchemaVersion = schemaVersion;
    }

    /// <summary>
    /// Funnels every ExecuteQuery so the digest is checked first; the first call therefore costs an
    /// extra digest request.
    /// </summary>
    private void Query()
    {
        try
        {
            EnsureFormDigest();
            Context.ExecuteQuery();
        }
        catch (Exception exception)
            when (TryExplainSharePoint(exception, out var message))
        {
            throw new InvalidOperationException(message, exception);
        }
    }

    /// <summary>
    /// Walks the exception and its InnerException chain from the outermost one inward and stops at
    /// the first match; on each level a WebException with a 401 or 403 response is tested first,
    /// then the message text for "(403)" and then "(401)". For example, an outer exception without
    /// those codes wrapping a WebException with status 401 reaches the inner level and is explained
    /// from that response.
    /// </summary>
    private static bool TryExplainSharePoint(Exception exception, out string message)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is WebException { Response: HttpWebResponse response } webException
                && response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
            {
                message = OnPremWindowsSession.ExplainWebException(webException);
                return true;
            }
            if (current.Message.Contains("(403)", StringComparison.Ordinal))
            {
                message = OnPremWindowsSession.Explain(
                    HttpStatusCode.Forbidden,
                    null, null, null, null);
                return true;
            }
            if (current.Message.Contains("(401)", StringComparison.Ordinal))
            {
                message = OnPremWindowsSession.Explain(
                    HttpStatusCode.Unauthorized,
                    null, null, null, null);
                return true;
            }
        }
        // No level matched, so the caller's filter returns false and the original exception
        // stands.
        message = string.Empty;
        return false;
    }

    private Web ResolveWeb(string webId)
    {
        // Creates the context when no earlier call has.
        _ = Context;
        // The id is normalized before the cache lookup, so the same web written in different forms
        // shares one cache entry.
        var normalized = SharePointId.Normalize(webId);
        if (_webCache.TryGetValue(normalized, out var cached))
            return cached;
        // On a cache miss the root web's Id is loaded in one round trip and compared; any other
        // web is searched for below the root, and a null result throws.
        var root = Context.Web;
        Context.Load(root, item => item.Id);
        Query();
        if (SharePointId.Normalize(root.Id.ToString()) == normalized)
        {
            RememberWeb(root);
            return root;
        }
        return FindWeb(root, normalized)
            ?? throw new InvalidOperationException($"Web not found: {webId}");
    }

    /// <summary>
    /// Expects web.Id to be loaded already; an id that normalizes to an empty string is not cached.
    /// </summary>
    private void RememberWeb(Web web)
    {
        var normalized = SharePointId.Normalize(web.Id.ToString());
        if (normalized.Length > 0)
            _webCache[normalized] = web;
    }

    /// <summary>
    /// A Guid is formatted as is; any other value is converted to text, trimmed of whitespace and
    /// then of braces, so "{abc}" becomes "abc"; null gives an empty string.
    /// </summary>
    private static string FormatUniqueId(object? value)
        => value is Guid guid ? guid.ToString() : value?.ToString()?.Trim().Trim('{', '}') ?? string.Empty;

    /// <summary>
    /// listId must be a Guid string, or Guid.Parse throws FormatException; the list is loaded on
    /// every call, so each call costs a round trip.
    /// </summary>
    private List ResolveList(string listId)
    {
        var webId = _listWebMap.GetValueOrDefault(listId);
        var web = webId is null ? Context.Web : ResolveWeb(webId);
        List result = web.Lists.GetById(Guid.Parse(listId));
        Context.Load(result); Query();
        return result;
    }

    /// <summary>
    /// The default DateTime maps to null; Local values are converted to UTC and Unspecified values
    /// are labelled UTC without shifting, so an Unspecified 10:00 becomes 10:00 with offset zero.
    /// </summary>
    private static DateTimeOffset? ToUtcOffset(DateTime value)
    {
        if (value == default) return null;
        DateTime utc = value.Kind switch { DateTimeKind.Utc => value, DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc) };
        return new(utc);
    }

    /// <summary>
    /// Any exception, including the rewrapped authorization errors from Query, gives false, so a
    /// failure here never stops web enumeration.
    /// </summary>
    private bool CurrentNavigationInherits(Web web)
    {
        try
        {
            var settings = new WebNavigationSettings(Context, web);
            Context.Load(settings.CurrentNavigation, navigation => navigation.Source);
            Query(); return settings.CurrentNavigation.Source is StandardNavigationSource.InheritFromParentWeb;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Walks the web tree depth-first, yielding each child before its descendants; seen is shared
    /// across the whole recursion and each child costs an extra round trip for its navigation
    /// setting.
    /// </summary>
    private async IAsyncEnumerable<SpWeb> EnumerateChildWebsAsync(
        Web parent,
        string parentId,
        HashSet<string> seen,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        Context.Load(
            parent,
            web => web.Webs,
            web => web.Title,
            web => web.Url,
            web => web.Description,
            web => web.Id);
        Query();
        foreach (Web child in parent.Webs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var mapped = MapWeb(child, CurrentNavigationInherits(child), parentId);
            // A web whose normalized id was already seen is skipped together with its whole
            // subtree.
            if (!seen.Add(SharePointId.Normalize(mapped.Id)))
                continue;
            // Caching the child here lets later ResolveWeb calls for enumerated webs avoid the
            // root lookup.
            _webCache[SharePointId.Normalize(child.Id.ToString())] = child;
            yield return mapped;
            await foreach (var nested in EnumerateChildWebsAsync(
                               child, mapped.Id, seen, cancellationToken))
                yield return nested;
        }
    }

    /// <summary>
    /// parentId stays null for the root web.
    /// </summary>
    private static SpWeb MapWeb(Web web, bool sideMenuInheritsFromParent, string? parentId = null) => new()
    {
        Id = web.Id.ToString(),
        ParentId = parentId,
        Title = web.Title,
        Url = web.Url,
        Description = web.Description,
        SideMenuInheritsFromParent = sideMenuInheritsFromParent
    };

    /// <summary>
    /// Collects type-specific settings into a flat map: richText, choices, lookupListId and
    /// allowMultiple, plus whatever ReadLookupSchema adds for filtered-lookup field types.
    /// </summary>
    private static Dictionary<string, object?> BuildFieldSettings(
        Field field,
        string listId,
        FieldLookup? lookup,
        FieldChoice? choice,
        FieldMultiChoice? multiChoice,
        FieldMultiLineText? note)
    {
        var map = new Dictionary<string, object?>();
        if (note is { RichText: true }) map["richText"] = true;
        if (choice is not null) map["choices"] = choice.Choices.ToList();
        // Both branches write "choices"; because the caller's switch tests FieldChoice before
        // FieldMultiChoice, at most one of choice or multiChoice is non-null for a field.
        if (multiChoice is not null) map["choices"] = multiChoice.Choices.ToList();
        if (lookup is not null)
        {
            map["lookupListId"] = lookup.LookupList;
            if (lookup.AllowMultipleValues) map["allowMultiple"] = true;
        }
        if (FieldTypeMapper.IsFilteredLookupType(field.TypeAsString))
        {
            // Runs last, so entries it writes to map can replace those set above.
            FieldTypeMapper.ReadLookupSchema(field.SchemaXml, listId, map);
        }
        return map;
    }

    /// <summary>
    /// Turns CSOM value objects into plain dictionaries and lists; string and byte[] are matched
    /// before IEnumerable so they stay whole rather than becoming lists of chars or bytes, and a
    /// multi-value user field becomes a list of dictionaries through the recursive Select.
    /// </summary>
    private static object? NormalizeCsomFieldValue(object? value)
    {
        return value switch
        {
            null => null,
            FieldUserValue user => new Dictionary<string, object?>
            {
                ["LookupId"] = user.LookupId,
                ["LookupValue"] = user.LookupValue,
                ["Email"] = user.Email
            },
            FieldLookupValue lookup => new Dictionary<string, object?>
            {
                ["LookupId"] = lookup.LookupId,
                ["LookupValue"] = lookup.LookupValue
            },
            FieldUrlValue url => new Dictionary<string, object?>
            {
                ["Url"] = url.Url,
                ["Description"] = url.Description
            },
            string text => text,
            byte[] binary => binary,
            System.Collections.IEnumerable enumerable => enumerable
                .Cast<object?>()
                .Select(NormalizeCsomFieldValue)
                .ToList(),
            _ => value
        };
    }

    /// <summary>
    /// Makes two passes over the loaded fields: the first sorts the typed field objects into maps
    /// keyed by Id, the second builds each SpField with the settings from those maps.
    /// </summary>
    public async IAsyncEnumerable<SpField> EnumerateFieldsAsync(
        string listId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var calculated = new Dictionary<Guid, FieldCalculated>();
        var lookups = new Dictionary<Guid, FieldLookup>();
        var choices = new Dictionary<Guid, FieldChoice>();
        var multiChoices = new Dictionary<Guid, FieldMultiChoice>();
        var notes = new Dictionary<Guid, FieldMultiLineText>();
        // The list alone is loaded by ResolveList; its fields take one more round trip.
        var fields = ResolveList(listId).Fields;
        Context.Load(fields); Query();
        foreach (var field in fields)
        {
            // Calculated fields are recognised by both FieldTypeKind and runtime type, so a field
            // must match both to get outputType and formula.
            switch (field.FieldTypeKind)
            {
                case FieldType.Calculated when field is FieldCalculated typed:
                    calculated.Add(typed.Id, typed); break;
            }
            // The first matching case wins, and Add throws if two fields in the collection share
            // an Id.
            switch (field)
            {
                case FieldLookup lookup:
                    lookups.Add(lookup.Id, lookup); break;
                case FieldChoice choice:
                    choices.Add(choice.Id, choice); break;
                case FieldMultiChoice multiChoice:
                    multiChoices.Add(multiChoice.Id, multiChoice); break;
                case FieldMultiLineText note:
                    notes.Add(note.Id, note); break;
            }
        }

        foreach (Field field in fields)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var map = BuildFieldSettings(
                field, listId, lookups.GetValueOrDefault(field.Id),
                choices.GetValueOrDefault(field.Id), multiChoices.GetValueOrDefault(field.Id),
                notes.GetValueOrDefault(field.Id));
            if (calculated.TryGetValue(field.Id, out var calc))
            {
                // The output type is written as its enum name, so FieldType.Number gives "Number";
                // the formula is added only when it is not blank.
                map["outputType"] = calc.OutputType.ToString();
                if (!string.IsNullOrWhiteSpace(calc.Formula))
                    map["formula"] = calc.Formula;
            }
            yield return new SpField
            {
                Id = field.Id.ToString(),
                ListId = listId,
                InternalName = field.InternalName,
                Title = field.Title ?? field.InternalName,
                FieldType = field.TypeAsString ?? string.Empty,
                IsRequired = field.Required,
                IsHidden = field.Hidden,
                IsReadOnly = field.ReadOnlyField,
                Settings = map
            };
        }
    }

    /// <summary>
    /// Costs one round trip per folder; a folder's files are yielded before its subfolders are
    /// descended, and each file's ParentId is the UniqueId of the folder it sits in, the root
    /// folder's for top-level files.
    /// </summary>
    private async IAsyncEnumerable<SpFile> EnumerateFileItemsAsync(
        Folder folder,
        string listId,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        Context.Load(folder, item => item.Files, item => item.Folders,
            item => item.ServerRelativeUrl, item => item.Name, item => item.UniqueId);
        Query();
        foreach (File file in folder.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return new SpFile
            {
                Id = file.UniqueId.ToString(),
                ListId = listId,
                ParentId = folder.UniqueId.ToString(),
                Name = file.Name,
                ServerRelativeUrl = file.ServerRelativeUrl
            };
        }
        // As in the folder walk, the "Forms" folder (the library's form pages) is skipped with its subtree.
        foreach (Folder child in folder.Folders.Where(item => item.Name != "Forms"))
            await foreach (var nested in EnumerateFileItemsAsync(child, listId, cancellationToken))
                yield return nested;
    }

    /// <summary>
    /// Starts the file walk at the library's root folder after ResolveList has loaded the list.
    /// </summary>
    public async IAsyncEnumerable<SpFile> EnumerateFilesAsync(string listId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var list = ResolveList(listId);
        await foreach (var file in EnumerateFileItemsAsync(list.RootFolder, listId, cancellationToken))
            yield return file;
    }

    /// <summary>
    /// Walks folders depth-first, yielding each folder before its subfolders; top-level folders get
    /// a null ParentId and deeper ones the parent's UniqueId.
    /// </summary>
    private async IAsyncEnumerable<SpFolder> EnumerateFolderItemsAsync(
        Folder folder,
        string listId,
        string? parentId,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Context.Load(folder, item => item.Folders, item => item.Files,
            item => item.ServerRelativeUrl, item => item.Name, item => item.UniqueId);
        Query();
        foreach (Folder child in folder.Folders)
        {
            // The name test is ordinal and case-sensitive, and a "Forms" folder is skipped at any
            // depth with its whole subtree.
            if (child.Name == "Forms")
                continue;
            // Each child's UniqueId, Name and ServerRelativeUrl are loaded explicitly in their own
            // round trip before being read.
            Context.Load(child, item => item.UniqueId, item => item.Name, item => item.ServerRelativeUrl);
            Query();
            var uniqueId = child.UniqueId.ToString();
            yield return new SpFolder
            {
                Id = uniqueId,
                ListId = listId,
                ParentId = parentId,
                Name = child.Name,
                ServerRelativeUrl = child.ServerRelativeUrl
            };
            await foreach (var nested in EnumerateFolderItemsAsync(child, listId, uniqueId, cancellationToken))
                yield return nested;
        }
    }

    public async IAsyncEnumerable<SpFolder> EnumerateFoldersAsync(string listId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var list = ResolveList(listId);
        await foreach (var folder in EnumerateFolderItemsAsync(list.RootFolder, listId, null, cancellationToken))
            yield return folder;
    }

    /// <summary>
    /// Reads every item, including those inside subfolders, in pages of 200 rows; each page is one
    /// round trip, and the loop ends when the server returns no next-page position.
    /// </summary>
    public async IAsyncEnumerable<SpListItem> EnumerateListItemsAsync(
        string listId,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var list = ResolveList(listId);
        var query = CamlQuery.CreateAllItemsQuery();
        // Setting ViewXml replaces the whole view of the all-items query, so the scope and row
        // limit here are the only ones in force.
        query.ViewXml =
            "<View Scope='RecursiveAll'><RowLimit>200</RowLimit></View>";
        ListItemCollectionPosition? position = null;
        do
        {
            query.ListItemCollectionPosition = position;
            var page = list.GetItems(query);
            Context.Load(page);
            // The second Load adds ListItemCollectionPosition, which the first Load of the
            // collection does not request.
            Context.Load(
                page,
                collection => collection.ListItemCollectionPosition);
            Query();
            foreach (ListItem item in page)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fields = new Dictionary<string, object?>();
                // Every key in FieldValues is copied through NormalizeCsomFieldValue, so values
                // keep their field names as keys.
                foreach (var key in item.FieldValues.Keys)
                    fields[key] = NormalizeCsomFieldValue(item[key]);
                yield return new SpListItem
                {
                    Id = item.Id.ToString(),
                    ListId = listId,
                    FieldValues = fields
                };
            }
            // For 450 items the pages hold 200, 200 and 50 rows, and only after the third page is
            // the position null.
            position = page.ListItemCollectionPosition;
        }
        while (position is not null);
    }

    /// <summary>
    /// Queues the loads for every view and sends them in one round trip, skipping that query when
    /// the list has no views.
    /// </summary>
    public async IAsyncEnumerable<SpListView> EnumerateViewsAsync(
        string listId,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var list = ResolveList(listId);
        var views = list.Views;
        Context.Load(views);
        Query();
        foreach (View view in views)
        {
            Context.Load(
                view,
                item => item.Id,
                item => item.Title,
                item => item.DefaultView,
                item => item.Hidden,
                item => item.PersonalView,
                item => item.ViewQuery,
                item => item.RowLimit,
                item => item.ViewType,
                item => item.ServerRelativeUrl);
            Context.Load(view.ViewFields);
        }
        if (views.Count > 0)
            Query();
        foreach (View view in views)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return new SpListView
            {
                Id = view.Id.ToString(),
                ListId = listId,
                Title = view.Title ?? string.Empty,
                IsDefault = view.DefaultView,
                IsHidden = view.Hidden,
                IsPersonal = view.PersonalView,
                ViewType = view.ViewType,
                ServerRelativeUrl = view.ServerRelativeUrl,
                RowLimit = (int)(view.RowLimit > int.MaxValue ? int.MaxValue : view.RowLimit),
                QueryXml = view.ViewQuery,
                FieldNames = view.ViewFields?.ToList() ?? []
            };
        }
    }

    /// <summary>
    /// The caller's webId is passed through unchanged as ResourceId, while the lookup itself uses
    /// the normalized form.
    /// </summary>
    public async IAsyncEnumerable<SpPermission> EnumerateWebPermissionsAsync(
        string webId,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var web = ResolveWeb(webId);
        await foreach (var permission in EnumerateRoleAssignmentsAsync(
                           web,
                           webId,
                           SpPermissionResourceKind.Site,
                           cancellationToken))
            yield return permission;
    }

    /// <summary>
    /// Yields the root web first and then its descendants depth-first; seen starts with the root id
    /// so the root is never yielded twice.
    /// </summary>
    public async IAsyncEnumerable<SpWeb> EnumerateWebsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        var root = await GetRootWebAsync(cancellationToken);
        // GetRootWebAsync has already loaded Context.Web's Id, which RememberWeb needs.
        RememberWeb(Context.Web);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            SharePointId.Normalize(root.Id)
        };
        yield return root;
        await foreach (var web in EnumerateChildWebsAsync(
                           Context.Web, root.Id, seen, cancellationToken))
            yield return web;
    }

    /// <summary>
    /// Loads all role assignments of the securable object, with member and role bindings, in one
    /// round trip and yields at most one permission per assignment.
    /// </summary>
    private async IAsyncEnumerable<SpPermission> EnumerateRoleAssignmentsAsync(
        SecurableObject securable,
        string resourceId,
        SpPermissionResourceKind resourceKind,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var roleAssignments = securable.RoleAssignments;
        Context.Load(
            roleAssignments,
            collection => collection.Include(
                assignment => assignment.PrincipalId,
                assignment => assignment.Member,
                assignment => assignment.RoleDefinitionBindings));
        Query();
        foreach (var assignment in roleAssignments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bindings = assignment.RoleDefinitionBindings;
            // Assignments with no role bindings give no permission.
            if (bindings.Count == 0)
                continue;
            // Only role names that map to a permission level are kept, ordered by rank from highest
            // down. OrderByDescending is stable, so equal ranks keep their server order.
            var rights = bindings
                .Select(b => new { b.Name, Rank = OnPremPermissionLevels.RankFromRoleName(b.Name) })
                .Where(item => OnPremPermissionLevels.TryMapRoleToLevel(item.Name, out _))
                .OrderByDescending(item => item.Rank)
                .ToList();
            if (rights.Count == 0)
                continue;
            // Each principal yields at most one permission, carrying the highest-ranked level.
            var strongest = rights[0];
            if (!OnPremPermissionLevels.TryMapRoleToLevel(strongest.Name, out var level))
                continue;
            // Member may be null, in which case the numeric PrincipalId is used as the login.
            var loginName = assignment.Member?.LoginName;
            // A level that is not granted on objects is dropped even though its role name mapped.
            if (!OnPremPermissionLevels.TryGetLevelGrantedOnObject(level, out _))
                continue;
            // A login containing '|', such as a claims login i:0#.w|name, counts as a user; a
            // blank login or one without '|' counts as a SharePoint group.
            var kind = !string.IsNullOrWhiteSpace(loginName) && loginName.Contains('|')
                ? SpPrincipalKind.User
                : SpPrincipalKind.SharePointGroup;
            yield return new SpPermission
            {
                ResourceId = resourceId,
                ResourceKind = resourceKind,
                PrincipalLogin = loginName ?? assignment.PrincipalId.ToString(),
                PrincipalType = kind == SpPrincipalKind.User ? "user" : "group",
                PrincipalKind = kind,
                PermissionLevel = level
            };
        }
    }
}
