/*
 * Reads a SharePoint site through Microsoft Graph and, for attachments, list permissions and group
 * members, through the site's own REST API, turning the answers into the migration's Sp* models.
 * Graph calls start from the root site that GetRootWebAsync loads into _rootSite. The web-id,
 * web-url and token lookups fetch that site themselves when it is still missing. Drive ids, web
 * URLs, list permission flags and the SharePoint token are cached in fields for the life of the
 * instance, so one instance serves one source site. The static helpers map Graph column
 * definitions, item fields and permissions into the shapes the mapping code expects.
 */
using System.Collections;
using System.Net.Http.Headers;
using System.Text.Json;
using Azure.Core;
using Azure.Identity;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Kiota.Abstractions.Serialization;
using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Configuration;
using Portal.SharePoint.Migrate.Core.Mapping;
using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Graph;

public sealed partial class GraphSharePointSource : ISharePointSource, IFileVersionSource, IAsyncDisposable
{
    /// <summary>
    /// One client for every Graph call; it and the SharePoint REST calls share _credential, so a
    /// device code login covers both.
    /// </summary>
    private readonly GraphServiceClient _graph;
    private readonly SourceConfig _config;
    private readonly TokenCredential _credential;
    /// <summary>
    /// Set only by GetRootWebAsync; the web-id, web-url and token lookups call that method
    /// themselves when this is null.
    /// </summary>
    private Site? _rootSite;
    /// <summary>
    /// Bearer token for the SharePoint REST host, reused until it comes within two minutes of
    /// _sharePointTokenExpiresOn.
    /// </summary>
    private string? _sharePointToken;
    /// <summary>
    /// Used only for SharePoint REST calls and released in DisposeAsync.
    /// </summary>
    private readonly HttpClient _sharePointHttp = new();
    /// <summary>
    /// List id to web id; a list with no entry here is treated as living in the root site.
    /// </summary>
    private readonly Dictionary<string, string> _listWebMap = new();
    /// <summary>
    /// List id to drive id, filled by ResolveDriveIdAsync so each list's drive is fetched from
    /// Graph once.
    /// </summary>
    private readonly Dictionary<string, string> _driveIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Results of ListHasUniquePermissionsAsync, so each list is asked at most once.
    /// </summary>
    private readonly Dictionary<string, bool> _uniqueListPermissions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by web id, not by list id, so lists of the same web share one entry.
    /// </summary>
    private readonly Dictionary<string, string> _webUrlCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue makes the first token check fail, so the first REST call always requests a token.
    /// </summary>
    private DateTimeOffset _sharePointTokenExpiresOn = DateTimeOffset.MinValue;

    public GraphSharePointSource(SourceConfig config)
    {
        _config = config;
        _credential = CreateCredential(config);
        // The ".default" scope asks for the app's configured Graph permissions; a blank base URL
        // passes null so the client keeps its default endpoint.
        _graph = new GraphServiceClient(_credential, ["https://graph.microsoft.com/.default"],
            string.IsNullOrWhiteSpace(config.GraphBaseUrl) ? null : config.GraphBaseUrl);
    }

    public string SourceType => "graph";

    public async Task<SpWeb> GetRootWebAsync(CancellationToken cancellationToken = default)
    {
        // Each call reads the site again and replaces _rootSite, so callers of this method always
        // cost one Graph request.
        var site = await _graph.Sites[_config.SiteUrl].GetAsync(cancellationToken: cancellationToken);
        _rootSite = site ?? throw new InvalidOperationException("Site not found: " + _config.SiteUrl);
        return MapSite(_rootSite);
    }

    /// <summary>
    /// A non-null drive is what marks a list as a document library.
    /// </summary>
    private async Task<bool> IsDocumentLibraryAsync(string webId, string listId, CancellationToken cancellationToken)
    {
        try
        {
            // Only the 404 that Graph answers for the drive of a list that is not a document library
            // means "not a document library"; any other failure, and cancellation, propagates.
            return await _graph.Sites[webId].Lists[listId].Drive.GetAsync(cancellationToken: cancellationToken) != null;
        }
        catch (ODataError error) when (error.ResponseStatusCode == 404)
        {
            return false;
        }
    }

    public async Task<Stream> DownloadFileAsync(SpFile file, CancellationToken cancellationToken = default)
    {
        // Files are addressed by drive and item id, so the list's drive id is resolved (or taken
        // from the cache) first.
        var driveId = await ResolveDriveIdAsync(file.ListId, cancellationToken);
        return await _graph.Drives[driveId].Items[file.Id].Content.GetAsync(cancellationToken: cancellationToken)
            ?? throw new InvalidOperationException("Failed to download file " + file.Name);
    }

    public async Task<IReadOnlyList<SpFileVersion>> ListFileVersionsAsync(SpFile file, CancellationToken cancellationToken = default)
    {
        var driveId = await ResolveDriveIdAsync(file.ListId, cancellationToken);
        var collected = new List<SpFileVersion>();
        // Versions are read 200 per page; the loop below follows OdataNextLink until Graph returns
        // no next page.
        var page = await _graph.Drives[driveId].Items[file.Id].Versions.GetAsync(
            requestConfiguration => requestConfiguration.QueryParameters.Top = 200,
            cancellationToken);

        while (page?.Value != null)
        {
            foreach (var version in page.Value)
            {
                // Entries without an id cannot be downloaded later and are dropped; they also do
                // not count toward the current-version check below.
                if (string.IsNullOrWhiteSpace(version.Id))
                    continue;

                // Graph lists the current version too, first; it is marked so it is not copied as a
                // prior version.
                collected.Add(new SpFileVersion
                {
                    Id = version.Id,
                    FileId = file.Id,
                    Label = version.Id,
                    IsCurrent = collected.Count == 0,
                    CreatedAt = version.LastModifiedDateTime,
                    CreatedBy = version.LastModifiedBy?.User?.DisplayName,
                    Size = version.Size,
                });
            }

            if (string.IsNullOrWhiteSpace(page.OdataNextLink))
                break;

            // The next-page link already carries the query, so only the URL is passed and no
            // parameters are set again.
            page = await _graph.Drives[driveId].Items[file.Id].Versions.WithUrl(page.OdataNextLink)
                .GetAsync(cancellationToken: cancellationToken);
        }

        return collected;
    }

    public async Task<Stream> DownloadFileVersionAsync(SpFile file, SpFileVersion version, CancellationToken cancellationToken = default)
    {
        var driveId = await ResolveDriveIdAsync(file.ListId, cancellationToken);
        // A null body is turned into an exception that names the version label, or the id when
        // there is no label.
        var stream = await _graph.Drives[driveId].Items[file.Id].Versions[version.Id].Content.GetAsync(cancellationToken: cancellationToken);
        if (stream == null)
            throw new InvalidOperationException("Failed to download version " + (version.Label ?? version.Id) + " of " + file.Name);
        return stream;
    }

    public async Task<IReadOnlyList<SpAttachmentInfo>> ListAttachmentsAsync(string listId, string itemId, CancellationToken cancellationToken = default)
    {
        // Attachments come from SharePoint REST, which needs the web URL, not the Graph site id.
        var webUrl = await ResolveWebUrlForListAsync(listId, cancellationToken);
        var listGuid = NormalizeListGuid(listId);
        // The item id is escaped because it goes into the path; the list GUID sits inside an OData
        // guid'...' literal.
        var url = $"{webUrl.TrimEnd('/')}/_api/web/lists(guid'{listGuid}')/items({Uri.EscapeDataString(itemId)})/AttachmentFiles";

        using var response = await SendSharePointRestAsync(HttpMethod.Get, url, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, default, cancellationToken);

        var root = document.RootElement;
        // Accepts both the nometadata shape, a top-level "value" array, and the verbose shape
        // under "d.results"; any other shape yields an empty list.
        var entries = root.TryGetProperty("value", out var value)
            ? value
            : root.TryGetProperty("d", out var d) && d.TryGetProperty("results", out var results)
                ? results
                : default;

        var attachments = new List<SpAttachmentInfo>();
        if (entries.ValueKind != JsonValueKind.Array)
            return attachments;

        foreach (var entry in entries.EnumerateArray())
        {
            var fileName = entry.TryGetProperty("FileName", out var fileNameElement) ? fileNameElement.GetString() : null;
            var serverRelativeUrl = entry.TryGetProperty("ServerRelativeUrl", out var urlElement) ? urlElement.GetString() : null;
            // An entry missing either its file name or its server-relative URL is skipped, since
            // the download needs the URL.
            if (!string.IsNullOrWhiteSpace(fileName) && !string.IsNullOrWhiteSpace(serverRelativeUrl))
                attachments.Add(new SpAttachmentInfo { FileName = fileName, Url = serverRelativeUrl });
        }

        return attachments;
    }

    public async Task<Stream> DownloadAttachmentAsync(string listId, string itemId, SpAttachmentInfo attachment, CancellationToken cancellationToken = default)
    {
        var webUrl = await ResolveWebUrlForListAsync(listId, cancellationToken);
        // Single quotes are doubled to stay valid inside the OData string literal, so
        // "/a/it's.txt" becomes "/a/it''s.txt".
        var escapedUrl = attachment.Url.Replace("'", "''", StringComparison.Ordinal);
        var url = webUrl.TrimEnd('/') + "/_api/web/GetFileByServerRelativeUrl('" + escapedUrl + "')/$value";

        using var response = await SendSharePointRestAsync(HttpMethod.Get, url, cancellationToken);
        response.EnsureSuccessStatusCode();
        // The body is copied into memory because the response is disposed when this method
        // returns; Position is reset so the caller reads from the start.
        var buffer = new MemoryStream();
        await response.Content.CopyToAsync(buffer, cancellationToken);
        buffer.Position = 0;
        return buffer;
    }

    /// <summary>
    /// Counts by walking every item, so the cost grows with the list size; nothing is cached.
    /// </summary>
    public async Task<int> CountListItemsAsync(string listId, CancellationToken cancellationToken = default)
    {
        var count = 0;
        await foreach (var _ in EnumerateListItemsAsync(listId, cancellationToken))
            count++;
        return count;
    }

    public async Task<int> CountFilesAsync(string listId, CancellationToken cancellationToken = default)
    {
        var count = 0;
        await foreach (var _ in EnumerateFilesAsync(listId, cancellationToken))
            count++;
        return count;
    }

    public async Task<bool> ListHasUniquePermissionsAsync(string listId, CancellationToken cancellationToken = default)
    {
        // The cache is keyed by the list id exactly as passed, ignoring case; "{GUID}" and "GUID"
        // are kept as separate entries.
        if (_uniqueListPermissions.TryGetValue(listId, out var cached))
            return cached;

        var webUrl = await ResolveWebUrlForListAsync(listId, cancellationToken);
        var listGuid = NormalizeListGuid(listId);
        var url = webUrl.TrimEnd('/') + "/_api/web/lists(guid'" + listGuid + "')?$select=HasUniqueRoleAssignments";

        using var document = await GetSharePointJsonAsync(url, cancellationToken);
        var hasUnique = SharePointRoleAssignmentParser.ReadHasUniqueRoleAssignments(document.RootElement);
        _uniqueListPermissions[listId] = hasUnique;
        return hasUnique;
    }

    public async Task<IReadOnlyList<SpGroupMember>> ListSharePointGroupMembersAsync(string groupName, CancellationToken cancellationToken = default)
    {
        // Calls GetRootWebAsync each time, so every group lookup also re-reads the root site from
        // Graph.
        var webUrl = (await GetRootWebAsync(cancellationToken)).Url.TrimEnd('/');
        // Quotes are doubled and spaces turned into %20 for the getbyname literal, e.g. "Members
        // A'B" becomes "Members%20A''B".
        var escapedName = groupName.Replace("'", "''", StringComparison.Ordinal).Replace(" ", "%20", StringComparison.Ordinal);
        var url = webUrl + "/_api/web/sitegroups/getbyname('" + escapedName + "')/users?$select=LoginName,Email,Title,PrincipalType";

        try
        {
            using var document = await GetSharePointJsonAsync(url, cancellationToken);
            return SharePointRoleAssignmentParser.ParseGroupMembers(document.RootElement);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException("Не удалось прочитать участников группы SharePoint «" + groupName + "».", ex);
        }
    }

    /// <summary>
    /// Releases only the REST HttpClient; nothing asynchronous needs awaiting, so a completed
    /// ValueTask is returned.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _sharePointHttp.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task<string> ResolveDriveIdAsync(string listId, CancellationToken cancellationToken)
    {
        // Failures throw before the cache is written, so a missing drive is retried on the next
        // call.
        if (_driveIds.TryGetValue(listId, out var cached))
            return cached;

        var webId = await ResolveWebIdForListAsync(listId, cancellationToken);
        var drive = await _graph.Sites[webId].Lists[listId].Drive.GetAsync(cancellationToken: cancellationToken)
            ?? throw new InvalidOperationException("Drive not found for list " + listId);
        if (string.IsNullOrWhiteSpace(drive.Id))
            throw new InvalidOperationException("Drive id missing for list " + listId);

        _driveIds[listId] = drive.Id;
        return drive.Id;
    }

    private async Task<string> ResolveWebIdForListAsync(string listId, CancellationToken cancellationToken)
    {
        if (_listWebMap.TryGetValue(listId, out var cached))
            return cached;

        // Loads the root site lazily when no web is mapped for the list and the site has not been
        // read yet.
        if (_rootSite?.Id == null)
            await GetRootWebAsync(cancellationToken);

        return _rootSite?.Id ?? throw new InvalidOperationException("Root site not resolved.");
    }

    private async Task<string> ResolveWebUrlForListAsync(string listId, CancellationToken cancellationToken)
    {
        var webId = await ResolveWebIdForListAsync(listId, cancellationToken);
        if (_webUrlCache.TryGetValue(webId, out var cached))
            return cached;

        // The root site's URL is already known, which saves a Graph request for the common case of
        // lists in the root site.
        if (_rootSite?.Id == webId && !string.IsNullOrWhiteSpace(_rootSite.WebUrl))
        {
            _webUrlCache[webId] = _rootSite.WebUrl;
            return _rootSite.WebUrl;
        }

        var site = await _graph.Sites[webId].GetAsync(cancellationToken: cancellationToken)
            ?? throw new InvalidOperationException("Site not found: " + webId);
        // A site without WebUrl throws rather than caching a value that would produce broken REST
        // URLs.
        var webUrl = site.WebUrl ?? throw new InvalidOperationException("WebUrl missing for site " + webId);
        _webUrlCache[webId] = webUrl;
        return webUrl;
    }

    private async Task<JsonDocument> GetSharePointJsonAsync(string url, CancellationToken cancellationToken)
    {
        // The whole body is parsed before the response is disposed; the caller owns the returned
        // JsonDocument and must dispose it.
        using var response = await SendSharePointRestAsync(HttpMethod.Get, url, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await JsonDocument.ParseAsync(stream, default, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendSharePointRestAsync(HttpMethod method, string url, CancellationToken cancellationToken)
    {
        // The token is fetched or refreshed before each request, so callers never handle tokens.
        var token = await GetSharePointAccessTokenAsync(cancellationToken);
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // nometadata keeps the JSON free of OData metadata, which is why readers look for a
        // top-level "value".
        request.Headers.Accept.ParseAdd("application/json;odata=nometadata");
        // ResponseHeadersRead returns as soon as headers arrive; the caller owns the response and
        // reads or disposes the body.
        return await _sharePointHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    private async Task<string> GetSharePointAccessTokenAsync(CancellationToken cancellationToken)
    {
        // The two-minute margin keeps a token from expiring in the middle of a request.
        if (_sharePointToken != null && _sharePointTokenExpiresOn > DateTimeOffset.UtcNow.AddMinutes(2))
            return _sharePointToken;

        if (_rootSite?.WebUrl == null)
            await GetRootWebAsync(cancellationToken);

        var webUrl = _rootSite?.WebUrl
            ?? throw new InvalidOperationException("Root site WebUrl is required for SharePoint REST attachments.");
        var authority = new Uri(webUrl).GetLeftPart(UriPartial.Authority);
        var accessToken = await _credential.GetTokenAsync(new TokenRequestContext(new[] { authority + "/.default" }), cancellationToken);
        _sharePointToken = accessToken.Token;
        _sharePointTokenExpiresOn = accessToken.ExpiresOn;
        return _sharePointToken;
    }

    /// <summary>
    /// Strips surrounding whitespace and then braces, so " {1234} " becomes "1234" for the
    /// guid'...' literal.
    /// </summary>
    private static string NormalizeListGuid(string listId) => listId.Trim().Trim('{', '}');

    private static TokenCredential CreateCredential(SourceConfig config)
    {
        // Device code login prints its prompt to the console, and the user must finish it before
        // the first token is returned.
        if (config.DeviceCode)
        {
            return new DeviceCodeCredential((info, _) =>
            {
                Console.WriteLine(info.Message);
                return Task.CompletedTask;
            }, config.TenantId, config.ClientId, null);
        }

        // A Graph base URL of its own means a cloud of its own, which the public cloud's instance
        // list does not know.
        return new ClientSecretCredential(config.TenantId, config.ClientId, config.ClientSecret,
            new ClientSecretCredentialOptions { DisableInstanceDiscovery = !string.IsNullOrWhiteSpace(config.GraphBaseUrl) });
    }

    /// <summary>
    /// Id is required; the title falls back from DisplayName to Name to Id, and a missing URL
    /// becomes an empty string.
    /// </summary>
    private static SpWeb MapSite(Site site)
    {
        return new SpWeb
        {
            Id = site.Id ?? throw new InvalidOperationException("Site id missing."),
            Title = site.DisplayName ?? site.Name ?? site.Id,
            Url = site.WebUrl ?? string.Empty,
            Description = site.Description,
        };
    }

    /// <summary>
    /// The facets are checked in a fixed order, so Calculated wins over any other facet that is
    /// also set. A column with none of these facets, such as currency or managed metadata, maps to
    /// "Text".
    /// </summary>
    private static string MapColumnType(ColumnDefinition column)
    {
        if (column.Calculated != null)
            return "Calculated";
        if (column.Text != null)
            return column.Text.AllowMultipleLines.GetValueOrDefault() ? "Note" : "Text";
        // Only the checkBoxes display, compared ignoring case, maps to MultiChoice; any other
        // display style maps to Choice.
        if (column.Choice != null)
            return string.Equals(column.Choice.DisplayAs, "checkBoxes", StringComparison.OrdinalIgnoreCase) ? "MultiChoice" : "Choice";
        if (column.Number != null)
            return "Number";
        if (column.DateTime != null)
            return "DateTime";
        if (column.Boolean != null)
            return "Boolean";
        if (column.Lookup != null)
            return column.Lookup.AllowMultipleValues.GetValueOrDefault() ? "LookupMulti" : "Lookup";
        if (column.PersonOrGroup != null)
            return column.PersonOrGroup.AllowMultipleSelection.GetValueOrDefault() ? "UserMulti" : "User";
        if (column.HyperlinkOrPicture != null)
            return "URL";
        return "Text";
    }

    private static Dictionary<string, object> BuildColumnSettings(ColumnDefinition column)
    {
        // Keys are added only for facets that are set, so a plain number or boolean column returns
        // an empty dictionary.
        var settings = new Dictionary<string, object>();
        if (column.Choice?.Choices != null)
            settings["choices"] = column.Choice.Choices.ToList();

        // richText is written only for multi-line text, and is true only when TextType is exactly
        // "richText".
        if (column.Text?.AllowMultipleLines.GetValueOrDefault() == true)
            settings["richText"] = column.Text.TextType == "richText";

        if (column.Lookup?.ListId != null)
        {
            settings["lookupListId"] = column.Lookup.ListId;
            // allowMultiple is written only when true; readers treat a missing key as
            // single-valued.
            if (column.Lookup.AllowMultipleValues.GetValueOrDefault())
                settings["allowMultiple"] = true;
        }

        if (column.DateTime?.Format != null)
            settings["format"] = column.DateTime.Format;

        if (column.Calculated != null)
        {
            settings["formula"] = column.Calculated.Formula!;
            settings["outputType"] = column.Calculated.OutputType!;
        }

        return settings;
    }

    private static Dictionary<string, object> BuildGraphFieldValues(ListItem item)
    {
        // Field names are matched ignoring case, so "Title" and "title" address one entry.
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (item.Fields?.AdditionalData == null)
            return values;

        // Kiota hands JSON arrays and objects over as UntypedNode; they are turned back into the
        // JsonElement that the lookup code below and the field mapper read.
        foreach (var pair in item.Fields.AdditionalData)
            values[pair.Key] = pair.Value is UntypedNode node
                ? JsonSerializer.Deserialize<JsonElement>(KiotaJsonSerializer.SerializeAsStream(node))
                : pair.Value;

        // Keys are copied with ToList because the loop writes into values, and changing a
        // dictionary while its Keys are enumerated throws.
        foreach (var lookupKey in values.Keys.Where(k => k.EndsWith("LookupId", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            // "DeptLookupId" gives "Dept"; a key that is just "LookupId" gives an empty name and
            // is skipped.
            var fieldName = lookupKey.Substring(0, lookupKey.Length - "LookupId".Length);
            if (string.IsNullOrEmpty(fieldName))
                continue;

            // When the display field is absent, display stays null; it is then not structured, so
            // the lookup is combined with a null value.
            values.TryGetValue(fieldName, out var display);
            // Example: {"DeptLookupId": 7, "Dept": "Sales"} leaves Dept as {LookupId: "7",
            // LookupValue: "Sales"}; the LookupId key itself stays in values.
            if (!IsStructuredLookupValue(display!))
                values[fieldName] = CombineGraphLookup(values[lookupKey], display!);
        }

        return values;
    }

    private static bool IsStructuredLookupValue(object display)
    {
        // A JSON object, or a non-empty array whose first item is an object or array, already
        // carries id and value, so it is left alone.
        if (display is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object)
                return true;

            if (element.ValueKind == JsonValueKind.Array && element.GetArrayLength() > 0)
            {
                var firstKind = element.EnumerateArray().First().ValueKind;
                return firstKind is JsonValueKind.Object or JsonValueKind.Array;
            }

            // Scalars, empty arrays and arrays of plain values such as ["A","B"] count as not
            // structured and get combined.
            return false;
        }

        // A string is an IEnumerable<char>, not IEnumerable<object>, so plain text is not
        // structured; a List<string> is, through covariance.
        return display is IDictionary || display is IEnumerable<object>;
    }

    private static object CombineGraphLookup(object idVal, object display)
    {
        // For multi-value lookups ids and displays are paired by index; example ids [3,5] with
        // displays ["A"] give {3,"A"} and {5,"5"}, the id standing in for a missing display.
        if (idVal is JsonElement { ValueKind: JsonValueKind.Array } idArray)
        {
            // JsonElement.ToString gives a number's text and a string's content without quotes, so
            // every id comes out as a string.
            var ids = idArray.EnumerateArray().Select(x => x.ToString()).ToList();
            var displays = display is JsonElement { ValueKind: JsonValueKind.Array } displayArray
                ? displayArray.EnumerateArray().Select(x => x.ToString()).ToList()
                : new List<string>();

            var lookups = new List<object>();
            for (var i = 0; i < ids.Count; i++)
            {
                lookups.Add(new Dictionary<string, object>
                {
                    ["LookupId"] = ids[i],
                    ["LookupValue"] = i < displays.Count ? displays[i] : ids[i],
                });
            }

            return lookups;
        }

        // For a single lookup, JsonElement values become strings and any other value is passed
        // through as it is.
        return new Dictionary<string, object>
        {
            ["LookupId"] = idVal is JsonElement idElement ? idElement.ToString() : idVal,
            ["LookupValue"] = display is JsonElement displayElement ? displayElement.ToString() : display,
        };
    }

    private static IEnumerable<SpPermission> MapGraphPermission(Permission permission, string resourceId, SpPermissionResourceKind resourceKind)
    {
        // Roles that map to no permission level yield nothing at all for this permission.
        var level = PermissionLevelMapper.MapGraphRoles(permission.Roles!);
        if (level == null)
            yield break;

        // One Graph permission can grant several identities, so this lazy iterator may yield many
        // entries, or none when every identity fails to map.
        if (permission.GrantedToIdentitiesV2 != null)
        {
            foreach (var identity in permission.GrantedToIdentitiesV2)
            {
                var mapped = MapGraphIdentity(identity, resourceId, resourceKind, level);
                if (mapped != null)
                    yield return mapped;
            }
        }

        // GrantedToV2 is read in addition to GrantedToIdentitiesV2, not instead of it, so both
        // sources can add entries.
        if (permission.GrantedToV2 != null)
        {
            var mapped = MapGraphIdentity(permission.GrantedToV2, resourceId, resourceKind, level);
            if (mapped != null)
                yield return mapped;
        }
    }
}
