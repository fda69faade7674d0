/*
 * Maps a SharePoint user or group to a portal principal. Each lookup checks a per-instance cache
 * first, then the configured principal map for every alias, then searches the portal, stopping at
 * the first alias that yields exact matches. Results, including failed lookups, stay cached until
 * ClearCache is called. Only the principal type "group" takes the group path; every other type is
 * resolved as a user.
 */
using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Configuration;

namespace Portal.SharePoint.Migrate.Core.Services;

public sealed class PrincipalResolver
{
    private readonly IPortalPrincipalSearch _portal;
    /// <summary>
    /// Copy of the scope's principal map, keyed case-insensitively so config entries match aliases
    /// whatever their case.
    /// </summary>
    private readonly Dictionary<string, string> _configMap;
    private readonly Dictionary<string, ResolvedPrincipal> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    public PrincipalResolver(IPortalPrincipalSearch portal, ScopeConfig scope)
    {
        _portal = portal;
        _configMap = new Dictionary<string, string>(scope.PrincipalMap, StringComparer.OrdinalIgnoreCase);
    }

    public void ClearCache() => _cache.Clear();

    public async Task<ResolvedPrincipal?> ResolveAsync(
        string principalLogin,
        string principalType,
        string? email = null,
        string? displayName = null,
        CancellationToken cancellationToken = default)
    {
        var isGroup = principalType.Equals("group", StringComparison.OrdinalIgnoreCase);
        // The key combines all four inputs, so the same login with a different email or display
        // name is resolved and cached separately.
        var cacheKey = $"{principalType}:{principalLogin}:{email}:{displayName}";
        if (_cache.TryGetValue(cacheKey, out var cached))
            return cached;

        // Group aliases are built without the email, so an email never steers group resolution.
        var aliases = isGroup
            ? PrincipalName.Aliases(principalLogin, null, displayName)
            : PrincipalName.Aliases(principalLogin, email, displayName);

        foreach (var candidate in aliases)
        {
            // Config wins over search: the first alias found in the map yields an active principal
            // whose display is the given display name, or the login when none is given.
            if (_configMap.TryGetValue(candidate, out var portalId))
            {
                var resolved = new ResolvedPrincipal(
                    isGroup ? "group" : "user",
                    portalId,
                    displayName ?? principalLogin,
                    IsActive: true);
                _cache[cacheKey] = resolved;
                return resolved;
            }
        }

        var result = isGroup
            ? await FindExactGroupAsync(aliases, displayName, cancellationToken)
            : await FindExactUserAsync(aliases, principalLogin, email, displayName, cancellationToken);

        // A null result is cached too, so a principal that was not found stays unresolved until
        // ClearCache runs.
        _cache[cacheKey] = result!;
        return result;
    }

    /// <summary>
    /// Searches by each alias in turn and keeps groups whose display or login equals any alias,
    /// dropping duplicate ids. The loop stops after the first alias that gives a match, and Choose
    /// then picks among those groups.
    /// </summary>
    private async Task<ResolvedPrincipal?> FindExactGroupAsync(
        IReadOnlyList<string> aliases,
        string? displayName,
        CancellationToken cancellationToken)
    {
        if (aliases.Count == 0)
            return null;

        var matches = new List<PortalPrincipalOption>();
        foreach (var alias in aliases)
        {
            var groups = await _portal.SearchGroupsAsync(alias, cancellationToken);
            foreach (var group in groups)
            {
                if (aliases.Any(name =>
                    string.Equals(group.Display, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(group.Login, name, StringComparison.OrdinalIgnoreCase))
                    && matches.All(existing =>
                        !string.Equals(existing.Id, group.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    matches.Add(group);
                }
            }

            if (matches.Count > 0)
                break;
        }

        var chosen = Choose(matches, displayName);
        return chosen == null ? null : new ResolvedPrincipal("group", chosen.Id, chosen.Display);
    }

    /// <summary>
    /// Runs the same alias-by-alias search, filtered by IsExactUser. If nothing matches and there
    /// is neither an email nor a login, it tries a display-name search, accepted only when exactly
    /// one user's display equals that name.
    /// </summary>
    private async Task<ResolvedPrincipal?> FindExactUserAsync(
        IReadOnlyList<string> aliases,
        string principalLogin,
        string? email,
        string? displayName,
        CancellationToken cancellationToken)
    {
        if (aliases.Count == 0)
            return null;

        var matches = new List<PortalPrincipalOption>();
        foreach (var alias in aliases)
        {
            var users = await _portal.SearchUsersAsync(alias, cancellationToken);
            foreach (var user in users)
            {
                if (IsExactUser(user, principalLogin, email, aliases)
                    && matches.All(existing =>
                        !string.Equals(existing.Id, user.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    matches.Add(user);
                }
            }

            if (matches.Count > 0)
                break;
        }

        if (matches.Count == 0
            && string.IsNullOrWhiteSpace(email)
            && string.IsNullOrWhiteSpace(principalLogin)
            && !string.IsNullOrWhiteSpace(displayName))
        {
            var exactDisplayMatches = (await _portal.SearchUsersAsync(displayName, cancellationToken))
                .Where(user => string.Equals(user.Display, displayName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (exactDisplayMatches.Count == 1)
                matches.Add(exactDisplayMatches[0]);
        }

        // Prefers a match whose login equals an alias over one that matched only by email;
        // otherwise it takes the first match.
        var chosen = matches.FirstOrDefault(user =>
            !string.IsNullOrWhiteSpace(user.Login)
            && aliases.Any(alias => string.Equals(user.Login, alias, StringComparison.OrdinalIgnoreCase)))
            ?? matches.FirstOrDefault();

        return chosen == null
            ? null
            : new ResolvedPrincipal("user", chosen.Id, chosen.Display, chosen.IsActive);
    }

    /// <summary>
    /// A user is exact if its login equals an alias, its email equals the given email, or its login
    /// equals the principal login. Blank inputs never match.
    /// </summary>
    private static bool IsExactUser(PortalPrincipalOption user, string principalLogin, string? email, IReadOnlyList<string> aliases)
    {
        if (!string.IsNullOrWhiteSpace(user.Login) && aliases.Any(alias => string.Equals(user.Login, alias, StringComparison.OrdinalIgnoreCase)))
            return true;
        if (!string.IsNullOrWhiteSpace(email) && string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase))
            return true;
        if (!string.IsNullOrWhiteSpace(principalLogin) && string.Equals(user.Login, principalLogin, StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// Picks the match whose display equals the preferred name, ignoring case; otherwise it returns
    /// the first match in search order.
    /// </summary>
    private static PortalPrincipalOption? Choose(
        List<PortalPrincipalOption> matches,
        string? preferredName)
    {
        if (matches.Count == 0)
            return null;
        if (!string.IsNullOrWhiteSpace(preferredName))
        {
            var exact = matches.FirstOrDefault(group =>
                string.Equals(group.Display, preferredName, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
                return exact;
        }

        return matches[0];
    }
}
