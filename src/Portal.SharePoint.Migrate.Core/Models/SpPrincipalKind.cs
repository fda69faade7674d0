namespace Portal.SharePoint.Migrate.Core.Models;

/// <summary>
/// What a permission's principal is. User is the default, so an unset kind means a person.
/// </summary>
public enum SpPrincipalKind
{
    User,
    SharePointGroup,
    ActiveDirectoryGroup,
}

/// <summary>
/// What a permission is granted on.
/// </summary>
public enum SpPermissionResourceKind
{
    Site,
    List,
    ListItem,
}
