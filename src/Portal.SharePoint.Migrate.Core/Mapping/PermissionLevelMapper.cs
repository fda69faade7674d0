/*
 * Collapses permission names, taken from SharePoint role definitions or from Graph role lists,
 * into the levels "full", "edit", "add" and "view", or null when there is nothing to map.
 */
using System.Collections.Generic;
using System.Linq;

namespace Portal.SharePoint.Migrate.Core.Mapping
{
    public static class PermissionLevelMapper
    {
        public static string MapSharePointRole(string roleName)
        {
            if (string.IsNullOrWhiteSpace(roleName))
            {
                return null;
            }

            string name = roleName.Trim().ToLowerInvariant();

            // Checks run from the highest level down and match substrings, so "Design" gives edit
            // and a name holding both "owner" and "add" gives full. "administrator" must match the
            // whole name.
            if (name.Contains("full control") || name.Contains("owner") || name == "administrator")
            {
                return "full";
            }

            if (name.Contains("design") || name.Contains("edit") || name.Contains("contribute") || name.Contains("write"))
            {
                return "edit";
            }

            if (name.Contains("add"))
            {
                return "add";
            }

            // Read, view, display and any unrecognised level map to view.
            return "view";
        }

        public static string MapGraphRoles(IEnumerable<string> roles)
        {
            if (roles == null)
            {
                return null;
            }

            // Roles must match exactly after trimming and lower-casing, and the strongest role
            // present wins: ["read", "write"] gives edit.
            var normalized = roles.Select(r => r.Trim().ToLowerInvariant()).ToList();

            if (normalized.Any(r => r == "owner" || r == "admin"))
            {
                return "full";
            }

            if (normalized.Any(r => r == "write" || r == "edit"))
            {
                return "edit";
            }

            if (normalized.Any(r => r == "read"))
            {
                return "view";
            }

            // An empty list gives null, while a list made up only of unrecognised roles still
            // gives view.
            if (normalized.Count <= 0)
            {
                return null;
            }

            return "view";
        }
    }
}
