// Stand-in, not SharePoint: the few SharePoint REST (/_api/web/...) reads that the Graph source
// makes (attachments, file bytes, unique-permission flags, list views, list and item role
// assignments, site group members), answered from the demo site in site.json in the odata=nometadata shape. Any
// bearer token is accepted; a request without one gets 401.
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Portal.SharePoint.Migrate.Stubs.SharePointServer;

public static partial class SharePointRestRoutes
{
    [GeneratedRegex(@"^/lists\(guid'(?<list>[^']+)'\)(?<rest>/.*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex ListPath();

    [GeneratedRegex(@"^/items\((?<item>\d+)\)/(?<what>AttachmentFiles|RoleAssignments)$", RegexOptions.IgnoreCase)]
    private static partial Regex ItemPath();

    [GeneratedRegex(@"^/GetFileByServerRelativeUrl\('(?<url>.*)'\)/\$value$", RegexOptions.IgnoreCase)]
    private static partial Regex FilePath();

    [GeneratedRegex(@"^/sitegroups/getbyname\('(?<name>.*)'\)/users$", RegexOptions.IgnoreCase)]
    private static partial Regex GroupUsersPath();

    /// <summary>
    /// Handles GET "{web}/_api/web/..." ahead of the routes: the /_api part can follow any web's
    /// path, which a route template cannot express.
    /// </summary>
    internal static void Map(WebApplication app, SiteData site)
    {
        app.Use(async (http, next) =>
        {
            var path = http.Request.Path.Value ?? "";
            var at = path.IndexOf("/_api/web", StringComparison.OrdinalIgnoreCase);
            // Only GET requests under /_api/web are answered; every other method or path goes on
            // to the next handler, whereas SharePoint's REST API also takes writes there.
            if (!HttpMethods.IsGet(http.Request.Method) || at < 0)
            {
                await next(http);
                return;
            }

            if (!http.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                await Results.Json(Error("Access denied: no bearer token."), statusCode: 401).ExecuteAsync(http);
                return;
            }

            var webUrl = Uri.UnescapeDataString(path[..at]);
            var web = site.AllWebs().FirstOrDefault(candidate => string.Equals(candidate.ServerRelativeUrl, webUrl, StringComparison.OrdinalIgnoreCase));
            var result = web == null
                ? Results.Json(Error("Web " + webUrl + " was not found."), statusCode: 404)
                : Answer(http, site, web, Uri.UnescapeDataString(path[(at + "/_api/web".Length)..]));
            await result.ExecuteAsync(http);
        });
    }

    private static IResult Answer(HttpContext http, SiteData site, WebData web, string rest)
    {
        if (FilePath().Match(rest) is { Success: true } file)
        {
            var content = site.FindContent(file.Groups["url"].Value.Replace("''", "'"));
            return content == null
                ? Results.Json(Error("File not found."), statusCode: 404)
                : Results.Bytes(Encoding.UTF8.GetBytes(content), "application/octet-stream");
        }

        if (GroupUsersPath().Match(rest) is { Success: true } groupUsers)
        {
            var name = groupUsers.Groups["name"].Value.Replace("''", "'");
            var group = site.Groups.FirstOrDefault(candidate => string.Equals(candidate.Title, name, StringComparison.OrdinalIgnoreCase));
            if (group == null)
                return Results.Json(Error("Group cannot be found."), statusCode: 404);
            return Results.Json(new Dictionary<string, object?>
            {
                ["value"] = group.MemberIds
                    .Select(id => site.Users.FirstOrDefault(user => user.Id == id))
                    .Where(user => user != null)
                    .Select(user => Principal(user!, null))
                    .ToList()
            });
        }

        if (ListPath().Match(rest) is not { Success: true } listMatch
            || !Guid.TryParse(listMatch.Groups["list"].Value, out var listId)
            || web.Lists.FirstOrDefault(candidate => candidate.Id == listId) is not { } list)
        {
            return Results.Json(Error("Not found: " + rest), statusCode: 404);
        }

        var listRest = listMatch.Groups["rest"].Value;
        if (listRest == "")
            return Results.Json(new Dictionary<string, object?> { ["Id"] = list.Id, ["Title"] = list.Title, ["HasUniqueRoleAssignments"] = list.RoleAssignments != null });
        if (listRest.Equals("/RoleAssignments", StringComparison.OrdinalIgnoreCase))
            return Results.Json(new Dictionary<string, object?> { ["value"] = RoleAssignments(site, list.RoleAssignments ?? []) });
        if (listRest.Equals("/views", StringComparison.OrdinalIgnoreCase))
            return Results.Json(new Dictionary<string, object?>
            {
                ["value"] = list.Views.Select(view => new Dictionary<string, object?>
                {
                    ["Id"] = view.Id, ["Title"] = view.Title, ["DefaultView"] = view.DefaultView, ["Hidden"] = view.Hidden,
                    ["PersonalView"] = view.PersonalView, ["ViewType"] = view.ViewType, ["ServerRelativeUrl"] = view.ServerRelativeUrl,
                    ["RowLimit"] = view.RowLimit, ["ViewQuery"] = view.ViewQuery,
                    ["ViewFields"] = new Dictionary<string, object?> { ["Items"] = view.ViewFields },
                }).ToList()
            });
        if (listRest.Equals("/items", StringComparison.OrdinalIgnoreCase))
            return GraphRoutes.Page(http, list.Items, item => new Dictionary<string, object?>
            {
                ["Id"] = item.Id,
                ["ID"] = item.Id,
                ["FileRef"] = list.BaseTemplate == 101 ? item.ServerRelativeUrl(list) : $"{list.RootFolderUrl}/{item.Id}_.000",
                ["FileSystemObjectType"] = item.IsFolder ? 1 : 0,
                ["HasUniqueRoleAssignments"] = item.RoleAssignments != null,
            }, "odata.nextLink");

        // Any item read other than AttachmentFiles or RoleAssignments gets 404 here, including the
        // item itself, which SharePoint serves.
        if (ItemPath().Match(listRest) is not { Success: true } itemMatch
            || list.Items.FirstOrDefault(candidate => candidate.Id == int.Parse(itemMatch.Groups["item"].Value)) is not { } item)
        {
            return Results.Json(Error("Item does not exist."), statusCode: 404);
        }

        return itemMatch.Groups["what"].Value.Equals("AttachmentFiles", StringComparison.OrdinalIgnoreCase)
            ? Results.Json(new Dictionary<string, object?>
            {
                ["value"] = item.Attachments.Select(attachment => new Dictionary<string, object?>
                {
                    ["FileName"] = attachment.FileName,
                    ["ServerRelativeUrl"] = attachment.ServerRelativeUrl(list, item),
                }).ToList()
            })
            : Results.Json(new Dictionary<string, object?> { ["value"] = RoleAssignments(site, item.RoleAssignments ?? []) });
    }

    private static List<Dictionary<string, object?>> RoleAssignments(SiteData site, List<RoleAssignmentData> assignments)
        => assignments
            .Select(assignment => (assignment, site.FindPrincipal(assignment.PrincipalId)))
            .Where(entry => entry.Item2.User != null || entry.Item2.Group != null)
            .Select(entry => new Dictionary<string, object?>
            {
                ["PrincipalId"] = entry.assignment.PrincipalId,
                ["Member"] = Principal(entry.Item2.User, entry.Item2.Group),
                ["RoleDefinitionBindings"] = entry.assignment.RoleDefinitionIds
                    .Select(id => site.RoleDefinitions.FirstOrDefault(role => role.Id == id))
                    .Where(role => role != null)
                    .Select(role => new Dictionary<string, object?> { ["Id"] = role!.Id, ["Name"] = role.Name, ["RoleTypeKind"] = role.RoleTypeKind })
                    .ToList(),
            })
            .ToList();

    /// <summary>A user (PrincipalType 1, or 4 for a security group) or a SharePoint group (8).</summary>
    private static Dictionary<string, object?> Principal(UserData? user, GroupData? group)
        => user != null
            ? new() { ["Id"] = user.Id, ["LoginName"] = user.LoginName, ["Title"] = user.Title, ["Email"] = user.Email ?? "", ["PrincipalType"] = user.PrincipalType }
            : new() { ["Id"] = group!.Id, ["LoginName"] = group.Title, ["Title"] = group.Title, ["Description"] = group.Description, ["PrincipalType"] = 8 };

    /// <summary>
    /// Every error carries the same code whatever the failure, whereas SharePoint varies the code
    /// with the exception.
    /// </summary>
    private static object Error(string message)
        => new Dictionary<string, object?> { ["odata.error"] = new Dictionary<string, object?> { ["code"] = "-1, Microsoft.SharePoint.SPException", ["message"] = new Dictionary<string, object?> { ["lang"] = "en-US", ["value"] = message } } };
}
