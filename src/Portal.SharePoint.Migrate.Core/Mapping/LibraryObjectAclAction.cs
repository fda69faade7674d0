namespace Portal.SharePoint.Migrate.Core.Mapping;

/// <summary>
/// What to do with a library object's or list item's permissions; see LibraryObjectAclPlan.
/// </summary>
public enum LibraryObjectAclAction
{
    KeepInheritance,
    ApplyUnique,
    RestoreInheritance,
}
