namespace Portal.SharePoint.Migrate.Core.Abstractions;

public sealed class PortalFieldCreateRequest
{
    public required string InternalName { get; init; }
    public required string Title { get; init; }
    public required string FieldType { get; init; }
    public bool IsRequired { get; init; }
    public int SortOrder { get; init; }
    public Dictionary<string, object?>? Settings { get; init; }
}

public sealed class PortalFieldInfo
{
    public required string Id { get; init; }
    public string? InternalName { get; init; }
    public string? FieldType { get; init; }
}

public sealed class PortalPrincipalOption
{
    public required string Id { get; init; }
    public required string Display { get; init; }
    public string? Login { get; init; }
    public string? Email { get; init; }
    public bool IsActive { get; init; }
}

public sealed class QuickEditCreateRow
{
    /// <summary>"sp-" + the source item id; echoed back in the result.</summary>
    public required string ClientRowId { get; init; }
    /// <summary>Keyed by Portal field id.</summary>
    public Dictionary<string, object?> FieldValues { get; init; } = new();
}

public sealed class QuickEditUpdateRow
{
    public required string ItemRef { get; init; }
    public Dictionary<string, object?> FieldValues { get; init; } = new();
}

/// <summary>
/// What a quick-edit batch did: the rows created (with their Portal guid) and the rows refused.
/// </summary>
public sealed class QuickEditResult
{
    public List<QuickEditCreated> Created { get; init; } = new();
    public List<QuickEditError> Errors { get; init; } = new();
}

public sealed record QuickEditCreated(string ClientRowId, string Guid);

public sealed record QuickEditError(string? ClientRowId, string Message);

public sealed class PortalPermissionRequest
{
    /// <summary>"node", "list", "library", "file" or "list_item".</summary>
    public required string ResourceType { get; init; }
    public required string ResourceId { get; init; }
    public string? ListId { get; init; }
    public string? LibraryId { get; init; }
    /// <summary>"user" or "group".</summary>
    public required string PrincipalType { get; init; }
    public required string PrincipalId { get; init; }
    /// <summary>"full", "edit", "add" or "view".</summary>
    public required string PermissionLevel { get; init; }
}
