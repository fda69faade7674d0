/*
 * Makes ids comparable: "{AB-12}" becomes "ab-12", and blank input becomes empty.
 */
namespace Portal.SharePoint.Migrate.Core.Mapping;

public static class SharePointId
{
    public static string Normalize(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return string.Empty;

        return id.Trim()
            .Trim('{', '}')
            .ToLowerInvariant();
    }

    /// <summary>
    /// The item id is only trimmed, so ("{AB}", " 7 ") gives "ab:7".
    /// </summary>
    public static string ItemKey(string listId, string itemId)
        => Normalize(listId) + ":" + itemId.Trim();
}
