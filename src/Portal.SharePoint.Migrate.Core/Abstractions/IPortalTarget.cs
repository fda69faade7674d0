namespace Portal.SharePoint.Migrate.Core.Abstractions;

/// <summary>
/// The Portal side of the migration. A failed call throws with the HTTP status and Portal's
/// message in the exception text; rows that Portal refuses come back in
/// <see cref="QuickEditResult.Errors"/>. One instance is shared by concurrent uploads.
/// </summary>
public interface IPortalTarget : IPortalPrincipalSearch, IPortalGroupAdmin, IFileVersionTarget
{
    /// <summary>Signs in; cheap when already signed in.</summary>
    Task AuthenticateAsync(CancellationToken cancellationToken);
    /// <summary>The id of the top node, or null when Portal has none.</summary>
    Task<string?> FindPortalRootNodeIdAsync(CancellationToken cancellationToken);
    /// <summary>Moves the node under the parent; true when it was moved.</summary>
    Task<bool> EnsureNodeParentAsync(string nodeId, string parentNodeId, CancellationToken cancellationToken);
    /// <summary>Sets the side-menu inheritance flag; true when it changed.</summary>
    Task<bool> SetSideMenuInheritanceAsync(string nodeId, bool inherit, CancellationToken cancellationToken);
    Task<string> CreateNodeAsync(string title, string address, string? parentNodeId, string? description, CancellationToken cancellationToken);
    /// <summary>Gets or creates the list at this address under the node.</summary>
    Task<string> CreateListAsync(string nodeId, string title, string address, string? description, CancellationToken cancellationToken);
    /// <summary>Gets or creates the library at this address under the node.</summary>
    Task<string> CreateLibraryAsync(string nodeId, string title, string address, string? description, CancellationToken cancellationToken);
    Task<IReadOnlyList<PortalFieldInfo>> GetListFieldsAsync(string listId, CancellationToken cancellationToken);
    Task<IReadOnlyList<PortalFieldInfo>> GetLibraryFieldsAsync(string libraryId, CancellationToken cancellationToken);
    Task<PortalFieldInfo> CreateListFieldAsync(string listId, PortalFieldCreateRequest request, CancellationToken cancellationToken);
    Task<PortalFieldInfo> CreateLibraryFieldAsync(string libraryId, PortalFieldCreateRequest request, CancellationToken cancellationToken);
    Task SetFieldTypeAsync(string containerId, string fieldId, string fieldType, bool isLibrary, CancellationToken cancellationToken);
    Task SetFieldRequiredAsync(string containerId, string fieldId, bool required, bool isLibrary, CancellationToken cancellationToken);
    /// <summary>Replaces the field's whole choice catalog.</summary>
    Task SetChoiceOptionsAsync(string containerId, string fieldId, List<string> choices, bool allowMultiple, bool isLibrary, CancellationToken cancellationToken);
    /// <summary>Deletes the container's RSS views and returns how many went.</summary>
    Task<int> DeleteRssViewsAsync(string containerId, bool isLibrary, CancellationToken cancellationToken);
    /// <summary>
    /// Creates or updates a view and returns its id. A container keeps exactly one default view;
    /// adoptDefault takes over the default view Portal made with the container.
    /// </summary>
    Task<string> UpsertViewAsync(string containerId, bool isLibrary, string title, string slug, bool isDefault, int sortOrder,
        Dictionary<string, object> config, string? existingViewId, bool adoptDefault, CancellationToken cancellationToken);
    Task<int> CountListItemsAsync(string listId, CancellationToken cancellationToken);
    Task<QuickEditResult> QuickEditItemsAsync(string listId, List<QuickEditCreateRow> rows, CancellationToken cancellationToken);
    Task<QuickEditResult> QuickEditUpdateItemsAsync(string listId, List<QuickEditUpdateRow> rows, CancellationToken cancellationToken);
    Task<string> UploadAttachmentAsync(string listId, string itemRef, string fileName, Stream content, string? contentType, CancellationToken cancellationToken);
    Task<string> CreateFolderAsync(string libraryId, string name, string? parentFolderId, CancellationToken cancellationToken,
        Dictionary<string, object?>? fieldValues = null);
    Task<string> UploadFileAsync(string libraryId, string fileName, Stream content, string? parentFolderId, string? mimeType,
        CancellationToken cancellationToken, Dictionary<string, object?>? fieldValues = null);
    Task UpdateLibraryFileFieldsAsync(string libraryId, string fileOrFolderId, Dictionary<string, object?> values, CancellationToken cancellationToken);
    /// <summary>resourceType is "list" or "library". copyParent copies the inherited rows when breaking.</summary>
    Task SetInheritanceAsync(string resourceType, string resourceId, bool inherit, bool copyParent, CancellationToken cancellationToken);
    Task SetFileInheritanceAsync(string libraryId, string fileId, bool inherit, bool copyParent, CancellationToken cancellationToken);
    Task ClearFilePermissionsAsync(string libraryId, string fileId, CancellationToken cancellationToken);
    Task SetItemInheritanceAsync(string listId, string itemId, bool inherit, bool copyParent, CancellationToken cancellationToken);
    Task ClearItemPermissionsAsync(string listId, string itemId, CancellationToken cancellationToken);
    Task UpsertPermissionAsync(PortalPermissionRequest request, CancellationToken cancellationToken);
}

public interface IPortalPrincipalSearch
{
    Task<IReadOnlyList<PortalPrincipalOption>> SearchUsersAsync(string query, CancellationToken cancellationToken);
    Task<IReadOnlyList<PortalPrincipalOption>> SearchGroupsAsync(string query, CancellationToken cancellationToken);
}

public interface IPortalGroupAdmin
{
    /// <summary>Creates a Portal group and returns its id.</summary>
    Task<string> CreateGroupAsync(string name, string description, CancellationToken cancellationToken);
    Task AddGroupMemberAsync(string groupId, string userId, CancellationToken cancellationToken);
}

public interface IFileVersionTarget
{
    Task<int> CountArchivedVersionsAsync(string portalLibraryId, string portalFileId, CancellationToken cancellationToken);
    /// <summary>Adds an archived version under the file's current one.</summary>
    Task ImportPriorFileVersionAsync(string portalLibraryId, string portalFileId, Stream content, string fileName,
        string? mimeType, string? comment, DateTimeOffset? createdAt, CancellationToken cancellationToken);
    Task StampFileModifiedAsync(string portalLibraryId, string portalFileId, DateTimeOffset modified, CancellationToken cancellationToken);
}
