// Stand-in, not Microsoft Graph: the Graph v1.0 routes that the Graph source (GraphSharePointSource)
// calls, answered from the same demo site (site.json) as the on-premises routes. Graph requests to a
// host other than graph.microsoft.com carry no token, so these routes ask for none.
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace Portal.SharePoint.Migrate.Stubs.SharePointServer;

public static partial class SharePointServerApp
{
    static partial void MapMore(WebApplication app, SiteData site)
    {
        GraphRoutes.Map(app, site);
        SharePointRestRoutes.Map(app, site);
        TokenRoutes.Map(app);
    }
}

/// <summary>
/// Sites, lists, columns, items, drives (children, content, versions) and site permissions under
/// /v1.0. Site ids are "host,rootWebId,webId", list ids the list GUIDs, drive ids "b!" + list GUID,
/// drive item ids the items' UniqueIds, version ids the version labels.
/// </summary>
public static class GraphRoutes
{
    /// <summary>Largest page the paged collections return, whatever $top asks, so paging is real.</summary>
    public const int PageSize = 2;

    internal static void Map(WebApplication app, SiteData site)
    {
        app.MapGet("/v1.0/sites/{siteRef}", (HttpContext http, string siteRef) =>
            FindWeb(site, siteRef) is { } web ? Results.Json(Site(http, site, web)) : NotFound("Site " + siteRef));

        app.MapGet("/v1.0/sites/{siteRef}/sites", (HttpContext http, string siteRef) =>
            FindWeb(site, siteRef) is { } web
                ? Results.Json(new { value = web.Webs.Select(child => Site(http, site, child)) })
                : NotFound("Site " + siteRef));

        app.MapGet("/v1.0/sites/{siteRef}/lists", (HttpContext http, string siteRef) =>
        {
            if (FindWeb(site, siteRef) is not { } web)
                return NotFound("Site " + siteRef);
            var withColumns = http.Request.Query["$expand"].ToString().Contains("columns", StringComparison.OrdinalIgnoreCase);
            return Page(http, web.Lists, list => List(http, site, list, withColumns));
        });

        app.MapGet("/v1.0/sites/{siteRef}/lists/{listId}/drive", (HttpContext http, string siteRef, string listId) =>
            FindList(site, siteRef, listId) is { BaseTemplate: 101 } list ? Results.Json(Drive(http, list)) : NotFound("Drive of list " + listId));

        app.MapGet("/v1.0/sites/{siteRef}/lists/{listId}/columns", (string siteRef, string listId) =>
            FindList(site, siteRef, listId) is { } list
                ? Results.Json(new { value = list.Fields.Select(Column) })
                : NotFound("List " + listId));

        app.MapGet("/v1.0/sites/{siteRef}/lists/{listId}/items", (HttpContext http, string siteRef, string listId) =>
        {
            if (FindList(site, siteRef, listId) is not { } list)
                return NotFound("List " + listId);
            // $expand is matched as a plain substring, and $select and $filter are never read, so
            // every field of every item comes back. Real Graph honours $select inside the expand
            // and filters on request.
            var expand = http.Request.Query["$expand"].ToString();
            var withFields = expand.Contains("fields", StringComparison.OrdinalIgnoreCase);
            var withDriveItem = expand.Contains("driveItem", StringComparison.OrdinalIgnoreCase) && list.BaseTemplate == 101;
            return Page(http, list.Items, item => ListItem(http, site, list, item, withFields, withDriveItem));
        });

        app.MapGet("/v1.0/sites/{siteRef}/permissions", (HttpContext http, string siteRef) =>
            FindWeb(site, siteRef) is { } web
                ? Results.Json(new { value = SitePermissions(site, web) })
                : NotFound("Site " + siteRef));

        app.MapGet("/v1.0/drives/{driveId}/items/{itemId}/children", (HttpContext http, string driveId, string itemId) =>
        {
            if (FindDrive(site, driveId) is not { } list)
                return NotFound("Drive " + driveId);
            string folderPath;
            if (itemId == "root")
                folderPath = "";
            else if (FindItem(list, itemId) is { IsFolder: true } folder)
                folderPath = folder.LeafPath;
            else
                return NotFound("Folder " + itemId);
            var children = list.Items.Where(item => item.Name != null && item.Folder == folderPath).ToList();
            return Page(http, children, item => DriveItem(http, site, list, item));
        });

        // Real Graph answers a content request with a 302 redirect to a download URL. This stub
        // returns the bytes directly, always as application/octet-stream, from the newest version.
        app.MapGet("/v1.0/drives/{driveId}/items/{itemId}/content", (string driveId, string itemId) =>
            FindDrive(site, driveId) is { } list && FindItem(list, itemId) is { Versions.Count: > 0 } item
                ? Results.Bytes(Encoding.UTF8.GetBytes(item.Versions[^1].Content), "application/octet-stream")
                : NotFound("File " + itemId));

        app.MapGet("/v1.0/drives/{driveId}/items/{itemId}/versions", (HttpContext http, string driveId, string itemId) =>
        {
            if (FindDrive(site, driveId) is not { } list || FindItem(list, itemId) is not { Versions.Count: > 0 } item)
                return NotFound("File " + itemId);
            // Newest first, the current version included, as Graph lists them.
            var versions = Enumerable.Reverse(item.Versions).ToList();
            return Page(http, versions, version => Version(site, version));
        });

        app.MapGet("/v1.0/drives/{driveId}/items/{itemId}/versions/{versionId}/content", (string driveId, string itemId, string versionId) =>
            FindDrive(site, driveId) is { } list && FindItem(list, itemId) is { } item
                && item.Versions.FirstOrDefault(version => version.Label == versionId) is { } found
                ? Results.Bytes(Encoding.UTF8.GetBytes(found.Content), "application/octet-stream")
                : NotFound("Version " + versionId));
    }

    /// <summary>Absolute URL on this server for a server-relative path, each segment escaped.</summary>
    public static string AbsoluteUrl(HttpContext http, string serverRelativeUrl)
        => $"{http.Request.Scheme}://{http.Request.Host}"
           + string.Join('/', serverRelativeUrl.Split('/').Select(Uri.EscapeDataString));

    private static IResult NotFound(string what)
        => Results.Json(new { error = new { code = "itemNotFound", message = what + " was not found." } }, statusCode: 404);

    /// <summary>
    /// A site by Graph id ("host,rootWebId,webId"), web GUID, absolute URL or "host:/path".
    /// </summary>
    private static WebData? FindWeb(SiteData site, string siteRef)
    {
        var reference = Uri.UnescapeDataString(siteRef);
        var last = reference.Split(',')[^1];
        if (Guid.TryParse(last, out var id))
            return site.FindWeb(id);
        var path = Uri.TryCreate(reference, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http")
            ? Uri.UnescapeDataString(absolute.AbsolutePath)
            : reference[(reference.IndexOf(':') + 1)..];
        return site.AllWebs().FirstOrDefault(web => string.Equals(web.ServerRelativeUrl, path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
    }

    private static ListData? FindList(SiteData site, string siteRef, string listId)
        => FindWeb(site, siteRef) is { } web && Guid.TryParse(listId, out var id)
            ? web.Lists.FirstOrDefault(list => list.Id == id)
            : null;

    private static ListData? FindDrive(SiteData site, string driveId)
        => driveId.StartsWith("b!", StringComparison.Ordinal) && Guid.TryParse(driveId[2..], out var id)
            ? site.FindList(id) is { BaseTemplate: 101 } list ? list : null
            : null;

    private static ItemData? FindItem(ListData list, string itemId)
        => Guid.TryParse(itemId, out var id) ? list.Items.FirstOrDefault(item => item.UniqueId == id) : null;

    /// <summary>
    /// One page of a collection: $top (capped at PageSize) from the offset in $skiptoken, and the
    /// link to the next page under nextLinkName ("odata.nextLink" in the /_api nometadata shape).
    /// </summary>
    internal static IResult Page<T>(HttpContext http, IReadOnlyList<T> all, Func<T, object> map, string nextLinkName = "@odata.nextLink")
    {
        var query = http.Request.Query;
        var top = int.TryParse(query["$top"], out var asked) && asked > 0 ? Math.Min(asked, PageSize) : PageSize;
        // A $skiptoken that is not a number reads as offset 0 and restarts the collection. Real
        // Graph issues opaque skiptokens and rejects ones it did not issue.
        var skip = int.TryParse(query["$skiptoken"], out var offset) ? offset : 0;
        var body = new Dictionary<string, object?> { ["value"] = all.Skip(skip).Take(top).Select(map).ToList() };
        if (skip + top < all.Count)
            body[nextLinkName] = NextLink(http, skip + top);
        return Results.Json(body);
    }

    /// <summary>This request's absolute URL with $skiptoken set to the next offset.</summary>
    private static string NextLink(HttpContext http, int offset)
    {
        var pairs = http.Request.Query
            .Where(pair => pair.Key != "$skiptoken")
            .SelectMany(pair => pair.Value.Select(value => new KeyValuePair<string, string?>(pair.Key, value)))
            .Append(new KeyValuePair<string, string?>("$skiptoken", offset.ToString()));
        return QueryHelpers.AddQueryString($"{http.Request.Scheme}://{http.Request.Host}{http.Request.PathBase}{http.Request.Path}", pairs);
    }

    /// <summary>
    /// Real Graph builds a site id from the host, the site collection id and the web id. Here the
    /// middle part is the root web's id instead.
    /// </summary>
    private static object Site(HttpContext http, SiteData site, WebData web) => new
    {
        id = $"{http.Request.Host.Host},{site.RootWeb.Id},{web.Id}",
        name = web.ServerRelativeUrl.Split('/')[^1],
        displayName = web.Title,
        description = web.Description,
        webUrl = AbsoluteUrl(http, web.ServerRelativeUrl),
    };

    private static object List(HttpContext http, SiteData site, ListData list, bool withColumns) => new
    {
        id = list.Id.ToString(),
        name = list.RootFolderUrl.Split('/')[^1],
        displayName = list.Title,
        description = list.Description,
        webUrl = AbsoluteUrl(http, list.RootFolderUrl),
        list = new { template = list.BaseTemplate == 101 ? "documentLibrary" : "genericList", hidden = false },
        columns = withColumns ? list.Fields.Select(Column).ToList() : null,
    };

    /// <summary>
    /// A real Graph drive id is "b!" followed by an opaque base64 string. Here it is "b!" plus the
    /// list GUID as 32 hex digits, and FindDrive accepts only that form.
    /// </summary>
    private static object Drive(HttpContext http, ListData list) => new
    {
        id = "b!" + list.Id.ToString("N"),
        name = list.Title,
        driveType = "documentLibrary",
        webUrl = AbsoluteUrl(http, list.RootFolderUrl),
    };

    /// <summary>A column with the facet that matches the field's type; types with no facet get none.</summary>
    private static object Column(FieldData field)
    {
        var column = new Dictionary<string, object?>
        {
            ["id"] = field.Id.ToString(),
            ["name"] = field.InternalName,
            ["displayName"] = field.Title,
            ["required"] = field.Required,
            ["readOnly"] = field.ReadOnly,
            ["hidden"] = field.Hidden,
        };
        switch (field.TypeAsString)
        {
            case "Text":
                column["text"] = new { allowMultipleLines = false, textType = "plain" };
                break;
            case "Note":
                column["text"] = new { allowMultipleLines = true, textType = field.RichText ? "richText" : "plain" };
                break;
            case "Choice" or "MultiChoice":
                column["choice"] = new { choices = field.Choices ?? [], displayAs = field.TypeAsString == "MultiChoice" ? "checkBoxes" : "dropDownMenu" };
                break;
            case "Number":
                column["number"] = new { };
                break;
            case "DateTime":
                column["dateTime"] = new { format = field.DisplayFormat == "DateOnly" ? "dateOnly" : "dateTime" };
                break;
            case "Boolean":
                column["boolean"] = new { };
                break;
            case "Lookup" or "LookupMulti":
                column["lookup"] = new { listId = field.LookupListId?.ToString(), columnName = field.LookupField, allowMultipleValues = field.TypeAsString == "LookupMulti" };
                break;
            case "User" or "UserMulti":
                column["personOrGroup"] = new { allowMultipleSelection = field.TypeAsString == "UserMulti", chooseFromType = "peopleAndGroups" };
                break;
            case "URL":
                column["hyperlinkOrPicture"] = new { isPicture = false };
                break;
            case "Calculated":
                var outputType = field.OutputType ?? "Text";
                column["calculated"] = new { formula = field.Formula, outputType = char.ToLowerInvariant(outputType[0]) + outputType[1..] };
                break;
        }
        return column;
    }

    private static object ListItem(HttpContext http, SiteData site, ListData list, ItemData item, bool withFields, bool withDriveItem)
    {
        var body = new Dictionary<string, object?>
        {
            ["id"] = item.Id.ToString(),
            ["createdDateTime"] = item.Created,
            ["lastModifiedDateTime"] = item.Modified,
            ["webUrl"] = AbsoluteUrl(http, list.BaseTemplate == 101 ? item.ServerRelativeUrl(list) : $"{list.RootFolderUrl}/DispForm.aspx?ID={item.Id}"),
        };
        if (withFields)
            body["fields"] = Fields(site, list, item);
        if (withDriveItem)
            body["driveItem"] = DriveItem(http, site, list, item);
        return body;
    }

    /// <summary>
    /// Column values the way Graph gives them: a lookup as "{name}LookupId" plus its display value,
    /// a person as "{name}LookupId" only, multi-value lookups and people as arrays of
    /// {LookupId, LookupValue[, Email]}, a link as {Description, Url}.
    /// </summary>
    private static Dictionary<string, object?> Fields(SiteData site, ListData list, ItemData item)
    {
        var fields = new Dictionary<string, object?>
        {
            ["id"] = item.Id.ToString(),
            ["ContentType"] = list.BaseTemplate == 101 ? item.IsFolder ? "Папка" : "Документ" : "Элемент",
            ["Created"] = item.Created,
            ["Modified"] = item.Modified,
            ["AuthorLookupId"] = item.AuthorId.ToString(),
            ["EditorLookupId"] = item.EditorId.ToString(),
            ["_UIVersionString"] = item.Versions.Count > 0 ? item.Versions[^1].Label : "1.0",
        };
        if (list.BaseTemplate == 101)
        {
            fields["FileLeafRef"] = item.Name;
            fields["LinkFilename"] = item.Name;
        }
        else
        {
            fields["Attachments"] = item.Attachments.Count > 0;
        }

        foreach (var (name, value) in item.Fields)
        {
            var field = list.Fields.FirstOrDefault(candidate => candidate.InternalName == name);
            switch (field?.TypeAsString)
            {
                case "Lookup":
                    fields[name + "LookupId"] = value.ToString();
                    fields[name] = LookupDisplay(site, field, value.GetInt32());
                    break;
                case "LookupMulti":
                    fields[name] = value.EnumerateArray()
                        .Select(id => new Dictionary<string, object?> { ["LookupId"] = id.GetInt32(), ["LookupValue"] = LookupDisplay(site, field, id.GetInt32()) })
                        .ToList();
                    break;
                case "User":
                    fields[name + "LookupId"] = value.ToString();
                    break;
                case "UserMulti":
                    fields[name] = value.EnumerateArray()
                        .Select(id => site.Users.FirstOrDefault(user => user.Id == id.GetInt32()))
                        .Where(user => user != null)
                        .Select(user => new Dictionary<string, object?> { ["LookupId"] = user!.Id, ["LookupValue"] = user.Title, ["Email"] = user.Email })
                        .ToList();
                    break;
                case "URL":
                    fields[name] = new Dictionary<string, object?>
                    {
                        ["Description"] = value.TryGetProperty("description", out var description) ? description.GetString() : null,
                        ["Url"] = value.TryGetProperty("url", out var url) ? url.GetString() : null,
                    };
                    break;
                default:
                    fields[name] = value;
                    break;
            }
        }
        return fields;
    }

    private static string? LookupDisplay(SiteData site, FieldData field, int itemId)
    {
        var target = field.LookupListId is { } listId ? site.FindList(listId) : null;
        var item = target?.Items.FirstOrDefault(candidate => candidate.Id == itemId);
        if (item == null)
            return null;
        var column = field.LookupField ?? "Title";
        return item.Fields.TryGetValue(column, out var value) ? value.ToString() : item.Id.ToString();
    }

    private static object DriveItem(HttpContext http, SiteData site, ListData list, ItemData item)
    {
        var body = new Dictionary<string, object?>
        {
            ["id"] = item.UniqueId.ToString(),
            ["name"] = item.Name,
            ["webUrl"] = AbsoluteUrl(http, item.ServerRelativeUrl(list)),
            ["createdDateTime"] = item.Created,
            ["lastModifiedDateTime"] = item.Modified,
            ["createdBy"] = Identity(site, item.AuthorId),
            ["lastModifiedBy"] = Identity(site, item.EditorId),
        };
        var parent = item.Folder == "" ? null : list.Items.FirstOrDefault(candidate => candidate.IsFolder && candidate.LeafPath == item.Folder);
        body["parentReference"] = new
        {
            driveId = "b!" + list.Id.ToString("N"),
            driveType = "documentLibrary",
            id = (parent?.UniqueId ?? list.RootFolderId).ToString(),
            path = "/drive/root:" + (item.Folder == "" ? "" : "/" + item.Folder),
        };
        if (item.IsFolder)
        {
            body["folder"] = new { childCount = list.Items.Count(child => child.Name != null && child.Folder == item.LeafPath) };
            body["size"] = 0;
        }
        else
        {
            var content = item.Versions.Count > 0 ? item.Versions[^1].Content : "";
            body["file"] = new { mimeType = MimeType(item.Name) };
            body["size"] = Encoding.UTF8.GetByteCount(content);
        }
        return body;
    }

    private static string MimeType(string? name) => Path.GetExtension(name)?.ToLowerInvariant() switch
    {
        ".txt" => "text/plain",
        ".pdf" => "application/pdf",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        _ => "application/octet-stream",
    };

    private static object? Identity(SiteData site, int userId)
        => site.Users.FirstOrDefault(user => user.Id == userId) is { } user
            ? new { user = new { id = user.Id.ToString(), displayName = user.Title, email = user.Email } }
            : null;

    private static object Version(SiteData site, VersionData version) => new
    {
        id = version.Label,
        lastModifiedDateTime = version.Created,
        lastModifiedBy = Identity(site, version.CreatedById),
        size = Encoding.UTF8.GetByteCount(version.Content),
    };

    /// <summary>
    /// The web's role assignments (its parent's when it inherits) as Graph permissions: roles
    /// owner/write/read from the role kinds, limited access left out.
    /// </summary>
    private static IEnumerable<object> SitePermissions(SiteData site, WebData web)
    {
        var source = web;
        while (source.RoleAssignments == null && site.ParentOf(source) is { } parent)
            source = parent;
        foreach (var assignment in source.RoleAssignments ?? [])
        {
            var roles = assignment.RoleDefinitionIds
                .Select(id => site.RoleDefinitions.FirstOrDefault(role => role.Id == id)?.RoleTypeKind switch
                {
                    5 => "owner",
                    3 or 4 or 6 => "write",
                    2 => "read",
                    _ => null,
                })
                .Where(role => role != null)
                .Distinct()
                .ToList();
            if (roles.Count == 0)
                continue;
            var (user, group) = site.FindPrincipal(assignment.PrincipalId);
            object? grantedTo = user != null
                ? user.PrincipalType == 1
                    ? new { user = new { id = user.Email ?? user.LoginName, displayName = user.Title, email = user.Email } }
                    : new { group = new { id = user.LoginName, displayName = user.Title, email = user.Email } }
                : group != null
                    ? new { siteGroup = new { id = group.Id.ToString(), displayName = group.Title, loginName = group.Title } }
                    : null;
            if (grantedTo == null)
                continue;
            yield return new { id = $"{web.Id:N}-{assignment.PrincipalId}", roles, grantedToV2 = grantedTo };
        }
    }
}
