namespace Portal.SharePoint.Migrate.OnPrem;

internal static class OnPremWindowsLogin
{
    /// <summary>
    /// "DOMAIN\user" gives ("user", "DOMAIN") whatever the domain setting says; any other name is
    /// kept whole with the configured domain (blank means none), so "user@domain" works as is.
    /// </summary>
    public static (string Account, string? Domain) Split(string? username, string? domain)
    {
        var name = username?.Trim() ?? string.Empty;
        var slash = name.IndexOf('\\');
        if (slash > 0)
            return (name[(slash + 1)..], name[..slash]);
        return (name, string.IsNullOrWhiteSpace(domain) ? null : domain.Trim());
    }
}
