/*
 * Implements the Portal target: each operation builds a path relative to {PortalUrl}/api/ and an
 * anonymous JSON or multipart body, then calls SendAsync. Before each call AuthenticateAsync runs.
 * The first caller with no token logs in under _signInLock while concurrent callers wait, so one
 * login serves them all. Node, side-menu and view operations read before they write, so repeating
 * a call with the same values sends no change or reuses an existing id. Lists and libraries share
 * helpers and choose their URL segment through Kind.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Configuration;

namespace Portal.SharePoint.Migrate.Portal;

/// <summary>
/// Portal's REST API (<c>{PortalUrl}/api</c>, JSON in snake_case). Signs in once with the target's
/// user name and password and sends the bearer token with every call. A failed call throws an
/// <see cref="HttpRequestException"/> whose message carries the status code, reason and Portal's
/// own message.
/// </summary>
public sealed partial class PortalApiClient : IPortalTarget, IDisposable
{
    /// <summary>
    /// With the Web defaults plus snake_case, an anonymous property such as ClientRowId goes out as
    /// client_row_id. Dictionary keys are not renamed, so Config, Settings and FieldValues entries
    /// go out exactly as keyed. Null properties are written as JSON null, not skipped.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly TargetConfig _target;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _signInLock = new(1, 1);
    /// <summary>
    /// Volatile because AuthenticateAsync reads it outside the lock on its fast path.
    /// </summary>
    private volatile string? _token;

    public PortalApiClient(TargetConfig target)
    {
        _target = target;
        // The trailing slash is needed so that relative paths such as "nodes" resolve to
        // {PortalUrl}/api/nodes; without it the "api" segment would be replaced. TrimEnd keeps a
        // PortalUrl ending in '/' from producing a double slash.
        _http = new HttpClient { BaseAddress = new Uri(target.PortalUrl.TrimEnd('/') + "/api/") };
    }

    public void Dispose()
    {
        // After disposal every call fails, since the HttpClient and the lock are gone.
        _http.Dispose();
        _signInLock.Dispose();
    }

    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        // Once a token is set, no lock is taken.
        if (_token is not null)
            return;
        await _signInLock.WaitAsync(cancellationToken);
        try
        {
            // A caller that waited while another logged in finds the token here and does not log
            // in a second time.
            if (_token is not null)
                return;
            // The body becomes {"username":…,"password":…}. If the login throws, _token stays null
            // and finally releases the lock, so the next call tries again.
            _token = (await SendAsync<TokenAnswer>(HttpMethod.Post, "auth/login",
                Body(new { _target.Username, _target.Password }), cancellationToken, signIn: false)).Token;
        }
        finally
        {
            _signInLock.Release();
        }
    }

    // ---- nodes ----

    public async Task<string?> FindPortalRootNodeIdAsync(CancellationToken cancellationToken)
    {
        var nodes = await SendAsync<List<NodeWire>>(HttpMethod.Get, "nodes", null, cancellationToken);
        // Picks the first top-level node (ParentId null or empty) whose Title equals the fixed
        // string exactly, with ordinal, case-sensitive comparison. The result is null when none
        // matches.
        return nodes.FirstOrDefault(n => string.IsNullOrEmpty(n.ParentId) && n.Title == "Портал")?.Id;
    }

    public async Task<bool> EnsureNodeParentAsync(string nodeId, string parentNodeId, CancellationToken cancellationToken)
    {
        var node = await SendAsync<NodeWire>(HttpMethod.Get, $"nodes/{Escape(nodeId)}", null, cancellationToken);
        // The PATCH is sent only when the parent differs, and true means a change was made. The
        // PATCH body carries only parent_id.
        if (node.ParentId == parentNodeId)
            return false;
        await SendAsync<NodeWire>(HttpMethod.Patch, $"nodes/{Escape(nodeId)}", Body(new { ParentId = parentNodeId }), cancellationToken);
        return true;
    }

    public async Task<bool> SetSideMenuInheritanceAsync(string nodeId, bool inherit, CancellationToken cancellationToken)
    {
        var node = await SendAsync<NodeWire>(HttpMethod.Get, $"nodes/{Escape(nodeId)}", null, cancellationToken);
        // Same read-then-write rule as EnsureNodeParentAsync, with only side_menu_inherits in the
        // PATCH.
        if (node.SideMenuInherits == inherit)
            return false;
        await SendAsync<NodeWire>(HttpMethod.Patch, $"nodes/{Escape(nodeId)}", Body(new { SideMenuInherits = inherit }), cancellationToken);
        return true;
    }

    public async Task<string> CreateNodeAsync(string title, string address, string? parentNodeId, string? description, CancellationToken cancellationToken)
    {
        // An empty parentNodeId becomes null and is sent as "parent_id": null. The address goes to
        // Portal as the slug.
        var body = new { Title = title, Slug = address, ParentId = string.IsNullOrEmpty(parentNodeId) ? null : parentNodeId, Description = description };
        return (await SendAsync<NodeWire>(HttpMethod.Post, "nodes", Body(body), cancellationToken)).Id;
    }

    // ---- lists, libraries and fields ----

    public Task<string> CreateListAsync(string nodeId, string title, string address, string? description, CancellationToken cancellationToken) =>
        CreateContainerAsync(nodeId, "lists", title, address, description, cancellationToken);

    public Task<string> CreateLibraryAsync(string nodeId, string title, string address, string? description, CancellationToken cancellationToken) =>
        CreateContainerAsync(nodeId, "libraries", title, address, description, cancellationToken);

    private async Task<string> CreateContainerAsync(string nodeId, string kind, string title, string address, string? description, CancellationToken cancellationToken)
    {
        var body = new { Title = title, Slug = address, Description = description };
        // Creation posts under nodes/{nodeId}/lists or /libraries, while every later call
        // addresses the container directly as lists/{id} or libraries/{id}.
        return (await SendAsync<IdAnswer>(HttpMethod.Post, $"nodes/{Escape(nodeId)}/{kind}", Body(body), cancellationToken)).Id;
    }

    public Task<IReadOnlyList<PortalFieldInfo>> GetListFieldsAsync(string listId, CancellationToken cancellationToken) =>
        GetFieldsAsync(Kind(false), listId, cancellationToken);

    public Task<IReadOnlyList<PortalFieldInfo>> GetLibraryFieldsAsync(string libraryId, CancellationToken cancellationToken) =>
        GetFieldsAsync(Kind(true), libraryId, cancellationToken);

    private async Task<IReadOnlyList<PortalFieldInfo>> GetFieldsAsync(string kind, string containerId, CancellationToken cancellationToken)
    {
        var fields = await SendAsync<List<FieldWire>>(HttpMethod.Get, $"{kind}/{Escape(containerId)}/fields", null, cancellationToken);
        return fields.Select(f => f.ToInfo()).ToList();
    }

    public Task<PortalFieldInfo> CreateListFieldAsync(string listId, PortalFieldCreateRequest request, CancellationToken cancellationToken) =>
        CreateFieldAsync(Kind(false), listId, request, cancellationToken);

    public Task<PortalFieldInfo> CreateLibraryFieldAsync(string libraryId, PortalFieldCreateRequest request, CancellationToken cancellationToken) =>
        CreateFieldAsync(Kind(true), libraryId, request, cancellationToken);

    private async Task<PortalFieldInfo> CreateFieldAsync(string kind, string containerId, PortalFieldCreateRequest request, CancellationToken cancellationToken)
    {
        // These go out as internal_name, title, field_type, is_required, sort_order and settings;
        // the keys inside Settings keep their own names.
        var body = new { request.InternalName, request.Title, request.FieldType, request.IsRequired, request.SortOrder, request.Settings };
        return (await SendAsync<FieldWire>(HttpMethod.Post, $"{kind}/{Escape(containerId)}/fields", Body(body), cancellationToken)).ToInfo();
    }

    public Task SetFieldTypeAsync(string containerId, string fieldId, string fieldType, bool isLibrary, CancellationToken cancellationToken) =>
        PatchFieldAsync(containerId, fieldId, isLibrary, new { FieldType = fieldType }, cancellationToken);

    public Task SetFieldRequiredAsync(string containerId, string fieldId, bool required, bool isLibrary, CancellationToken cancellationToken) =>
        PatchFieldAsync(containerId, fieldId, isLibrary, new { IsRequired = required }, cancellationToken);

    public Task SetChoiceOptionsAsync(string containerId, string fieldId, List<string> choices, bool allowMultiple, bool isLibrary, CancellationToken cancellationToken)
    {
        // Setting keys are Portal's own camelCase names and go out as they are.
        var settings = new Dictionary<string, object> { ["choices"] = choices, ["allowMultiple"] = allowMultiple };
        return PatchFieldAsync(containerId, fieldId, isLibrary, new { Settings = settings }, cancellationToken);
    }

    /// <summary>
    /// The body holds only the one property being changed; the returned field is parsed and then
    /// discarded.
    /// </summary>
    private Task PatchFieldAsync(string containerId, string fieldId, bool isLibrary, object body, CancellationToken cancellationToken) =>
        SendAsync<FieldWire>(HttpMethod.Patch, $"{Kind(isLibrary)}/{Escape(containerId)}/fields/{Escape(fieldId)}", Body(body), cancellationToken);

    // ---- views ----

    public async Task<int> DeleteRssViewsAsync(string containerId, bool isLibrary, CancellationToken cancellationToken)
    {
        var path = $"{Kind(isLibrary)}/{Escape(containerId)}/views";
        var views = await SendAsync<List<ViewWire>>(HttpMethod.Get, path, null, cancellationToken);
        var deleted = 0;
        // A view matches on the title "RssView" or the slug "rssview", ignoring case. Deletes run
        // one at a time, and if one fails the exception propagates with the earlier deletions
        // already done and no count returned.
        foreach (var view in views.Where(v =>
            string.Equals(v.Title, "RssView", StringComparison.OrdinalIgnoreCase)
            || string.Equals(v.Slug, "rssview", StringComparison.OrdinalIgnoreCase)))
        {
            (await SendAsync(HttpMethod.Delete, $"{path}/{Escape(view.Id)}", null, cancellationToken)).Dispose();
            deleted++;
        }
        return deleted;
    }

    /// <summary>
    /// Only adoptDefault touches the container's default view, so a later default source view is
    /// added as a regular one and the container keeps exactly one default; isDefault is not sent.
    /// </summary>
    public async Task<string> UpsertViewAsync(string containerId, bool isLibrary, string title, string slug, bool isDefault, int sortOrder,
        Dictionary<string, object> config, string? existingViewId, bool adoptDefault, CancellationToken cancellationToken)
    {
        var path = $"{Kind(isLibrary)}/{Escape(containerId)}/views";
        var body = new { Title = title, Slug = slug, SortOrder = sortOrder, Config = config };
        if (!string.IsNullOrEmpty(existingViewId))
        {
            // Only a 404 falls through to the steps below; any other failure propagates.
            try
            {
                // The PUT replaces title, slug, sort order and config, and returns the same view
                // id.
                return (await SendAsync<ViewWire>(HttpMethod.Put, $"{path}/{Escape(existingViewId)}", Body(body), cancellationToken)).Id;
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // The view was deleted in Portal; it is made again below.
            }
        }

        // The container's current default view is overwritten in place and keeps its id; when
        // there is none, control falls to the POST below.
        if (adoptDefault)
        {
            var views = await SendAsync<List<ViewWire>>(HttpMethod.Get, path, null, cancellationToken);
            if (views.FirstOrDefault(v => v.IsDefault) is { } defaultView)
                return (await SendAsync<ViewWire>(HttpMethod.Put, $"{path}/{Escape(defaultView.Id)}", Body(body), cancellationToken)).Id;
        }

        // Trace: with existingViewId null and adoptDefault false there is one POST with is_default
        // false. With adoptDefault true and no default found, the POST sends is_default true.
        var createBody = new { Title = title, Slug = slug, SortOrder = sortOrder, Config = config, IsDefault = adoptDefault };
        return (await SendAsync<ViewWire>(HttpMethod.Post, path, Body(createBody), cancellationToken)).Id;
    }

    // ---- list rows and attachments ----

    public async Task<int> CountListItemsAsync(string listId, CancellationToken cancellationToken) =>
        (await SendAsync<CountAnswer>(HttpMethod.Get, $"lists/{Escape(listId)}/items/count", null, cancellationToken)).Count;

    public Task<QuickEditResult> QuickEditItemsAsync(string listId, List<QuickEditCreateRow> rows, CancellationToken cancellationToken)
    {
        // Posts {"create":[{"client_row_id":…,"field_values":{…}}]}, and the field_values keys
        // keep their own names. Updates use the same endpoint with an "update" array.
        var body = new { Create = rows.Select(r => new { r.ClientRowId, r.FieldValues }) };
        return SendAsync<QuickEditResult>(HttpMethod.Post, $"lists/{Escape(listId)}/quick-edit", Body(body), cancellationToken);
    }

    public Task<QuickEditResult> QuickEditUpdateItemsAsync(string listId, List<QuickEditUpdateRow> rows, CancellationToken cancellationToken)
    {
        // Refused rows come back with client_row_id set to their item_ref.
        var body = new { Update = rows.Select(r => new { r.ItemRef, r.FieldValues }) };
        return SendAsync<QuickEditResult>(HttpMethod.Post, $"lists/{Escape(listId)}/quick-edit", Body(body), cancellationToken);
    }

    public async Task<string> UploadAttachmentAsync(string listId, string itemRef, string fileName, Stream content, string? contentType, CancellationToken cancellationToken)
    {
        // The form, and with it the caller's stream, is disposed after the request.
        using var form = UploadForm(content, fileName, contentType);
        return (await SendAsync<IdAnswer>(HttpMethod.Post, $"lists/{Escape(listId)}/items/{Escape(itemRef)}/attachments", form, cancellationToken)).Id;
    }

    // ---- library folders, files and versions ----

    public async Task<string> CreateFolderAsync(string libraryId, string name, string? parentFolderId, CancellationToken cancellationToken,
        Dictionary<string, object?>? fieldValues = null)
    {
        // A null parentFolderId is sent as "parent_id": null.
        var body = new { Name = name, ParentId = parentFolderId, FieldValues = fieldValues };
        return (await SendAsync<IdAnswer>(HttpMethod.Post, $"libraries/{Escape(libraryId)}/folders", Body(body), cancellationToken)).Id;
    }

    public async Task<string> UploadFileAsync(string libraryId, string fileName, Stream content, string? parentFolderId, string? mimeType,
        CancellationToken cancellationToken, Dictionary<string, object?>? fieldValues = null)
    {
        using var form = UploadForm(content, fileName, mimeType);
        // Each of these three parts is omitted when null. field_values is serialized with the same
        // options, so its keys stay as keyed, and it travels as a JSON string inside the form.
        AddText(form, "parent_id", parentFolderId);
        AddText(form, "mime_type", mimeType);
        AddText(form, "field_values", fieldValues is null ? null : JsonSerializer.Serialize(fieldValues, Json));
        return (await SendAsync<IdAnswer>(HttpMethod.Post, $"libraries/{Escape(libraryId)}/files", form, cancellationToken)).Id;
    }

    /// <summary>
    /// One path serves both files and folders: libraries/{id}/items/{id}.
    /// </summary>
    public Task UpdateLibraryFileFieldsAsync(string libraryId, string fileOrFolderId, Dictionary<string, object?> values, CancellationToken cancellationToken) =>
        SendAsync<IdAnswer>(HttpMethod.Patch, $"libraries/{Escape(libraryId)}/items/{Escape(fileOrFolderId)}",
            Body(new { FieldValues = values }), cancellationToken);

    public async Task<int> CountArchivedVersionsAsync(string portalLibraryId, string portalFileId, CancellationToken cancellationToken)
    {
        var versions = await SendAsync<List<VersionWire>>(HttpMethod.Get,
            $"libraries/{Escape(portalLibraryId)}/files/{Escape(portalFileId)}/versions", null, cancellationToken);
        // Counts the versions with is_current false; three versions with one current gives 2.
        return versions.Count(v => !v.IsCurrent);
    }

    public async Task ImportPriorFileVersionAsync(string portalLibraryId, string portalFileId, Stream content, string fileName,
        string? mimeType, string? comment, DateTimeOffset? createdAt, CancellationToken cancellationToken)
    {
        using var form = UploadForm(content, fileName, mimeType);
        AddText(form, "mime_type", mimeType);
        AddText(form, "comment", comment);
        // "o" with the invariant culture gives the ISO 8601 round-trip form including the offset;
        // a null date omits the part.
        AddText(form, "created_at", createdAt?.ToString("o", CultureInfo.InvariantCulture));
        (await SendAsync(HttpMethod.Post, $"libraries/{Escape(portalLibraryId)}/files/{Escape(portalFileId)}/versions", form, cancellationToken)).Dispose();
    }

    /// <summary>
    /// System.Text.Json writes modified as an ISO 8601 updated_at value.
    /// </summary>
    public Task StampFileModifiedAsync(string portalLibraryId, string portalFileId, DateTimeOffset modified, CancellationToken cancellationToken) =>
        SendAsync<IdAnswer>(HttpMethod.Patch, $"libraries/{Escape(portalLibraryId)}/files/{Escape(portalFileId)}",
            Body(new { UpdatedAt = modified }), cancellationToken);

    // ---- permissions ----

    public Task SetInheritanceAsync(string resourceType, string resourceId, bool inherit, bool copyParent, CancellationToken cancellationToken) =>
        PutInheritanceAsync(resourceType, resourceId, null, null, inherit, copyParent, cancellationToken);

    public Task SetFileInheritanceAsync(string libraryId, string fileId, bool inherit, bool copyParent, CancellationToken cancellationToken) =>
        PutInheritanceAsync("file", fileId, null, libraryId, inherit, copyParent, cancellationToken);

    public Task SetItemInheritanceAsync(string listId, string itemId, bool inherit, bool copyParent, CancellationToken cancellationToken) =>
        PutInheritanceAsync("list_item", itemId, listId, null, inherit, copyParent, cancellationToken);

    /// <summary>
    /// For a file only libraryId is set, for a list item only listId, and SetInheritanceAsync sets
    /// neither. Unset ids are sent as JSON null.
    /// </summary>
    private async Task PutInheritanceAsync(string type, string id, string? listId, string? libraryId, bool inherit, bool copyParent, CancellationToken cancellationToken)
    {
        var body = new { Inherit = inherit, CopyParent = copyParent, ListId = listId, LibraryId = libraryId };
        (await SendAsync(HttpMethod.Put, $"permissions/{Escape(type)}/{Escape(id)}/inheritance", Body(body), cancellationToken)).Dispose();
    }

    /// <summary>
    /// The library id goes in the query string and is escaped like the path segments.
    /// </summary>
    public async Task ClearFilePermissionsAsync(string libraryId, string fileId, CancellationToken cancellationToken) =>
        (await SendAsync(HttpMethod.Delete, $"permissions/file/{Escape(fileId)}?library_id={Escape(libraryId)}", null, cancellationToken)).Dispose();

    public async Task ClearItemPermissionsAsync(string listId, string itemId, CancellationToken cancellationToken) =>
        (await SendAsync(HttpMethod.Delete, $"permissions/list_item/{Escape(itemId)}?list_id={Escape(listId)}", null, cancellationToken)).Dispose();

    public async Task UpsertPermissionAsync(PortalPermissionRequest request, CancellationToken cancellationToken)
    {
        // PermissionLevel is renamed to level; the other properties go out in snake_case under
        // their own names.
        var body = new
        {
            request.ResourceType, request.ResourceId, request.ListId, request.LibraryId,
            request.PrincipalType, request.PrincipalId, Level = request.PermissionLevel,
        };
        (await SendAsync(HttpMethod.Put, "permissions", Body(body), cancellationToken)).Dispose();
    }

    // ---- users and groups ----

    public async Task<IReadOnlyList<PortalPrincipalOption>> SearchUsersAsync(string query, CancellationToken cancellationToken)
    {
        // The search text is escaped, so spaces or '&' cannot break the query string.
        var users = await SendAsync<List<PrincipalWire>>(HttpMethod.Get, $"users?search={Escape(query)}", null, cancellationToken);
        return users.Select(u => u.ToOption()).ToList();
    }

    public async Task<IReadOnlyList<PortalPrincipalOption>> SearchGroupsAsync(string query, CancellationToken cancellationToken)
    {
        var groups = await SendAsync<List<PrincipalWire>>(HttpMethod.Get, $"groups?search={Escape(query)}", null, cancellationToken);
        return groups.Select(g => g.ToOption()).ToList();
    }

    public async Task<string> CreateGroupAsync(string name, string description, CancellationToken cancellationToken) =>
        (await SendAsync<IdAnswer>(HttpMethod.Post, "groups", Body(new { Name = name, Description = description }), cancellationToken)).Id;

    /// <summary>
    /// The response body is not read; the response is disposed at once.
    /// </summary>
    public async Task AddGroupMemberAsync(string groupId, string userId, CancellationToken cancellationToken) =>
        (await SendAsync(HttpMethod.Post, $"groups/{Escape(groupId)}/members", Body(new { UserId = userId }), cancellationToken)).Dispose();
}
