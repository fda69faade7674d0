/*
 * Runs before permissions are assigned and finds each group principal that the resolver cannot map
 * to a Portal group. Missing Active Directory groups are only reported. Missing SharePoint local
 * groups can be created on Portal and filled with members that resolve to active Portal users,
 * when createLocalGroups or a prompt allows it. GroupMigrationReport collects the created groups,
 * gaps and errors, and renders them as Russian text. Group creation falls back to looking up an
 * existing group after a failure, and member reading falls back from the name to the login. The
 * resolver cache is cleared at the end so that later permission lookups see the new groups.
 */
using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Core.Services;

/// <summary>Результат попытки создать одну локальную группу на Portal.</summary>
public sealed class LocalGroupProvisionResult
{
    /// <summary>
    /// The value from PrincipalName.CreateName, which is also the name passed to CreateGroupAsync
    /// and listMembers.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>Сколько пользователей добавлено в группу.</summary>
    public int Added { get; init; }

    /// <summary>Пользователи, которых не удалось добавить (нет учётной записи, не активна и т.п.).</summary>
    public IReadOnlyList<string> SkippedUsers { get; init; } = [];

    /// <summary>Вложенные группы SharePoint, которые нельзя добавить как участников программно.</summary>
    public IReadOnlyList<string> NestedGroups { get; init; } = [];

    /// <summary>
    /// Message from the failed member read. The group was still created or found, and it is left
    /// without members.
    /// </summary>
    public string? MemberReadError { get; init; }
}

/// <summary>Что удалось (или не удалось) подготовить на Portal до настоящей миграции прав.</summary>
public sealed class GroupMigrationReport
{
    /// <summary>Группы Active Directory, которых нет на Portal: их нужно импортировать из AD.</summary>
    public List<string> MissingActiveDirectoryGroups { get; } = [];

    /// <summary>Локальные группы SharePoint, которых нет на Portal и которые не были созданы.</summary>
    public List<string> MissingLocalGroups { get; } = [];

    /// <summary>
    /// One entry for each group that was created, or found after a failed create. Entries with
    /// skipped users or a read error are included.
    /// </summary>
    public List<LocalGroupProvisionResult> CreatedLocalGroups { get; } = [];

    /// <summary>Пользователи, не найденные на Portal: права на них не назначены.</summary>
    public List<string> UnresolvedUsers { get; } = [];

    /// <summary>
    /// Entries of the form «name»: message, one for each group where both create and the follow-up
    /// lookup failed.
    /// </summary>
    public List<string> CreateErrors { get; } = [];

    /// <summary>
    /// Created groups are not gaps. They count only toward HasContent.
    /// </summary>
    public bool HasGaps =>
        MissingActiveDirectoryGroups.Count > 0 || MissingLocalGroups.Count > 0 || UnresolvedUsers.Count > 0 || CreateErrors.Count > 0;

    /// <summary>Упорядочивает и убирает дубли, чтобы список не зависел от порядка сканирования иерархии.</summary>
    public void SetUnresolvedUsers(IEnumerable<string> users)
    {
        // Clearing first makes a repeated call replace the list instead of appending to it.
        // Case-insensitive Distinct keeps the first spelling it sees, and then the list is sorted.
        UnresolvedUsers.Clear();
        UnresolvedUsers.AddRange(users
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));
    }

    public bool HasContent => HasGaps || CreatedLocalGroups.Count > 0;

    /// <summary>
    /// Sections always appear in a fixed order: created groups, AD groups, local groups, create
    /// errors, then users. Each section except the last ends with a blank line, and the final Trim
    /// removes the trailing one.
    /// </summary>
    public string ToRussianText()
    {
        if (!HasContent)
            return string.Empty;

        var lines = new List<string>();
        if (CreatedLocalGroups.Count > 0)
        {
            lines.Add("Локальные группы SharePoint созданы. В них добавлены только действующие пользователи Portal:");
            foreach (var group in CreatedLocalGroups)
                lines.Add(FormatCreated(group));
            lines.Add(string.Empty);
        }

        if (MissingActiveDirectoryGroups.Count > 0)
        {
            lines.Add("На Portal не найдены группы Active Directory:");
            foreach (var name in MissingActiveDirectoryGroups)
                lines.Add("- " + name);
            lines.Add("Импортируйте эти группы из AD и повторите миграцию прав (этап permissions).");
            lines.Add(string.Empty);
        }

        if (MissingLocalGroups.Count > 0)
        {
            lines.Add("На Portal не найдены локальные группы SharePoint:");
            foreach (var name in MissingLocalGroups)
                lines.Add("- " + name);
            lines.Add("Запустите этап permissions ещё раз и подтвердите создание этих групп. В них будут добавлены действующие пользователи Portal из состава группы SharePoint.");
            lines.Add(string.Empty);
        }

        if (CreateErrors.Count > 0)
        {
            lines.Add("Не удалось создать локальные группы SharePoint:");
            foreach (var error in CreateErrors)
                lines.Add("- " + error);
            lines.Add(string.Empty);
        }

        if (UnresolvedUsers.Count > 0)
        {
            lines.Add("На Portal не найдены пользователи, права на них не назначены:");
            // Output is capped at 30 users. For example, 42 unresolved users give 30 names plus
            // the line "- и ещё 12".
            foreach (var name in UnresolvedUsers.Take(30))
                lines.Add("- " + name);
            if (UnresolvedUsers.Count > 30)
                lines.Add($"- и ещё {UnresolvedUsers.Count - 30}");
        }

        return string.Join('\n', lines).Trim();
    }

    private static string FormatCreated(LocalGroupProvisionResult group)
    {
        // Builds one line from the member count and then appends clauses for skipped users, nested
        // groups and a read error, each only when present.
        var line = $"- «{group.Name}» — добавлено участников: {group.Added}";
        if (group.SkippedUsers.Count > 0)
            line += $", пропущено {group.SkippedUsers.Count} (нет действующей учётной записи в Portal: {Join(group.SkippedUsers)})";
        if (group.NestedGroups.Count > 0)
            line += ", вложенные группы не добавлены (импортируйте их из AD или создайте локальные группы): " + Join(group.NestedGroups);
        if (!string.IsNullOrWhiteSpace(group.MemberReadError))
            line += ". Не удалось прочитать состав группы: " + group.MemberReadError;
        return line;
    }

    /// <summary>
    /// Caps each list at 15 names. For example, 20 names give 15 names followed by "и ещё 5" as a
    /// sixteenth item.
    /// </summary>
    private static string Join(IReadOnlyList<string> names) => string.Join(", ", Take(names, 15));

    private static IEnumerable<string> Take(IReadOnlyList<string> names, int limit)
    {
        if (names.Count <= limit)
            return names;
        return names.Take(limit).Append($"и ещё {names.Count - limit}");
    }
}

/// <summary>
/// Заранее обрабатывает группы, на которые ссылаются права разделов и документов.
/// Active Directory-группы должны быть заранее загружены из AD. Если локальной группы SharePoint нет
/// на Portal, мигратор может создать её и наполнить действующими пользователями из SharePoint.
/// </summary>
public sealed class PermissionGroupPreparer
{
    public async Task<GroupMigrationReport> PrepareAsync(
        IReadOnlyList<SpPermission> permissions,
        PrincipalResolver resolver,
        IPortalGroupAdmin portal,
        Func<string, CancellationToken, Task<IReadOnlyList<SpGroupMember>>> listMembers,
        IMigrationGroupPrompt? prompt,
        bool? createLocalGroups,
        CancellationToken cancellationToken = default)
    {
        var report = new GroupMigrationReport();
        // Both maps are keyed by CreateName, ignoring case. TryAdd keeps the first permission for
        // a name, and that permission's login and email are used later for creation and member
        // reads.
        var missingLocal = new Dictionary<string, SpPermission>(StringComparer.OrdinalIgnoreCase);
        var missingAd = new Dictionary<string, SpPermission>(StringComparer.OrdinalIgnoreCase);

        foreach (var permission in permissions)
        {
            // KindOf turns a User whose PrincipalType is "group" into SharePointGroup, so only
            // true users are skipped here.
            var kind = PrincipalName.KindOf(permission);
            if (kind == SpPrincipalKind.User)
                continue;

            var resolved = await resolver.ResolveAsync(
                permission.PrincipalLogin, "group", permission.PrincipalEmail, permission.PrincipalDisplayName, cancellationToken);
            if (resolved is not null)
                continue;

            var name = PrincipalName.CreateName(permission);
            (kind == SpPrincipalKind.ActiveDirectoryGroup ? missingAd : missingLocal).TryAdd(name, permission);
        }

        // Keys are used for matching, but the report shows Label, which adds the login in
        // parentheses when it differs from the display name.
        report.MissingActiveDirectoryGroups.AddRange(missingAd.Values
            .Select(PrincipalName.Label)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));

        // Returns without prompting and without clearing the resolver cache when no local groups
        // are missing.
        if (missingLocal.Count == 0)
            return report;

        var localNames = missingLocal.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        // An explicit createLocalGroups value wins, even over a prompt. When it is null, the
        // prompt decides, and a null prompt means nothing is created. For example, false lists
        // every group as missing.
        bool create = createLocalGroups is { } decided
            ? decided
            : prompt is not null && await prompt.ConfirmCreateLocalGroupsAsync(
                localNames, report.MissingActiveDirectoryGroups, cancellationToken);
        if (!create)
        {
            report.MissingLocalGroups.AddRange(localNames);
            return report;
        }

        // Groups are processed in name order. A failure for one group is recorded and the loop
        // moves on to the next. Cancellation is checked between groups and is thrown, not
        // recorded.
        foreach (var (name, permission) in missingLocal.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                report.CreatedLocalGroups.Add(await CreateLocalGroupAsync(permission, resolver, portal, listMembers, cancellationToken));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                report.CreateErrors.Add($"«{name}»: {ex.Message}");
            }
        }

        // Кэш сбрасывается, чтобы созданные группы находились при назначении прав.
        resolver.ClearCache();
        return report;
    }

    private static async Task<LocalGroupProvisionResult> CreateLocalGroupAsync(
        SpPermission permission,
        PrincipalResolver resolver,
        IPortalGroupAdmin portal,
        Func<string, CancellationToken, Task<IReadOnlyList<SpGroupMember>>> listMembers,
        CancellationToken cancellationToken)
    {
        var name = PrincipalName.CreateName(permission);
        string groupId;
        try
        {
            // Any exception triggers the fallback. If the lookup still finds nothing, the bare
            // throw rethrows the original create error, which PrepareAsync records in
            // CreateErrors.
            groupId = await portal.CreateGroupAsync(name, "Локальная группа SharePoint, создана при миграции", cancellationToken);
        }
        catch (Exception)
        {
            // Группа могла уже существовать: после сброса кэша она ищется повторно и используется найденная.
            resolver.ClearCache();
            var existing = await resolver.ResolveAsync(
                permission.PrincipalLogin, "group", permission.PrincipalEmail, permission.PrincipalDisplayName, cancellationToken);
            if (existing is null)
                throw;
            groupId = existing.Id;
        }

        string? readError = null;
        IReadOnlyList<SpGroupMember> members;
        try
        {
            // ReadMembersAsync may call listMembers twice. If both calls fail, the error is
            // recorded in MemberReadError instead of being thrown.
            members = await ReadMembersAsync(permission, name, listMembers, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Если состав недоступен, группа остаётся пустой, а ошибка попадает в отчёт.
            members = [];
            readError = ex.Message;
        }

        int added = 0;
        var skipped = new List<string>();
        var nested = new List<string>();
        foreach (var member in members)
        {
            // Non-user members are only listed by label, preferring the trimmed display name and
            // then the login. A member with neither is dropped without being recorded.
            if (member.Kind != SpPrincipalKind.User)
            {
                var label = member.DisplayName?.Trim();
                if (string.IsNullOrWhiteSpace(label))
                    label = member.Login;
                if (!string.IsNullOrWhiteSpace(label))
                    nested.Add(label);
                continue;
            }

            // Members that are unresolved or inactive are skipped. Their label is recorded only
            // when it is not blank.
            var user = await resolver.ResolveAsync(member.Login, "user", member.Email, member.DisplayName, cancellationToken);
            var memberLabel = string.IsNullOrWhiteSpace(member.DisplayName) ? member.Login : member.DisplayName.Trim();
            if (user is null || !user.IsActive)
            {
                if (!string.IsNullOrWhiteSpace(memberLabel))
                    skipped.Add(memberLabel);
                continue;
            }

            try
            {
                await portal.AddGroupMemberAsync(groupId, user.Id, cancellationToken);
                added++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed add is recorded among SkippedUsers with the error message appended, so
                // SkippedUsers.Count includes both cases.
                skipped.Add($"{memberLabel} ({ex.Message})");
            }
        }

        return new LocalGroupProvisionResult
        {
            Name = name,
            Added = added,
            SkippedUsers = skipped,
            NestedGroups = nested,
            MemberReadError = readError,
        };
    }

    /// <summary>
    /// Tries the group name first and, on failure, the raw login. For example, name "Editors" and
    /// login "Site Editors" give two calls. When the two match ignoring case, the filter lets the
    /// first exception propagate.
    /// </summary>
    private static async Task<IReadOnlyList<SpGroupMember>> ReadMembersAsync(
        SpPermission permission,
        string name,
        Func<string, CancellationToken, Task<IReadOnlyList<SpGroupMember>>> listMembers,
        CancellationToken cancellationToken)
    {
        try
        {
            return await listMembers(name, cancellationToken);
        }
        catch (Exception) when (!string.Equals(name, permission.PrincipalLogin, StringComparison.OrdinalIgnoreCase))
        {
            return await listMembers(permission.PrincipalLogin, cancellationToken);
        }
    }
}
