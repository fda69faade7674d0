using Portal.SharePoint.Migrate.Core.Mapping;

namespace Portal.SharePoint.Migrate.OnPrem;

/// <summary>
/// SharePoint role names as the level tokens a permission carries ("full", "edit", "add", "view",
/// the permission levels Portal takes), plus "limited" for Limited Access, which SharePoint hands
/// out only so a principal can pass through a web or list to something shared with it further down.
/// </summary>
internal static class OnPremPermissionLevels
{
    private const string LimitedAccess = "limited";

    /// <summary>Higher is stronger: full 5, edit 3, add 2, view 1, limited 0; a blank name -1.</summary>
    public static int RankFromRoleName(string roleName)
        => TryMapRoleToLevel(roleName, out var level)
            ? level switch { "full" => 5, "edit" => 3, "add" => 2, "view" => 1, _ => 0 }
            : -1;

    /// <summary>Any named role maps: Limited Access to "limited", the rest as PermissionLevelMapper reads the name.</summary>
    public static bool TryMapRoleToLevel(string roleName, out string level)
    {
        level = string.Empty;
        if (string.IsNullOrWhiteSpace(roleName))
            return false;
        level = roleName.Contains("limited access", StringComparison.OrdinalIgnoreCase)
            ? LimitedAccess
            : PermissionLevelMapper.MapSharePointRole(roleName);
        return true;
    }

    /// <summary>
    /// The level granted on the object itself. Limited Access grants none (it only passes
    /// a principal through to an object below), so no permission is written for it.
    /// </summary>
    public static bool TryGetLevelGrantedOnObject(string level, out string grantedLevel)
    {
        grantedLevel = level == LimitedAccess ? string.Empty : level;
        return grantedLevel.Length > 0;
    }
}
