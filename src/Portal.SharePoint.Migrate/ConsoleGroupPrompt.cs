/*
 * Lists the Active Directory groups that Portal lacks and the local SharePoint groups it lacks,
 * then asks at the console whether to create the local groups. The engine awaits the boolean
 * answer.
 */
using Portal.SharePoint.Migrate.Core.Services;

namespace Portal.SharePoint.Migrate;

public sealed class ConsoleGroupPrompt : IMigrationGroupPrompt
{
    public Task<bool> ConfirmCreateLocalGroupsAsync(
        IReadOnlyList<string> localGroupNames,
        IReadOnlyList<string> missingActiveDirectoryGroups,
        CancellationToken cancellationToken = default)
    {
        // The token is checked only once, before any output. After that it is not observed, and
        // ReadLine blocks until a line or end of input arrives.
        cancellationToken.ThrowIfCancellationRequested();

        if (missingActiveDirectoryGroups.Count > 0)
        {
            Console.WriteLine("На Portal не найдены группы Active Directory:");
            foreach (var name in missingActiveDirectoryGroups)
            {
                Console.WriteLine($"  - {name}");
            }

            Console.WriteLine("Импортируйте эти группы из AD и повторите миграцию прав (этап permissions).");
        }

        Console.WriteLine("В Portal нет локальных групп SharePoint:");
        foreach (var name in localGroupNames)
        {
            Console.WriteLine($"  - {name}");
        }

        Console.WriteLine("Создать эти группы и добавить действующих пользователей Portal из состава групп SharePoint? [y/N]");
        // With redirected input, as in piped or scripted runs, the prompt declines without
        // reading, so groups are never created without an interactive answer.
        if (Console.IsInputRedirected)
        {
            Console.WriteLine("Ввод недоступен, локальные группы не созданы. Запустите мастер или повторите этап permissions в интерактивной консоли.");
            return Task.FromResult(false);
        }

        // End of input gives null, which becomes an empty answer and so means no. Any answer
        // starting with y or Cyrillic д, in any case, means yes: "Yes" or "да" give true, while
        // "n" or an empty line give false.
        var answer = Console.ReadLine()?.Trim() ?? string.Empty;
        var create = answer.StartsWith("y", StringComparison.OrdinalIgnoreCase)
            || answer.StartsWith("д", StringComparison.OrdinalIgnoreCase)
            || answer.Equals("yes", StringComparison.OrdinalIgnoreCase);
        return Task.FromResult(create);
    }
}
