using Portal.SharePoint.Migrate.Core.Mapping;

namespace Portal.SharePoint.Migrate.OnPrem;

/// <summary>
/// SharePoint role names as the rights tokens a permission carries ("full", "edit", "add", "view",
/// the permission levels Portal takes), plus "limited" for Limited Access, which SharePoint hands
/// out only so a principal can pass through a web or list to something shared with it further down.
/// </summary>
internal static class OnPremLegacyPermissionTokens
{
    private const string LimitedAccess = "limited";

    /// <summary>Higher is stronger: full 5, edit 3, add 2, view 1, limited 0; a blank name -1.</summary>
    public static int RankFromRoleName(string roleName)
        => TryRoleToLegacyRights(roleName, out var rights)
            ? rights switch { "full" => 5, "edit" => 3, "add" => 2, "view" => 1, _ => 0 }
            : -1;

    /// <summary>Any named role maps: Limited Access to "limited", the rest as PermissionLevelMapper reads the name.</summary>
    public static bool TryRoleToLegacyRights(string roleName, out string rights)
    {
        rights = string.Empty;
        if (string.IsNullOrWhiteSpace(roleName))
            return false;
        rights = roleName.Contains("limited access", StringComparison.OrdinalIgnoreCase)
            ? LimitedAccess
            : PermissionLevelMapper.MapSharePointRole(roleName);
        return true;
    }

    /// <summary>
    /// The level the rights grant on the object itself. Limited Access grants none (it only passes
    /// a principal through to an object below), so no permission is written for it.
    /// </summary>
    public static bool TryMapLegacyRightsToScope(string rights, out string scope)
    {
        scope = rights == LimitedAccess ? string.Empty : rights;
        return scope.Length > 0;
    }
}
