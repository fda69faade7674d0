// Stand-in, not the product: a small in-memory web server on loopback that answers the REST calls
// of the migrator's PortalApiClient, so the migration can be run and tested without a real Portal.
// Written from the client's calls. Sign-in is not rebuilt: any non-blank user name and password
// get a token.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Portal.SharePoint.Migrate.Stubs.PortalServer;

public static class PortalServerApp
{
    public const string DefaultUrl = "http://127.0.0.1:5090";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static void Main(string[] args)
    {
        var url = DefaultUrl;
        var i = Array.IndexOf(args, "--urls");
        if (i >= 0 && i + 1 < args.Length)
            url = args[i + 1];
        var app = Build(url);
        Console.WriteLine($"Stand-in Portal (not the product) on {url}/api");
        app.Run();
    }

    /// <summary>Builds the stand-in on the given loopback URL; the caller starts it.</summary>
    public static WebApplication Build(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var store = new PortalStore(Path.Combine(AppContext.BaseDirectory, "users.json"));

        app.Use(async (context, next) =>
        {
            try
            {
                var request = context.Request;
                if (!HttpMethods.IsGet(request.Method) && request.Path != "/api/auth/login")
                {
                    var header = request.Headers.Authorization.ToString();
                    if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !store.IsToken(header[7..]))
                        throw new PortalError(401, "Нужен вход в Portal");
                }
                await next(context);
            }
            catch (PortalError error)
            {
                context.Response.StatusCode = error.Status;
                await context.Response.WriteAsJsonAsync(new { error = error.Message }, Json);
            }
        });

        // Every answer is built and serialized under the store lock.
        IResult Answer(Func<object?> build) =>
            Results.Text(store.Locked(() => JsonSerializer.Serialize(build(), Json)), "application/json");

        app.MapPost("/api/auth/login", async (HttpRequest r) =>
        {
            var body = await BodyAsync(r);
            return Answer(() => new { token = store.Login((string?)body["username"], (string?)body["password"]) });
        });

        // ---- nodes ----
        app.MapGet("/api/nodes", () => Answer(() => store.NodeTree().Select(NodeJson)));
        app.MapGet("/api/nodes/{id}", (string id) => Answer(() => NodeJson(store.Node(id))));
        app.MapPost("/api/nodes", async (HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            return Answer(() => NodeJson(store.CreateNode(
                (string?)b["title"], (string?)b["slug"], (string?)b["parent_id"], (string?)b["description"])));
        });
        app.MapMethods("/api/nodes/{id}", ["PATCH"], async (string id, HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            return Answer(() =>
            {
                var node = store.Node(id);
                if (b.ContainsKey("parent_id"))
                    store.MoveNode(node, (string?)b["parent_id"]);
                if (b["side_menu_inherits"] is not null)
                    node.SideMenuInherits = (bool)b["side_menu_inherits"]!;
                return NodeJson(node);
            });
        });
        app.MapPost("/api/nodes/{id}/{kind}", async (string id, string kind, HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            return Answer(() => ContainerJson(store.GetOrCreateContainer(
                KindOf(kind), id, (string?)b["title"], (string?)b["slug"], (string?)b["description"])));
        });

        // ---- lists and libraries: containers, fields, views ----
        app.MapGet("/api/{kind}", (string kind) =>
            Answer(() => store.Containers.Where(c => c.Kind == KindOf(kind)).Select(ContainerJson)));
        app.MapGet("/api/{kind}/{id}", (string kind, string id) => Answer(() => ContainerJson(store.Container(kind, id))));
        app.MapDelete("/api/{kind}/{id}", (string kind, string id) =>
            Answer(() => store.Containers.Remove(store.Container(kind, id)) ? new { deleted = id } : null));
        app.MapGet("/api/{kind}/{id}/fields", (string kind, string id) =>
            Answer(() => store.Container(kind, id).Fields.OrderBy(f => f.SortOrder).Select(FieldJson)));
        app.MapPost("/api/{kind}/{id}/fields", async (string kind, string id, HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            return Answer(() => FieldJson(store.CreateField(store.Container(kind, id), b)));
        });
        app.MapMethods("/api/{kind}/{id}/fields/{fieldId}", ["PATCH"], async (string kind, string id, string fieldId, HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            return Answer(() =>
            {
                var field = store.Field(store.Container(kind, id), fieldId);
                store.PatchField(field, b);
                return FieldJson(field);
            });
        });
        app.MapGet("/api/{kind}/{id}/views", (string kind, string id) =>
            Answer(() => store.Container(kind, id).Views.OrderBy(v => v.SortOrder).Select(ViewJson)));
        app.MapPost("/api/{kind}/{id}/views", async (string kind, string id, HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            return Answer(() => ViewJson(store.CreateView(store.Container(kind, id), b)));
        });
        app.MapPut("/api/{kind}/{id}/views/{viewId}", async (string kind, string id, string viewId, HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            return Answer(() =>
            {
                var container = store.Container(kind, id);
                var view = store.View(container, viewId);
                store.ApplyView(container, view, b);
                return ViewJson(view);
            });
        });
        app.MapDelete("/api/{kind}/{id}/views/{viewId}", (string kind, string id, string viewId) => Answer(() =>
        {
            var container = store.Container(kind, id);
            store.DeleteView(container, store.View(container, viewId));
            return new { deleted = viewId };
        }));

        // ---- list rows and attachments ----
        app.MapGet("/api/lists/{id}/items", (string id) =>
            Answer(() => store.Container("lists", id).Rows.Select(RowJson)));
        app.MapGet("/api/lists/{id}/items/count", (string id) =>
            Answer(() => new { count = store.Container("lists", id).Rows.Count }));
        app.MapPost("/api/lists/{id}/quick-edit", async (string id, HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            return Answer(() => store.QuickEdit(store.Container("lists", id), b));
        });
        app.MapPost("/api/lists/{id}/items/{guid}/attachments", async (string id, string guid, HttpRequest r) =>
        {
            var (form, content) = await UploadAsync(r);
            return Answer(() =>
            {
                var row = store.Row(store.Container("lists", id), guid);
                var attachment = store.Attach(row, FileName(form), form.Files["file"]?.ContentType, content);
                row.UpdatedAt = DateTimeOffset.UtcNow;
                return new { attachment.Id, attachment.FileName, size = attachment.Content.Length };
            });
        });

        // ---- library folders, files and versions ----
        app.MapGet("/api/libraries/{id}/items", (string id) =>
            Answer(() => store.Container("libraries", id).Items.Select(ItemJson)));
        app.MapPost("/api/libraries/{id}/folders", async (string id, HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            return Answer(() => ItemJson(store.CreateFolder(
                store.Container("libraries", id), (string?)b["name"], (string?)b["parent_id"], PortalStore.Cells(b["field_values"]))));
        });
        app.MapPost("/api/libraries/{id}/files", async (string id, HttpRequest r) =>
        {
            var (form, content) = await UploadAsync(r);
            var cells = PortalStore.Cells(string.IsNullOrEmpty(form["field_values"]) ? null : JsonNode.Parse(form["field_values"]!));
            return Answer(() => ItemJson(store.UploadFile(
                store.Container("libraries", id), FileName(form), Blank(form["parent_id"]), Blank(form["mime_type"]), content, cells)));
        });
        app.MapMethods("/api/libraries/{id}/items/{itemId}", ["PATCH"], async (string id, string itemId, HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            return Answer(() =>
            {
                var library = store.Container("libraries", id);
                var item = store.Item(library, itemId);
                store.UpdateItemFields(library, item, PortalStore.Cells(b["field_values"]));
                return ItemJson(item);
            });
        });
        app.MapGet("/api/libraries/{id}/files/{fileId}/versions", (string id, string fileId) =>
            Answer(() => VersionsJson(store.Item(store.Container("libraries", id), fileId, "file"))));
        app.MapPost("/api/libraries/{id}/files/{fileId}/versions", async (string id, string fileId, HttpRequest r) =>
        {
            var (form, content) = await UploadAsync(r);
            var createdAt = Blank(form["created_at"]) is { } text
                ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
                : DateTimeOffset.UtcNow;
            return Answer(() =>
            {
                var file = store.Item(store.Container("libraries", id), fileId, "file");
                store.AddArchivedVersion(file, new FileVersion
                {
                    FileName = FileName(form),
                    MimeType = Blank(form["mime_type"]),
                    Content = content,
                    Comment = Blank(form["comment"]),
                    CreatedAt = createdAt,
                });
                return VersionsJson(file);
            });
        });
        app.MapMethods("/api/libraries/{id}/files/{fileId}", ["PATCH"], async (string id, string fileId, HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            return Answer(() =>
            {
                var file = store.Item(store.Container("libraries", id), fileId, "file");
                if (b["updated_at"] is not null)
                    file.UpdatedAt = b["updated_at"]!.GetValue<DateTimeOffset>();
                return ItemJson(file);
            });
        });

        // ---- users, groups ----
        app.MapGet("/api/users", (string? search) => Answer(() => store.SearchUsers(search).Select(u => new
        {
            u.Id, u.Login, u.Email, u.Display, u.IsActive,
        })));
        app.MapGet("/api/groups", (string? search) => Answer(() => store.SearchGroups(search).Select(GroupJson)));
        app.MapPost("/api/groups", async (HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            return Answer(() => GroupJson(store.CreateGroup((string?)b["name"], (string?)b["description"])));
        });
        app.MapPost("/api/groups/{id}/members", async (string id, HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            return Answer(() =>
            {
                store.AddMember(id, (string?)b["user_id"]);
                return new { group_id = id, user_id = (string?)b["user_id"] };
            });
        });

        // ---- permissions ----
        app.MapGet("/api/permissions", () => Answer(() => store.Acls.Select(p => new
        {
            resource = p.Key, p.Value.Inherits, rows = p.Value.Rows, effective = store.Effective(p.Key),
        })));
        app.MapPut("/api/permissions/{type}/{id}/inheritance", async (string type, string id, HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            return Answer(() =>
            {
                var key = store.Resource(type, id, (string?)b["list_id"], (string?)b["library_id"]);
                store.SetInheritance(key, (bool?)b["inherit"] ?? true, (bool?)b["copy_parent"] ?? false);
                return AclJson(store, key);
            });
        });
        app.MapDelete("/api/permissions/{type}/{id}", (string type, string id, string? list_id, string? library_id) => Answer(() =>
        {
            var key = store.Resource(type, id, list_id, library_id);
            store.Acl(key).Rows.Clear();
            return AclJson(store, key);
        }));
        app.MapPut("/api/permissions", async (HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            return Answer(() =>
            {
                var key = store.Resource((string?)b["resource_type"] ?? "", (string?)b["resource_id"] ?? "",
                    (string?)b["list_id"], (string?)b["library_id"]);
                store.UpsertPermission(key, (string?)b["principal_type"], (string?)b["principal_id"], (string?)b["level"]);
                return AclJson(store, key);
            });
        });

        return app;
    }

    private static string KindOf(string kind) =>
        kind is "lists" or "libraries" ? kind : throw new PortalError(404, $"Нет раздела «{kind}»");

    private static async Task<JsonObject> BodyAsync(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
        }
        catch (JsonException ex)
        {
            throw new PortalError(400, $"Тело запроса не JSON: {ex.Message}");
        }
    }

    private static async Task<(IFormCollection Form, byte[] Content)> UploadAsync(HttpRequest request)
    {
        if (!request.HasFormContentType)
            throw new PortalError(400, "Ожидается multipart/form-data");
        var form = await request.ReadFormAsync();
        var file = form.Files["file"] ?? throw new PortalError(400, "Нет части «file»");
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        return (form, buffer.ToArray());
    }

    private static string FileName(IFormCollection form) =>
        Blank(form["file_name"]) ?? form.Files["file"]?.FileName ?? throw new PortalError(400, "Нет имени файла");

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private static object NodeJson(Node n) => new
    {
        n.Id, n.Title, n.Slug, n.ParentId, n.SideMenuInherits, n.Description,
    };

    private static object ContainerJson(Container c) => new
    {
        c.Id, kind = c.Kind == "lists" ? "list" : "library", c.NodeId, c.Title, c.Slug, c.Description,
        rows = c.Rows.Count + c.Items.Count,
    };

    private static object FieldJson(Field f) => new { f.Id, f.InternalName, f.Title, f.FieldType, f.IsRequired, f.SortOrder, f.Settings };

    private static object ViewJson(View v) => new { v.Id, v.Title, v.Slug, v.IsDefault, v.SortOrder, v.Config };

    private static object RowJson(Row r) => new
    {
        r.Guid, r.ItemNumber, r.Values, r.CreatedAt, r.UpdatedAt,
        attachments = r.Attachments.Select(a => new { a.Id, a.FileName, a.ContentType, size = a.Content.Length }),
    };

    private static object ItemJson(LibraryItem i) => new
    {
        i.Id, i.ItemType, i.Name, i.ParentId, i.ItemNumber,
        mime_type = i.Versions.LastOrDefault()?.MimeType,
        file_size = i.Versions.LastOrDefault()?.Content.Length,
        version_number = i.Versions.Count,
        i.Values, i.CreatedAt, i.UpdatedAt,
        versions = VersionsJson(i),
    };

    private static object VersionsJson(LibraryItem file) => file.Versions.Select((v, n) => new
    {
        version_number = n + 1, is_current = n == file.Versions.Count - 1,
        v.FileName, v.MimeType, size = v.Content.Length, v.Comment, v.CreatedAt,
    }).ToList();

    private static object GroupJson(Group g) => new { g.Id, g.Display, g.Login, g.Description, g.Members };

    private static object AclJson(PortalStore store, string key) => new
    {
        resource = key, store.Acl(key).Inherits, rows = store.Acl(key).Rows, effective = store.Effective(key),
    };
}
