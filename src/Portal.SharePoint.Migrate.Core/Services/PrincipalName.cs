using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Core.Services;

/// <summary>
/// Определение типа принципала SharePoint и вариантов его имени для сопоставления с Portal.
/// </summary>
public static class PrincipalName
{
    /// <summary>Тип принципала, полученный при обходе SharePoint.</summary>
    public static SpPrincipalKind KindOf(SpPermission permission)
    {
        // A kind recorded during the crawl wins. The "group" string is checked only when that kind
        // says User, and it maps to SharePointGroup, never to an AD group.
        if (permission.PrincipalKind != SpPrincipalKind.User)
            return permission.PrincipalKind;

        if (permission.PrincipalType.Equals("group", StringComparison.OrdinalIgnoreCase))
            return SpPrincipalKind.SharePointGroup;

        return SpPrincipalKind.User;
    }

    /// <summary>Подпись принципала для журнала и диагностики.</summary>
    public static string Label(SpPermission permission)
    {
        var name = permission.PrincipalDisplayName?.Trim();
        var login = permission.PrincipalLogin?.Trim();
        if (string.IsNullOrWhiteSpace(name))
            return string.IsNullOrWhiteSpace(login) ? "без имени" : login!;
        if (string.IsNullOrWhiteSpace(login) || string.Equals(name, login, StringComparison.OrdinalIgnoreCase))
            return name;
        return $"{name} ({login})";
    }

    /// <summary>
    /// Имя локальной группы, которую при необходимости создаёт мигратор.
    /// </summary>
    public static string CreateName(SpPermission permission)
    {
        var title = permission.PrincipalDisplayName?.Trim();
        return string.IsNullOrWhiteSpace(title) ? permission.PrincipalLogin.Trim() : title;
    }

    /// <summary>
    /// Варианты представления входа для сопоставления. Помимо исходных значений добавляются вход без
    /// claims-префикса и без домена.
    /// </summary>
    public static IReadOnlyList<string> Aliases(string? login, string? email, string? displayName)
    {
        // Order matters: display name, login, email, then stripped forms. Blanks are skipped and
        // case-insensitive duplicates are dropped.
        var list = new List<string>();
        Add(list, displayName);
        Add(list, login);
        Add(list, email);

        if (string.IsNullOrWhiteSpace(login))
            return list;

        var value = login.Trim();
        var claims = value.LastIndexOf('|');
        // "i:0#.w|DOM\jdoe" adds "DOM\jdoe" and then "jdoe". A trailing '|' or '\' adds nothing.
        if (claims >= 0 && claims < value.Length - 1)
        {
            value = value[(claims + 1)..];
            Add(list, value);
        }

        var slash = value.IndexOf('\\');
        if (slash >= 0 && slash < value.Length - 1)
            Add(list, value[(slash + 1)..]);

        return list;
    }

    /// <summary>
    /// Тип принципала по битовой маске PrincipalType SharePoint; составные значения
    /// (например, <c>14</c>) разбираются по отдельным битам.
    /// </summary>
    public static SpPrincipalKind FromPrincipalType(int principalType, bool isSharePointGroupObject = false)
    {
        const int distributionList = 2, securityGroup = 4, sharePointGroup = 8;

        // The SharePoint bit is tested first, so 14 (2|4|8) gives SharePointGroup and 6 gives
        // ActiveDirectoryGroup. Values with none of bits 2, 4 or 8, such as 0 or 1, give User.
        if ((principalType & sharePointGroup) == sharePointGroup || isSharePointGroupObject)
            return SpPrincipalKind.SharePointGroup;

        if ((principalType & securityGroup) == securityGroup || (principalType & distributionList) == distributionList)
            return SpPrincipalKind.ActiveDirectoryGroup;

        return SpPrincipalKind.User;
    }

    private static void Add(List<string> list, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;
        var trimmed = value.Trim();
        if (list.Any(item => string.Equals(item, trimmed, StringComparison.OrdinalIgnoreCase)))
            return;
        list.Add(trimmed);
    }
}
