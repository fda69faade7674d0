/*
 * Chooses how a library object's permissions are written. Unique permissions are applied whenever
 * SharePoint reports broken inheritance. Otherwise inheritance is restored only when the saved
 * mode is exactly "broken", compared case-sensitively, and is kept for any other mode, null
 * included.
 */
using System;

namespace Portal.SharePoint.Migrate.Core.Mapping
{
    public static class LibraryObjectAclPlan
    {
        public const string Broken = "broken";

        public static LibraryObjectAclAction Decide(bool inheritsInSharePoint, string savedMode)
        {
            if (!inheritsInSharePoint)
            {
                return LibraryObjectAclAction.ApplyUnique;
            }

            if (!string.Equals(savedMode, Broken, StringComparison.Ordinal))
            {
                return LibraryObjectAclAction.KeepInheritance;
            }

            return LibraryObjectAclAction.RestoreInheritance;
        }
    }
}
