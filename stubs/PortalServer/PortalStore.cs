// Stand-in, not the product: the in-memory data of the stand-in Portal server that the migrator's
// PortalApiClient talks to in development and tests. Written from the client's calls.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Portal.SharePoint.Migrate.Stubs.PortalServer;

/// <summary>A refusal answered as <c>{"error": message}</c> with the given status.</summary>
public sealed class PortalError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed class Node
{
    public required string Id { get; init; }
    public required string Title { get; set; }
    public required string Slug { get; set; }
    public string? ParentId { get; set; }
    public string? Description { get; set; }
    public bool SideMenuInherits { get; set; }
}

public sealed class Field
{
    public required string Id { get; init; }
    public required string InternalName { get; init; }
    public required string Title { get; set; }
    public required string FieldType { get; set; }
    public bool IsRequired { get; set; }
    public int SortOrder { get; set; }
    public JsonObject Settings { get; set; } = new();
}

public sealed class View
{
    public required string Id { get; init; }
    public required string Title { get; set; }
    public required string Slug { get; set; }
    public bool IsDefault { get; set; }
    public int SortOrder { get; set; }
    public JsonNode? Config { get; set; }
}

public sealed class Attachment
{
    public required string Id { get; init; }
    public required string FileName { get; init; }
    public string? ContentType { get; set; }
    public byte[] Content { get; set; } = [];
}

public sealed class Row
{
    public required string Guid { get; init; }
    public int ItemNumber { get; init; }
    public Dictionary<string, JsonNode?> Values { get; set; } = new();
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<Attachment> Attachments { get; } = new();
}

public sealed class FileVersion
{
    public required string FileName { get; init; }
    public string? MimeType { get; init; }
    public byte[] Content { get; init; } = [];
    public string? Comment { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>A library folder or file; a file's last version is its current one.</summary>
public sealed class LibraryItem
{
    public required string Id { get; init; }
    public required string ItemType { get; init; }
    public required string Name { get; init; }
    public string? ParentId { get; init; }
    public int ItemNumber { get; init; }
    public Dictionary<string, JsonNode?> Values { get; set; } = new();
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<FileVersion> Versions { get; } = new();
}

public sealed class Container
{
    public required string Id { get; init; }
    /// <summary>"lists" or "libraries", as in the routes.</summary>
    public required string Kind { get; init; }
    public required string NodeId { get; init; }
    public required string Title { get; set; }
    public required string Slug { get; init; }
    public string? Description { get; set; }
    public List<Field> Fields { get; } = new();
    public List<View> Views { get; } = new();
    public List<Row> Rows { get; } = new();
    public List<LibraryItem> Items { get; } = new();
    public int LastItemNumber { get; set; }
}

public sealed class User
{
    public required string Id { get; init; }
    public required string Login { get; init; }
    public string? Email { get; init; }
    public required string Display { get; init; }
    public bool IsActive { get; init; }
}

public sealed class Group
{
    public required string Id { get; init; }
    public required string Display { get; init; }
    public string? Login { get; init; }
    public string? Description { get; init; }
    public List<string> Members { get; } = new();
}

public sealed class PermissionRow
{
    public required string PrincipalType { get; init; }
    public required string PrincipalId { get; init; }
    public required string Level { get; set; }
}

/// <summary>Inheritance flag and explicit rows of one resource ("type:id").</summary>
public sealed class Acl
{
    public bool Inherits { get; set; } = true;
    public List<PermissionRow> Rows { get; } = new();
}

/// <summary>
/// Everything the stand-in Portal holds. Every public member takes the one lock, so concurrent
/// uploads see a consistent store.
/// </summary>
public sealed class PortalStore
{
    private static readonly HashSet<string> FieldTypes = new(StringComparer.Ordinal)
    {
        "text", "multiline_text", "html_text", "choice", "number", "date", "datetime", "boolean",
        "person", "lookup", "link",
    };

    private static readonly HashSet<string> ExpressionFunctions = new(StringComparer.Ordinal)
    {
        "if", "isBlank", "eq", "ne", "lt", "le", "gt", "ge", "format", "concat",
    };

    private static readonly HashSet<string> Levels = new(StringComparer.Ordinal) { "view", "add", "edit", "full" };

    private readonly object _gate = new();
    private int _lastId;
    public List<Node> Nodes { get; } = new();
    public List<Container> Containers { get; } = new();
    public List<User> Users { get; } = new();
    public List<Group> Groups { get; } = new();
    public Dictionary<string, Acl> Acls { get; } = new(StringComparer.Ordinal);
    private readonly HashSet<string> _tokens = new(StringComparer.Ordinal);

    public PortalStore(string usersFile)
    {
        Nodes.Add(new Node { Id = NextId(), Title = "Портал", Slug = "portal" });
        using var stream = File.OpenRead(usersFile);
        var seed = JsonNode.Parse(stream)!["users"]!.AsArray();
        foreach (var user in seed)
        {
            Users.Add(new User
            {
                Id = NextId(),
                Login = (string)user!["login"]!,
                Email = (string?)user["email"],
                Display = (string)user["display"]!,
                IsActive = (bool?)user["active"] ?? true,
            });
        }
    }

    /// <summary>Runs an action under the store lock.</summary>
    public T Locked<T>(Func<T> action)
    {
        lock (_gate)
        {
            return action();
        }
    }

    private string NextId() => (++_lastId).ToString();

    // ---- sign-in (not rebuilt: any non-blank pair gets a token) ----

    public string Login(string? username, string? password) => Locked(() =>
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            throw new PortalError(401, "Неверное имя пользователя или пароль");
        var token = Guid.NewGuid().ToString("N");
        _tokens.Add(token);
        return token;
    });

    public bool IsToken(string token) => Locked(() => _tokens.Contains(token));

    // ---- nodes ----

    public Node Node(string id) =>
        Nodes.FirstOrDefault(n => n.Id == id) ?? throw new PortalError(404, $"Узел {id} не найден");

    /// <summary>The tree in depth-first order, children by title.</summary>
    public List<Node> NodeTree()
    {
        var result = new List<Node>();
        void Walk(string? parentId)
        {
            foreach (var child in Nodes.Where(n => n.ParentId == parentId).OrderBy(n => n.Title, StringComparer.CurrentCulture))
            {
                result.Add(child);
                Walk(child.Id);
            }
        }
        Walk(null);
        return result;
    }

    public Node CreateNode(string? title, string? slug, string? parentId, string? description)
    {
        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(slug))
            throw new PortalError(400, "Укажите название и адрес узла");
        parentId = string.IsNullOrEmpty(parentId) ? null : Node(parentId).Id;
        if (Nodes.Any(n => n.ParentId == parentId && string.Equals(n.Slug, slug, StringComparison.OrdinalIgnoreCase)))
            throw new PortalError(409, $"Адрес «{slug}» на этом уровне уже занят");
        var node = new Node { Id = NextId(), Title = title, Slug = slug, ParentId = parentId, Description = description };
        Nodes.Add(node);
        return node;
    }

    public void MoveNode(Node node, string? parentId)
    {
        node.ParentId = string.IsNullOrEmpty(parentId) ? null : Node(parentId).Id;
    }

    // ---- lists and libraries ----

    public Container Container(string kind, string id)
    {
        var found = Containers.FirstOrDefault(c => c.Id == id && c.Kind == kind);
        return found ?? throw new PortalError(404, kind == "libraries" ? $"Библиотека {id} не найдена" : $"Список {id} не найден");
    }

    /// <summary>Gets or creates the container at this address under the node; a new one gets its default view.</summary>
    public Container GetOrCreateContainer(string kind, string nodeId, string? title, string? slug, string? description)
    {
        var node = Node(nodeId);
        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(slug))
            throw new PortalError(400, "Укажите название и адрес");
        var existing = Containers.FirstOrDefault(c =>
            c.NodeId == node.Id && c.Kind == kind && string.Equals(c.Slug, slug, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
            return existing;
        var container = new Container { Id = NextId(), Kind = kind, NodeId = node.Id, Title = title, Slug = slug, Description = description };
        container.Views.Add(new View
        {
            Id = NextId(),
            Title = kind == "libraries" ? "Все документы" : "Все элементы",
            Slug = "all",
            IsDefault = true,
        });
        Containers.Add(container);
        return container;
    }

    public Field Field(Container container, string fieldId) =>
        container.Fields.FirstOrDefault(f => f.Id == fieldId) ?? throw new PortalError(404, $"Колонка {fieldId} не найдена");

    /// <summary>
    /// Adds a column; one with the same internal name is returned as it is. An expression must
    /// parse and may refer only to columns the container already has.
    /// </summary>
    public Field CreateField(Container container, JsonObject body)
    {
        var internalName = (string?)body["internal_name"];
        var fieldType = (string?)body["field_type"];
        if (string.IsNullOrWhiteSpace(internalName))
            throw new PortalError(400, "Укажите внутреннее имя колонки");
        var existing = container.Fields.FirstOrDefault(f => f.InternalName == internalName);
        if (existing is not null)
            return existing;
        CheckFieldType(fieldType);
        var settings = body["settings"] as JsonObject ?? new JsonObject();
        if (settings["expression"] is JsonValue expression && expression.TryGetValue(out string? text) && text.Length > 0)
        {
            var error = CheckExpression(text, container.Fields.Select(f => f.InternalName).ToHashSet(StringComparer.Ordinal));
            if (error is not null)
                throw new PortalError(422, $"Выражение колонки «{internalName}» отклонено: {error}");
        }
        var field = new Field
        {
            Id = NextId(),
            InternalName = internalName,
            Title = (string?)body["title"] ?? internalName,
            FieldType = fieldType!,
            IsRequired = (bool?)body["is_required"] ?? false,
            SortOrder = (int?)body["sort_order"] ?? container.Fields.Count,
            Settings = (JsonObject)settings.DeepClone(),
        };
        container.Fields.Add(field);
        return field;
    }

    public void PatchField(Field field, JsonObject body)
    {
        if (body["field_type"] is not null)
        {
            var fieldType = (string?)body["field_type"];
            CheckFieldType(fieldType);
            field.FieldType = fieldType!;
        }
        if (body["is_required"] is not null)
            field.IsRequired = (bool)body["is_required"]!;
        if (body["settings"] is JsonObject settings)
        {
            foreach (var (key, value) in settings)
                field.Settings[key] = value?.DeepClone();
        }
    }

    private static void CheckFieldType(string? fieldType)
    {
        if (fieldType is null || !FieldTypes.Contains(fieldType))
            throw new PortalError(400, $"Неизвестный тип колонки «{fieldType}»");
    }

    /// <summary>
    /// Null when the expression is acceptable: known functions, true/false, numbers, quoted
    /// strings, + - * /, and bare names of existing columns.
    /// </summary>
    public static string? CheckExpression(string expression, HashSet<string> columns)
    {
        var depth = 0;
        var i = 0;
        while (i < expression.Length)
        {
            var c = expression[i];
            if (char.IsWhiteSpace(c) || c is ',' or '+' or '-' or '*' or '/')
            {
                i++;
            }
            else if (c == '"')
            {
                i++;
                while (i < expression.Length && expression[i] != '"')
                    i += expression[i] == '\\' ? 2 : 1;
                if (i >= expression.Length)
                    return "незакрытая строка";
                i++;
            }
            else if (char.IsDigit(c) || c == '.')
            {
                while (i < expression.Length && (char.IsDigit(expression[i]) || expression[i] == '.'))
                    i++;
            }
            else if (char.IsLetter(c) || c == '_')
            {
                var start = i;
                while (i < expression.Length && (char.IsLetterOrDigit(expression[i]) || expression[i] == '_'))
                    i++;
                var name = expression[start..i];
                var next = i;
                while (next < expression.Length && char.IsWhiteSpace(expression[next]))
                    next++;
                if (next < expression.Length && expression[next] == '(')
                {
                    if (!ExpressionFunctions.Contains(name))
                        return $"неизвестная функция «{name}»";
                }
                else if (name is not ("true" or "false") && !columns.Contains(name))
                {
                    return $"нет колонки «{name}»";
                }
            }
            else if (c == '(')
            {
                depth++;
                i++;
            }
            else if (c == ')')
            {
                if (--depth < 0)
                    return "лишняя закрывающая скобка";
                i++;
            }
            else
            {
                return $"недопустимый символ «{c}»";
            }
        }
        return depth == 0 ? null : "не закрыта скобка";
    }

    // ---- views ----

    public View View(Container container, string viewId) =>
        container.Views.FirstOrDefault(v => v.Id == viewId) ?? throw new PortalError(404, $"Представление {viewId} не найдено");

    public View CreateView(Container container, JsonObject body)
    {
        var view = new View { Id = NextId(), Title = "", Slug = "" };
        ApplyView(container, view, body);
        if (string.IsNullOrWhiteSpace(view.Title))
            throw new PortalError(400, "Укажите название представления");
        container.Views.Add(view);
        return view;
    }

    /// <summary>Sets what the body carries; a slug taken by another view gets a number suffix, and a new default replaces the old one.</summary>
    public void ApplyView(Container container, View view, JsonObject body)
    {
        if (body["title"] is not null)
            view.Title = (string)body["title"]!;
        if (body["sort_order"] is not null)
            view.SortOrder = (int)body["sort_order"]!;
        if (body.ContainsKey("config"))
            view.Config = body["config"]?.DeepClone();
        if (body["slug"] is not null || string.IsNullOrEmpty(view.Slug))
        {
            var wanted = string.IsNullOrWhiteSpace((string?)body["slug"]) ? "view" : (string)body["slug"]!;
            var slug = wanted;
            for (var n = 2; container.Views.Any(v => v != view && string.Equals(v.Slug, slug, StringComparison.OrdinalIgnoreCase)); n++)
                slug = $"{wanted}-{n}";
            view.Slug = slug;
        }
        if ((bool?)body["is_default"] == true)
        {
            foreach (var other in container.Views)
                other.IsDefault = false;
            view.IsDefault = true;
        }
    }

    public void DeleteView(Container container, View view)
    {
        if (view.IsDefault)
            throw new PortalError(409, "Представление по умолчанию удалить нельзя");
        container.Views.Remove(view);
    }

    // ---- rows and library objects ----

    /// <summary>
    /// Null when the cells are acceptable: every key is a column of the container, every
    /// required column holds a value, and every choice value is one of the column's options.
    /// </summary>
    public static string? CheckValues(Container container, IEnumerable<string> givenKeys, Dictionary<string, JsonNode?> merged)
    {
        foreach (var key in givenKeys)
        {
            if (container.Fields.All(f => f.Id != key))
                return $"Колонка {key} не найдена";
        }
        foreach (var field in container.Fields)
        {
            merged.TryGetValue(field.Id, out var value);
            if (field.IsRequired && IsBlank(value))
                return $"Не заполнена обязательная колонка «{field.Title}»";
            if (field.FieldType != "choice" || IsBlank(value))
                continue;
            var options = (field.Settings["choices"] as JsonArray)?.Select(o => o?.ToString()).ToHashSet(StringComparer.Ordinal) ?? [];
            var values = value is JsonArray array ? array.Select(v => v?.ToString()).ToList() : [value!.ToString()];
            if (values.Count > 1 && (bool?)field.Settings["allowMultiple"] != true)
                return $"Колонка «{field.Title}» принимает одно значение";
            var unknown = values.FirstOrDefault(v => !options.Contains(v));
            if (unknown is not null)
                return $"Значения «{unknown}» нет среди вариантов колонки «{field.Title}»";
        }
        return null;
    }

    private static bool IsBlank(JsonNode? value) => value switch
    {
        null => true,
        JsonArray array => array.Count == 0,
        JsonValue v when v.GetValueKind() == JsonValueKind.String => string.IsNullOrWhiteSpace(v.GetValue<string>()),
        _ => false,
    };

    public static Dictionary<string, JsonNode?> Cells(JsonNode? values) =>
        (values as JsonObject)?.ToDictionary(p => p.Key, p => p.Value?.DeepClone()) ?? new();

    /// <summary>Creates and updates rows one by one; a refused row goes into the errors and the others land.</summary>
    public JsonObject QuickEdit(Container list, JsonObject body)
    {
        var created = new JsonArray();
        var updated = new JsonArray();
        var errors = new JsonArray();
        foreach (var entry in body["create"] as JsonArray ?? [])
        {
            var clientRowId = (string?)entry?["client_row_id"];
            var cells = Cells(entry?["field_values"]);
            var error = CheckValues(list, cells.Keys, cells);
            if (error is not null)
            {
                errors.Add(new JsonObject { ["client_row_id"] = clientRowId, ["message"] = error });
                continue;
            }
            var row = new Row { Guid = Guid.NewGuid().ToString(), ItemNumber = ++list.LastItemNumber, Values = cells };
            list.Rows.Add(row);
            created.Add(new JsonObject { ["client_row_id"] = clientRowId, ["guid"] = row.Guid });
        }
        foreach (var entry in body["update"] as JsonArray ?? [])
        {
            var itemRef = (string?)entry?["item_ref"];
            var row = list.Rows.FirstOrDefault(r => r.Guid == itemRef);
            var cells = Cells(entry?["field_values"]);
            var merged = row is null ? null : Merge(row.Values, cells);
            var error = row is null ? $"Строка {itemRef} не найдена" : CheckValues(list, cells.Keys, merged!);
            if (error is not null)
            {
                errors.Add(new JsonObject { ["client_row_id"] = itemRef, ["message"] = error });
                continue;
            }
            row!.Values = merged!;
            row.UpdatedAt = DateTimeOffset.UtcNow;
            updated.Add(itemRef);
        }
        return new JsonObject { ["created"] = created, ["updated"] = updated, ["errors"] = errors };
    }

    public static Dictionary<string, JsonNode?> Merge(Dictionary<string, JsonNode?> current, Dictionary<string, JsonNode?> changes)
    {
        var merged = new Dictionary<string, JsonNode?>(current);
        foreach (var (key, value) in changes)
            merged[key] = value;
        return merged;
    }

    public Row Row(Container list, string guid) =>
        list.Rows.FirstOrDefault(r => r.Guid == guid) ?? throw new PortalError(404, $"Строка {guid} не найдена");

    public Attachment Attach(Row row, string fileName, string? contentType, byte[] content)
    {
        // A name already on the row gets the new content.
        var attachment = row.Attachments.FirstOrDefault(a => a.FileName == fileName);
        if (attachment is null)
        {
            attachment = new Attachment { Id = NextId(), FileName = fileName };
            row.Attachments.Add(attachment);
        }
        attachment.ContentType = contentType;
        attachment.Content = content;
        return attachment;
    }

    public LibraryItem Item(Container library, string id, string? itemType = null) =>
        library.Items.FirstOrDefault(i => i.Id == id && (itemType is null || i.ItemType == itemType))
        ?? throw new PortalError(404, itemType == "folder" ? $"Папка {id} не найдена" : $"Файл {id} не найден");

    private string? Parent(Container library, string? parentId) =>
        string.IsNullOrEmpty(parentId) ? null : Item(library, parentId, "folder").Id;

    /// <summary>Gets or creates the folder with this name in the parent.</summary>
    public LibraryItem CreateFolder(Container library, string? name, string? parentId, Dictionary<string, JsonNode?> cells)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new PortalError(400, "Укажите имя папки");
        var parent = Parent(library, parentId);
        var existing = library.Items.FirstOrDefault(i => i.ItemType == "folder" && i.ParentId == parent && i.Name == name);
        if (existing is not null)
            return existing;
        CheckOrThrow(library, cells.Keys, cells);
        var folder = new LibraryItem { Id = NextId(), ItemType = "folder", Name = name, ParentId = parent, ItemNumber = ++library.LastItemNumber, Values = cells };
        library.Items.Add(folder);
        return folder;
    }

    public LibraryItem UploadFile(Container library, string fileName, string? parentId, string? mimeType, byte[] content, Dictionary<string, JsonNode?> cells)
    {
        var parent = Parent(library, parentId);
        if (library.Items.Any(i => i.ItemType == "file" && i.ParentId == parent && i.Name == fileName))
            throw new PortalError(409, $"Файл «{fileName}» в этой папке уже есть");
        CheckOrThrow(library, cells.Keys, cells);
        var file = new LibraryItem { Id = NextId(), ItemType = "file", Name = fileName, ParentId = parent, ItemNumber = ++library.LastItemNumber, Values = cells };
        file.Versions.Add(new FileVersion { FileName = fileName, MimeType = mimeType, Content = content });
        library.Items.Add(file);
        return file;
    }

    public void UpdateItemFields(Container library, LibraryItem item, Dictionary<string, JsonNode?> cells)
    {
        var merged = Merge(item.Values, cells);
        CheckOrThrow(library, cells.Keys, merged);
        item.Values = merged;
        item.UpdatedAt = DateTimeOffset.UtcNow;
    }

    private static void CheckOrThrow(Container library, IEnumerable<string> keys, Dictionary<string, JsonNode?> merged)
    {
        var error = CheckValues(library, keys, merged);
        if (error is not null)
            throw new PortalError(422, error);
    }

    /// <summary>Puts an archived version just under the current one.</summary>
    public void AddArchivedVersion(LibraryItem file, FileVersion version) =>
        file.Versions.Insert(file.Versions.Count - 1, version);

    // ---- users, groups, permissions ----

    public List<User> SearchUsers(string? search) =>
        Users.Where(u => Matches(search, u.Login, u.Email, u.Display)).ToList();

    public List<Group> SearchGroups(string? search) =>
        Groups.Where(g => Matches(search, g.Login, g.Display)).ToList();

    private static bool Matches(string? search, params string?[] values) =>
        string.IsNullOrWhiteSpace(search)
        || values.Any(v => v?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) == true);

    public Group CreateGroup(string? name, string? description)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new PortalError(400, "Укажите название группы");
        if (Groups.Any(g => string.Equals(g.Display, name, StringComparison.OrdinalIgnoreCase)))
            throw new PortalError(409, $"Группа «{name}» уже есть");
        var group = new Group { Id = NextId(), Display = name, Description = description };
        Groups.Add(group);
        return group;
    }

    public void AddMember(string groupId, string? userId)
    {
        var group = Groups.FirstOrDefault(g => g.Id == groupId) ?? throw new PortalError(404, $"Группа {groupId} не найдена");
        var user = Users.FirstOrDefault(u => u.Id == userId) ?? throw new PortalError(404, $"Пользователь {userId} не найден");
        if (!user.IsActive)
            throw new PortalError(422, $"Пользователь «{user.Display}» неактивен");
        if (!group.Members.Contains(user.Id))
            group.Members.Add(user.Id);
    }

    /// <summary>The ACL key ("type:id") of an existing resource.</summary>
    public string Resource(string type, string id, string? listId, string? libraryId)
    {
        switch (type)
        {
            case "node":
                Node(id);
                break;
            case "list":
            case "library":
                Container(type == "list" ? "lists" : "libraries", id);
                break;
            case "file":
                Item(Container("libraries", libraryId ?? ""), id);
                break;
            case "list_item":
                Row(Container("lists", listId ?? ""), id);
                break;
            default:
                throw new PortalError(400, $"Неизвестный тип ресурса «{type}»");
        }
        return $"{type}:{id}";
    }

    public Acl Acl(string key)
    {
        if (!Acls.TryGetValue(key, out var acl))
        {
            acl = new Acl { Inherits = !key.StartsWith("node:", StringComparison.Ordinal) };
            Acls[key] = acl;
        }
        return acl;
    }

    /// <summary>The rows that apply: a resource that inherits takes its parent's.</summary>
    public List<PermissionRow> Effective(string key)
    {
        var acl = Acl(key);
        if (!acl.Inherits || !TryParentKey(key, out var parentKey))
            return acl.Rows;
        return Effective(parentKey);
    }

    private bool TryParentKey(string key, out string parentKey)
    {
        parentKey = "";
        var split = key.IndexOf(':');
        var (type, id) = (key[..split], key[(split + 1)..]);
        string? parent = type switch
        {
            "list" or "library" => Containers.FirstOrDefault(c => c.Id == id) is { } c ? $"node:{c.NodeId}" : null,
            "file" => Containers.SelectMany(c => c.Items.Select(i => (c, i))).FirstOrDefault(p => p.i.Id == id) is ({ } lib, { } item)
                ? item.ParentId is null ? $"library:{lib.Id}" : $"file:{item.ParentId}"
                : null,
            "list_item" => Containers.FirstOrDefault(c => c.Rows.Any(r => r.Guid == id)) is { } l ? $"list:{l.Id}" : null,
            _ => null,
        };
        if (parent is null)
            return false;
        parentKey = parent;
        return true;
    }

    /// <summary>
    /// Restoring inheritance drops the explicit rows. Breaking an already broken resource changes
    /// nothing; otherwise copyParent starts it with the rows it inherited.
    /// </summary>
    public void SetInheritance(string key, bool inherit, bool copyParent)
    {
        var acl = Acl(key);
        if (inherit)
        {
            acl.Inherits = true;
            acl.Rows.Clear();
            return;
        }
        if (!acl.Inherits)
            return;
        var inherited = copyParent && TryParentKey(key, out var parentKey) ? Effective(parentKey).ToList() : [];
        acl.Inherits = false;
        acl.Rows.Clear();
        acl.Rows.AddRange(inherited.Select(r => new PermissionRow { PrincipalType = r.PrincipalType, PrincipalId = r.PrincipalId, Level = r.Level }));
    }

    public void UpsertPermission(string key, string? principalType, string? principalId, string? level)
    {
        if (level is null || !Levels.Contains(level))
            throw new PortalError(400, $"Неизвестный уровень доступа «{level}»");
        if (principalType == "user")
        {
            if (Users.All(u => u.Id != principalId))
                throw new PortalError(404, $"Пользователь {principalId} не найден");
        }
        else if (principalType == "group")
        {
            if (Groups.All(g => g.Id != principalId))
                throw new PortalError(404, $"Группа {principalId} не найдена");
        }
        else
        {
            throw new PortalError(400, $"Неизвестный тип участника «{principalType}»");
        }
        var acl = Acl(key);
        var row = acl.Rows.FirstOrDefault(r => r.PrincipalType == principalType && r.PrincipalId == principalId);
        if (row is null)
            acl.Rows.Add(new PermissionRow { PrincipalType = principalType, PrincipalId = principalId!, Level = level });
        else
            row.Level = level;
    }
}
