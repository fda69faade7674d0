/*
 * Copies a file's earlier versions from a version source into Portal one at a time. A state key is
 * kept for each version through the isImported and markImported callbacks, so a rerun skips
 * versions that are already done. The method first lists the versions and splits them into marked
 * and pending ones. It then uses a "started" marker and the target's archived-version count to
 * decide whether history it did not write should be left alone. Each pending version is buffered,
 * uploaded and marked, and the SharePoint modification time is stamped last. A failure at any step
 * ends the call with the error and the count so far, instead of throwing.
 */
using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Mapping;
using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Core.Services;

/// <summary>
/// Result of a single ImportAsync call. When Completed is false and Error is set, a later call
/// resumes from the versions that are still unmarked.
/// </summary>
public sealed class FileHistoryImportResult
{
    /// <summary>Загружено в этом вызове.</summary>
    public int Imported { get; init; }

    /// <summary>История перенесена полностью и её не нужно догружать.</summary>
    public bool Completed { get; init; }

    /// <summary>Текст ошибки, на которой перенос был прерван.</summary>
    public string? Error { get; init; }

    /// <summary>
    /// Set only in the branch that leaves existing target history untouched. It is informational,
    /// and Completed is true alongside it.
    /// </summary>
    public string? Note { get; init; }
}

public sealed class FileHistoryImporter
{
    /// <summary>
    /// Переносит историю версий файла. Состояние ведётся по каждой версии отдельно, поэтому повторный
    /// запуск продолжает с того места, где остановилась передача.
    /// </summary>
    public async Task<FileHistoryImportResult> ImportAsync(
        IFileVersionSource source,
        IFileVersionTarget target,
        SpFile file,
        string portalLibraryId,
        string portalFileId,
        Func<string, CancellationToken, Task<bool>> isImported,
        Func<string, CancellationToken, Task> markImported,
        CancellationToken cancellationToken = default)
    {
        // A listing failure returns before any state key is read or written, so the whole import
        // can simply be retried.
        IReadOnlyList<SpFileVersion> previous;
        try
        {
            previous = FileVersionOrder.PriorOldestFirst(await source.ListFileVersionsAsync(file, cancellationToken));
        }
        catch (Exception ex)
        {
            return new FileHistoryImportResult { Completed = false, Error = ex.Message };
        }

        var pending = new List<SpFileVersion>();
        // True once any version of this file has been marked by an earlier run. Such a file is
        // treated as ours even if the "started" marker is missing.
        bool anyVersionImported = false;
        foreach (var version in previous)
        {
            var key = FileVersionOrder.StateKey(file.Id, version.Id);
            if (await isImported(key, cancellationToken))
                anyVersionImported = true;
            else
                pending.Add(version);
        }

        // The "started" marker is written before the first upload. A run interrupted after
        // uploading a version but before marking it still counts as ours, so its partial history
        // is not mistaken for foreign history.
        var startedKey = FileVersionOrder.StateKey(file.Id, "started");
        bool started = await isImported(startedKey, cancellationToken);

        // Файл мигрирован не нами, а в истории Portal уже есть версии: их не трогаем и ничего не переносим.
        if (!started && !anyVersionImported &&
            await target.CountArchivedVersionsAsync(portalLibraryId, portalFileId, cancellationToken) > 0)
        {
            return new FileHistoryImportResult
            {
                Completed = true,
                Note = "В Portal уже есть версии файла, история SharePoint не дописывалась",
            };
        }

        // The marker is written only when there is something to upload, so a file with no pending
        // versions never gets it.
        if (pending.Count > 0 && !started)
            await markImported(startedKey, cancellationToken);

        int imported = 0;
        foreach (var version in pending)
        {
            var key = FileVersionOrder.StateKey(file.Id, version.Id);
            try
            {
                await using var stream = await source.DownloadFileVersionAsync(file, version, cancellationToken);
                // The whole version is held in memory, so its length is known and the buffer can
                // be rewound before upload. Memory use grows with the size of the largest version.
                using var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer, cancellationToken);
                // Empty versions are marked without being uploaded and are not counted in
                // Imported, so later runs do not retry them.
                if (buffer.Length == 0)
                {
                    await markImported(key, cancellationToken);
                    continue;
                }

                // Имя и MIME-тип задаются те же, что и у текущей версии.
                buffer.Position = 0;
                await target.ImportPriorFileVersionAsync(
                    portalLibraryId, portalFileId, buffer,
                    file.Name, file.MimeType,
                    FileVersionOrder.CommentOf(version), version.CreatedAt,
                    cancellationToken);
                // Marking comes after the upload, so a failure between the two uploads that
                // version again on the next run.
                await markImported(key, cancellationToken);
                imported++;
            }
            catch (Exception ex)
            {
                // Cancellation is also caught here and reported as an Error result. Versions
                // marked before the failure stay marked, and Imported counts only this call.
                return new FileHistoryImportResult { Imported = imported, Completed = false, Error = ex.Message };
            }
        }

        // После истории проставляется момент изменения файла в SharePoint.
        if (file.Modified.HasValue)
        {
            try
            {
                // If stamping fails, Completed is false even though every version is marked. A
                // rerun then has nothing pending and reaches the stamp again, unless the
                // archived-version check returns first.
                await target.StampFileModifiedAsync(portalLibraryId, portalFileId, file.Modified.Value, cancellationToken);
            }
            catch (Exception ex)
            {
                return new FileHistoryImportResult { Imported = imported, Completed = false, Error = ex.Message };
            }
        }

        return new FileHistoryImportResult
        {
            Imported = imported,
            Completed = true,
        };
    }
}
