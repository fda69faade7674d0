/*
 * Sorts SharePoint document-library data for migration. It decides which list columns to drop and
 * which names clash with the portal's own columns, and it reads the identity, file name and folder
 * flag out of an item's loose field dictionary. FindItem uses those readers to match a drive
 * object back to its list item: first by drive item id, then by unique id, and last by a name that
 * must be unique among items of the same kind. All name sets and prefix checks ignore case, and
 * ids are compared only after SharePointId.Normalize.
 */
using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Core.Mapping;

public static class DocumentLibraryFields
{
    /// <summary>
    /// Case-insensitive set of column names the portal already uses; IsPortalReserved checks names
    /// against it after trimming.
    /// </summary>
    public static readonly HashSet<string> PortalReservedInternalNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "id", "guid", "name", "item_type", "mime_type", "file_size", "uploaded_by",
        "version_number", "item_number", "created_at", "updated_at", "parent_id",
        "storage_key", "inherits_permissions"
    };

    /// <summary>
    /// Case-insensitive set of SharePoint built-in column names, consulted only after the prefix
    /// checks in ShouldSkipSharePointColumn have passed.
    /// </summary>
    private static readonly HashSet<string> SharePointSystemInternalNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "FileLeafRef", "FileDirRef", "FileRef", "File_x0020_Type", "FileType",
        "FileSizeDisplay", "FSObjType", "HTML_x0020_File_x0020_Type", "FolderChildCount",
        "ItemChildCount", "LinkFilename", "LinkFilenameNoMenu", "LinkFilename2",
        "LinkTitle", "LinkTitleNoMenu", "SelectTitle", "SelectFilename", "Edit",
        "DocIcon", "EditMenuTableStart", "EditMenuTableEnd", "EditMenuTableStart2",
        "EditMenuTableEnd2", "EncodedAbsUrl", "BaseName", "PermMask", "UniqueId",
        "ProgId", "ScopeId", "SyncClientId", "MetaInfo", "_CopySource",
        "_HasCopyDestinations", "_IsCurrentVersion", "_UIVersion", "_UIVersionString",
        "_ModerationStatus", "_ModerationComments", "ModerationStatus", "CheckoutUser",
        "CheckedOutTitle", "CheckedOutUserId", "IsCheckedoutToLocal", "CheckoutExpires",
        "VirusStatus", "InstanceID", "Order", "WorkflowVersion", "WorkflowInstanceID",
        "ParentVersionString", "ParentLeafName", "Combine", "RepairDocument", "AppAuthor",
        "AppEditor", "ContentType", "ContentTypeId", "ID", "GUID", "owshiddenversion",
        "Created", "Modified", "Author", "Editor", "Created_x0020_Date", "Last_x0020_Modified",
        "LastModified", "Name", "Thumbnail", "Preview", "IconOverlay", "SharedWithDetails",
        "SharedWithEvents", "SharingHint", "SMTotalSize", "SMLastModifiedDate",
        "SMTotalFileStreamSize", "SMTotalFileCount", "Restricted", "AccessPolicy",
        "NoExecute", "PrincipalCount", "SortBehavior", "Dirty", "ParentUniqueId",
        "OriginatorId", "StreamHash", "A2ODMountCount", "TriggerFlowInfo",
        "MediaServiceMetadata", "MediaServiceFastMetadata", "MediaServiceAutoTags"
    };

    /// <summary>
    /// A null or blank name is never reserved; " Created_At " counts because the name is trimmed
    /// and compared ignoring case.
    /// </summary>
    public static bool IsPortalReserved(string internalName)
        => !string.IsNullOrWhiteSpace(internalName)
           && PortalReservedInternalNames.Contains(internalName.Trim());

    /// <summary>
    /// Returns true for blank names, names starting with an underscore or "ows", names with one of
    /// the listed prefixes, and names in the built-in set.
    /// </summary>
    public static bool ShouldSkipSharePointColumn(SpField field)
    {
        var name = field.InternalName?.Trim() ?? string.Empty;
        if (name.Length == 0)
            return true;

        if (name.StartsWith('_') || name.StartsWith("ows", StringComparison.OrdinalIgnoreCase))
            return true;

        if (name.StartsWith("MediaService", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("_Compliance", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("_Comment", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("_Like", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Sharing", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return SharePointSystemInternalNames.Contains(name);
    }

    /// <summary>
    /// Tries "UniqueId", then "uniqueId", then "GUID", and returns the first value whose normalized
    /// text is non-empty, so "{AB-CD}" yields "ab-cd". Whitespace-only values fall through to the
    /// next key, and null means no key held a usable value.
    /// </summary>
    public static string? TryGetUniqueId(SpListItem item)
    {
        foreach (var key in new[] { "UniqueId", "uniqueId", "GUID" })
        {
            if (item.FieldValues.TryGetValue(key, out var value) && value is not null)
            {
                var text = SharePointId.Normalize(value.ToString()!);
                if (text.Length > 0)
                    return text;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first non-blank value among "FileLeafRef", "FileLeafRef.", "Name" and
    /// "LinkFilename" as its raw, untrimmed text, or null if none has one.
    /// </summary>
    public static string? TryGetFileLeafRef(SpListItem item)
    {
        foreach (var key in new[] { "FileLeafRef", "FileLeafRef.", "Name", "LinkFilename" })
        {
            if (item.FieldValues.TryGetValue(key, out var value) && value is not null)
            {
                var text = value.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads "FSObjType" first: text "1" or "1.0" means a folder and "0" or "0.0" means not. Any
    /// other text, or a missing key, falls back to whether the content type text contains "Folder",
    /// ignoring case; otherwise the answer is false.
    /// </summary>
    public static bool IsFolderItem(SpListItem item)
    {
        if (item.FieldValues.TryGetValue("FSObjType", out var fsObj) && fsObj is not null)
        {
            var text = fsObj.ToString();
            if (text is "1" or "1.0")
                return true;
            if (text is "0" or "0.0")
                return false;
        }

        if (item.FieldValues.TryGetValue("ContentType", out var contentType) && contentType is not null)
        {
            if ((contentType.ToString() ?? string.Empty).Contains("Folder", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The two id stages return the first hit in list order. A name match is accepted only when
    /// exactly one item of the requested kind carries that name, so two files both named
    /// "Report.docx" give null. Without an object name, only the id stages run.
    /// </summary>
    public static SpListItem? FindItem(IReadOnlyList<SpListItem> items, string objectId, string? objectName, bool folder)
    {
        var normalizedId = SharePointId.Normalize(objectId);

        foreach (var item in items)
        {
            if (!string.IsNullOrEmpty(item.DriveItemId)
                && SharePointId.Normalize(item.DriveItemId!) == normalizedId)
            {
                return item;
            }
        }

        foreach (var item in items)
        {
            var uniqueId = TryGetUniqueId(item);
            // TryGetUniqueId never returns an empty string, so a blank objectId cannot match in
            // this pass.
            if (uniqueId != null && uniqueId == normalizedId)
                return item;
        }

        if (string.IsNullOrWhiteSpace(objectName))
            return null;

        SpListItem? byName = null;
        var nameMatches = 0;
        foreach (var item in items)
        {
            // Filtering by kind stops a folder and a file with the same name from counting against
            // each other.
            if (IsFolderItem(item) != folder)
                continue;
            var leaf = TryGetFileLeafRef(item);
            if (string.Equals(leaf, objectName, StringComparison.OrdinalIgnoreCase))
            {
                byName = item;
                nameMatches++;
            }
        }

        return nameMatches == 1 ? byName : null;
    }
}
