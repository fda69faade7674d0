/*
 * Manages UI migration jobs, each kept as a folder under a jobs root that holds migration.yaml, a
 * state database, a log file and a discovery report. Sessions are cached in a concurrent
 * dictionary: CreateSession adds them, and GetSession loads them from disk on a cache miss.
 * Discover, plan, run, resume and align-fields all go through RunExclusiveAsync. It lets one of
 * these operations run at a time across all jobs, points the global Serilog logger at the job's
 * log file, builds a MigrationEngine, and clears the running flags and the shared cancellation
 * source when it ends. Deletion releases logger and state-file handles when no run holds the lock,
 * then retries removing the folder.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Portal.SharePoint.Migrate.Core.Configuration;
using Portal.SharePoint.Migrate.Core.Engine;
using Portal.SharePoint.Migrate.Core.Mapping;
using Portal.SharePoint.Migrate.Core.Models;
using Portal.SharePoint.Migrate.Core.State;
using Portal.SharePoint.Migrate.Factories;
using Portal.SharePoint.Migrate.Portal;
using Portal.SharePoint.Migrate.Core.Abstractions;
using Serilog;

namespace Portal.SharePoint.Migrate.Ui;

public sealed partial class MigrationJobService
{
    /// <summary>
    /// Full path resolved once in the constructor; each job folder is a direct child of it, named
    /// by the job id.
    /// </summary>
    private readonly string _jobsRoot;
    /// <summary>
    /// Shared with the UI; both the idle logger and every per-job logger write into it, so log
    /// lines survive logger swaps.
    /// </summary>
    private readonly LogRingBuffer _logs;
    /// <summary>
    /// Single-slot lock taken with a zero timeout, so a second operation fails at once instead of
    /// queuing; DeleteSession also probes it to learn whether a run is active.
    /// </summary>
    private readonly SemaphoreSlim _runLock = new(1, 1);
    /// <summary>
    /// Cache keyed by job id; IsRunning, RunningOperation and LastError live only on these cached
    /// instances, so every caller must get sessions through GetSession to see them.
    /// </summary>
    private readonly ConcurrentDictionary<string, MigrationSession> _sessions = new();
    /// <summary>
    /// One gate for the whole service, shared by the engine and the UI; since only one run exists
    /// at a time, at most one run uses it.
    /// </summary>
    private readonly GroupPromptGate _groupPrompt = new();
    /// <summary>
    /// Non-null only while RunExclusiveAsync holds _runLock; Cancel reads it from other threads.
    /// </summary>
    private CancellationTokenSource? _runCts;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public MigrationJobService(string jobsRoot, LogRingBuffer logs)
    {
        // The resolved root is created even when neither candidate holds jobs, so later
        // enumeration never meets a missing folder.
        _jobsRoot = ResolveJobsRoot(jobsRoot);
        _logs = logs;
        Directory.CreateDirectory(_jobsRoot);
    }

    /// <summary>
    /// Uses the given jobs folder when it holds saved jobs; otherwise falls back to a folder
    /// of the same name beside the current directory if that one holds saved jobs.
    /// </summary>
    public static string ResolveJobsRoot(string jobsRoot)
    {
        // A relative path is resolved against the current directory.
        var root = Path.GetFullPath(jobsRoot);
        if (HasJobs(root))
        {
            return root;
        }

        // Example: jobsRoot "jobs" with current directory C:\app\bin gives root C:\app\bin\jobs;
        // if that has no jobs, C:\app\jobs is tried.
        var parent = Directory.GetParent(Directory.GetCurrentDirectory())?.FullName;
        if (parent is not null)
        {
            // TrimEnd keeps "jobs\" from yielding an empty file name; only the last path segment
            // of root is reused, even when root is absolute elsewhere.
            var sibling = Path.Combine(parent, Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
            if (HasJobs(sibling))
            {
                return sibling;
            }
        }

        // Neither location holds jobs, so the original full path is used.
        return root;
    }

    /// <summary>
    /// A folder counts only when at least one direct subfolder contains migration.yaml; deeper
    /// nesting is not searched.
    /// </summary>
    private static bool HasJobs(string directory) =>
        Directory.Exists(directory) &&
        Directory.EnumerateDirectories(directory).Any(path => File.Exists(Path.Combine(path, "migration.yaml")));

    public LogRingBuffer Logs => _logs;

    public MigrationSession CreateSession(MigrationConfig config)
    {
        // Forced off before validation and saving, so a stored UI job never has it set.
        config.Source.DeviceCode = false;
        MigrationConfigLoader.Validate(config);
        // The "N" format is 32 hex digits with no hyphens; the first 12 form the id, the only
        // shape DeleteSession accepts.
        var id = Guid.NewGuid().ToString("N")[..12];
        var directory = Path.Combine(_jobsRoot, id);
        Directory.CreateDirectory(directory);
        // Whatever paths the caller sent are replaced with files inside the job folder, so each
        // job's state, log and report stay together and are removed with it.
        config.Options.StateFile = Path.Combine(directory, "migration-state.db");
        config.Options.LogFile = Path.Combine(directory, "migration.log");
        config.Options.DiscoverOutput = Path.Combine(directory, "discover-report.json");

        var configPath = Path.Combine(directory, "migration.yaml");
        // Saved after the paths are fixed, so a reload from disk yields the same paths.
        MigrationConfigLoader.Save(configPath, config);

        var session = new MigrationSession
        {
            Id = id,
            Directory = directory,
            ConfigPath = configPath,
            Config = config
        };
        // Later GetSession calls return this same instance, sharing its running flags.
        _sessions[id] = session;
        return session;
    }

    /// <summary>
    /// Lists saved UI jobs that have not finished without errors, newest first by last write time
    /// of migration.yaml or migration-state.db.
    /// </summary>
    public async Task<IReadOnlyList<OpenMigrationSession>> ListOpenSessionsAsync(CancellationToken cancellationToken = default)
    {
        var sessions = new List<OpenMigrationSession>();
        if (!Directory.Exists(_jobsRoot))
        {
            return sessions;
        }

        foreach (var directory in Directory.EnumerateDirectories(_jobsRoot))
        {
            // Checked once per job folder, so a long listing can be stopped between folders.
            cancellationToken.ThrowIfCancellationRequested();
            var id = Path.GetFileName(directory);
            var configPath = Path.Combine(directory, "migration.yaml");
            if (!File.Exists(configPath))
            {
                continue;
            }

            MigrationConfig config;
            try
            {
                // A config that fails to load hides that folder instead of failing the whole list.
                config = MigrationConfigLoader.Load(configPath);
            }
            catch
            {
                continue;
            }

            var lastWrite = File.GetLastWriteTimeUtc(configPath);
            // An empty state path falls back to the default file name, and a relative one is
            // joined to the job folder: "state.db" becomes <job>\state.db.
            var statePath = config.Options.StateFile;
            if (string.IsNullOrWhiteSpace(statePath))
            {
                statePath = Path.Combine(directory, "migration-state.db");
            }

            if (!Path.IsPathRooted(statePath))
            {
                statePath = Path.Combine(directory, statePath);
            }

            MigrationStatusSummary? summary = null;
            if (File.Exists(statePath))
            {
                // UpdatedAt is the later of the two write times, so a job whose state changed
                // after its config sorts by the state change.
                lastWrite = Max(lastWrite, File.GetLastWriteTimeUtc(statePath));
                try
                {
                    // Opened and disposed per folder; any failure leaves summary null, which keeps
                    // the job listed with zero counts.
                    await using var state = await MigrationStateStore.OpenAsync(statePath, cancellationToken);
                    summary = await state.GetStatusSummaryAsync(cancellationToken);
                }
                catch
                {
                    summary = null;
                }
            }

            // Only jobs proven finished are hidden; a job with no state file has a null summary
            // and stays listed.
            if (IsFinishedWithoutErrors(summary))
            {
                continue;
            }

            // The checkpoint with the highest PhaseRank value is shown; on ties the first in
            // checkpoint order wins because OrderByDescending is stable.
            var lastPhase = summary?.Checkpoints
                .OrderByDescending(checkpoint => PhaseRank(checkpoint.Phase))
                .FirstOrDefault();

            sessions.Add(new OpenMigrationSession
            {
                Id = id,
                SiteUrl = config.Source.SiteUrl,
                SourceType = config.Source.Type,
                PortalUrl = config.Target.PortalUrl,
                UpdatedAt = lastWrite,
                MappedObjects = summary?.MappedObjects ?? 0,
                TotalErrors = summary?.TotalErrors ?? 0,
                LastPhase = lastPhase?.Phase,
                LastPhaseStatus = lastPhase?.Status
            });
        }

        return sessions
            .OrderByDescending(session => session.UpdatedAt)
            .ToList();
    }

    /// <summary>
    /// Math.Max has no DateTime overload.
    /// </summary>
    private static DateTime Max(DateTime left, DateTime right) => left >= right ? left : right;

    private static bool IsFinishedWithoutErrors(MigrationStatusSummary? summary)
    {
        // A job that never wrote a checkpoint counts as unfinished.
        if (summary is null || summary.Checkpoints.Count == 0)
        {
            return false;
        }

        // Checkpoint phases are strings, matched case-insensitively against the enum name.
        var finalize = summary.Checkpoints.FirstOrDefault(checkpoint =>
            string.Equals(checkpoint.Phase, MigrationPhase.Finalize.ToString(), StringComparison.OrdinalIgnoreCase));
        // Example: Finalize "completed" with ErrorCount 1 returns false, so the job stays in the
        // open list.
        if (finalize is null
            || !string.Equals(finalize.Status, "completed", StringComparison.OrdinalIgnoreCase)
            || finalize.ErrorCount > 0)
        {
            return false;
        }

        // A completed Finalize is not enough: every checkpoint must be completed with zero errors.
        // The Structure checkpoint that Plan writes stays "planned" for good, so it counts as done.
        return summary.Checkpoints.All(checkpoint =>
            (string.Equals(checkpoint.Status, "completed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(checkpoint.Status, "planned", StringComparison.OrdinalIgnoreCase))
            && checkpoint.ErrorCount == 0);
    }

    public MigrationSession GetSession(string id)
    {
        // A cache hit never rereads disk, so edits made to migration.yaml after loading are not
        // seen.
        if (_sessions.TryGetValue(id, out var session))
        {
            return session;
        }

        // Ids that escape the jobs root throw the same FileNotFoundException as a missing job.
        var directory = GetJobDirectory(id);
        var configPath = Path.Combine(directory, "migration.yaml");
        if (!File.Exists(configPath))
        {
            throw new FileNotFoundException($"Session not found: {id}");
        }

        var config = MigrationConfigLoader.Load(configPath);
        session = new MigrationSession
        {
            Id = id,
            Directory = directory,
            ConfigPath = configPath,
            Config = config
        };

        var reportPath = config.Options.DiscoverOutput;
        // A malformed report makes Deserialize throw out of GetSession, and the session is then
        // not cached.
        if (!string.IsNullOrWhiteSpace(reportPath) && File.Exists(reportPath))
        {
            var reportJson = File.ReadAllText(reportPath);
            session.LastDiscover = JsonSerializer.Deserialize<DiscoveryReport>(reportJson, JsonOptions);
        }

        _sessions[id] = session;
        return session;
    }

    private string GetJobDirectory(string id)
    {
        var jobsRoot = Path.GetFullPath(_jobsRoot);
        // An empty id maps to the root itself, which lacks the trailing separator and so fails the
        // check. Example: "..\other" under C:\jobs resolves to C:\other and is rejected.
        var directory = string.IsNullOrWhiteSpace(id) ? jobsRoot : Path.GetFullPath(Path.Combine(jobsRoot, id));
        // Comparing with a trailing separator keeps a sibling such as C:\jobs2 from passing as
        // inside C:\jobs.
        if (!directory.StartsWith(jobsRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new FileNotFoundException($"Session not found: {id}");
        }

        return directory;
    }

    public void DeleteSession(string id)
    {
        // Only the 12-hex-digit shape CreateSession produces is accepted, so folders with other
        // names cannot be deleted through here.
        if (string.IsNullOrWhiteSpace(id) || id.Length != 12 || id.Any(ch => !Uri.IsHexDigit(ch)))
        {
            throw new InvalidOperationException("Некорректное задание.");
        }

        // Only cached sessions can be running, because every operation obtains its session through
        // GetSession, which caches it.
        if (_sessions.TryGetValue(id, out var session) && session.IsRunning)
        {
            throw new InvalidOperationException("Это задание сейчас выполняется. Сначала остановите его.");
        }

        var jobsRoot = Path.GetFullPath(_jobsRoot);
        var directory = Path.GetFullPath(Path.Combine(jobsRoot, id));
        if (!directory.StartsWith(jobsRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Некорректное задание.");
        }

        // Dropped from the cache first, so a later GetSession rereads disk and fails once the
        // folder is gone.
        _sessions.TryRemove(id, out _);
        // Close file loggers and release the state file so the directory can be removed. While
        // another job runs, its logger and state file are left open: this job's log was closed
        // when that run replaced the logger, and its state file when its own run ended.
        if (_runLock.Wait(0))
        {
            try
            {
                // Done while holding the lock, so no run can start and reopen a file logger or
                // state file in the meantime.
                ReleaseJobFiles();
            }
            finally
            {
                _runLock.Release();
            }
        }

        // Attempted even when the lock was busy; the retry loop below covers files still being
        // closed.
        DeleteJobDirectory(directory);
    }

    /// <summary>
    /// Closes Serilog file sinks and releases the state store's file locks.
    /// </summary>
    private void ReleaseJobFiles()
    {
        // Failures here are ignored so the idle logger is still installed.
        try { Log.CloseAndFlush(); } catch { }
        // After the file sinks close, the UI keeps logging to the ring buffer and the console.
        UseIdleLogger(_logs);
        MigrationStateStore.ReleaseFileLocks();
    }

    /// <summary>The logger while no job runs: the UI's ring buffer and the console, no file.</summary>
    internal static void UseIdleLogger(LogRingBuffer logs) =>
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Sink(logs)
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

    /// <summary>
    /// Up to 8 attempts: the first is immediate, and each later one releases state-store locks,
    /// clears read-only attributes and waits 250 ms first, about 1.75 s of sleeping at worst.
    /// </summary>
    private static void DeleteJobDirectory(string dir)
    {
        // A missing folder means nothing to do, so deleting twice is harmless.
        if (!Directory.Exists(dir))
        {
            return;
        }

        Exception? last = null;
        for (var attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                if (attempt > 0)
                {
                    MigrationStateStore.ReleaseFileLocks();
                    ClearReadOnly(dir);
                    Thread.Sleep(250);
                }

                Directory.Delete(dir, recursive: true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                last = ex;
            }
        }

        // After the eighth failure, the last caught exception becomes the inner exception.
        throw new IOException(
            "Не удалось удалить задание: файл migration-state.db всё ещё открыт. " +
            "Закройте чёрное окно мастера полностью и запустите start-ui.cmd снова.",
            last);
    }

    private static void ClearReadOnly(string dir)
    {
        // Read-only attributes make Directory.Delete fail, so every entry is reset; an entry that
        // cannot be reset is skipped so the rest still are.
        foreach (var path in Directory.EnumerateFileSystemEntries(dir, "*", SearchOption.AllDirectories))
        {
            try
            {
                File.SetAttributes(path, FileAttributes.Normal);
            }
            catch
            {
                /* ignore */
            }
        }
    }

    public MigrationSession UpdateSession(string id, MigrationConfig config)
    {
        // Throws for an unknown job before anything is written.
        var session = GetSession(id);
        // A run keeps using session.Config, so it must not be swapped mid-run.
        if (session.IsRunning)
        {
            throw new InvalidOperationException("Нельзя менять конфигурацию во время выполнения.");
        }

        config.Source.DeviceCode = false;
        MigrationConfigLoader.KeepStoredSecrets(session.Config, config);
        // The paths are reset to the job folder as in CreateSession, so an edited config cannot
        // move the state, log or report elsewhere.
        config.Options.StateFile = Path.Combine(session.Directory, "migration-state.db");
        config.Options.LogFile = Path.Combine(session.Directory, "migration.log");
        config.Options.DiscoverOutput = Path.Combine(session.Directory, "discover-report.json");
        MigrationConfigLoader.Save(session.ConfigPath, config);
        // Replaced only after the save succeeded, so a failed save leaves the cached config
        // unchanged.
        session.Config = config;
        return session;
    }

    /// <summary>
    /// Creates the source client and reads the site root. Does not create a job folder.
    /// When <paramref name="sessionId"/> is set, missing passwords are taken from that job's stored config.
    /// </summary>
    public async Task<SpWeb> CheckSourceAsync(SourceConfig source, string? sessionId, CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            // An unknown or out-of-root id raises FileNotFoundException, which is swallowed; other
            // load errors propagate.
            try
            {
                var saved = GetSession(sessionId);
                // The caller's SourceConfig is changed in place, and only blank secrets are
                // filled.
                source.Password = string.IsNullOrWhiteSpace(source.Password) ? saved.Config.Source.Password : source.Password;
                source.ClientSecret = string.IsNullOrWhiteSpace(source.ClientSecret) ? saved.Config.Source.ClientSecret : source.ClientSecret;
            }
            catch (FileNotFoundException)
            {
                // New source: nothing to merge from disk.
            }
        }

        // Example: " Graph " becomes "graph"; a null type becomes empty and fails the check below.
        var normalizedType = (source.Type ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(source.SiteUrl))
        {
            throw new InvalidOperationException("Укажите адрес сайта SharePoint.");
        }

        if (normalizedType is not ("graph" or "onprem"))
        {
            throw new InvalidOperationException("Выберите облако Microsoft 365 или сервер SharePoint в вашей сети.");
        }

        // The normalized value is written back so the factory sees the canonical type.
        source.Type = normalizedType;
        if (normalizedType == "onprem" && (string.IsNullOrWhiteSpace(source.Username) || string.IsNullOrWhiteSpace(source.Password)))
        {
            throw new InvalidOperationException("Укажите пользователя и пароль SharePoint.");
        }

        if (normalizedType == "graph" && (string.IsNullOrWhiteSpace(source.TenantId) || string.IsNullOrWhiteSpace(source.ClientId)
            || string.IsNullOrWhiteSpace(source.ClientSecret)))
        {
            throw new InvalidOperationException("Для облака Microsoft 365 укажите каталог организации, идентификатор и секрет приложения.");
        }

        // Not under _runLock, so a check can run beside an active job; the client is disposed as
        // soon as the root web is read.
        await using var sharePoint = SharePointSourceFactory.Create(source);
        return await sharePoint.GetRootWebAsync(cancellationToken);
    }

    public async Task<DiscoveryReport> DiscoverAsync(string id, CancellationToken cancellationToken = default)
    {
        var session = GetSession(id);
        return await RunExclusiveAsync(session, "discover", async (engine, ct) =>
        {
            var discovery = await engine.DiscoverAsync(ct);
            // Stored on the cached session only when discovery completes; GetStatusAsync reads it
            // from there.
            session.LastDiscover = discovery;
            return discovery;
        }, cancellationToken);
    }

    public Task PlanAsync(string id, CancellationToken cancellationToken = default)
    {
        var session = GetSession(id);
        return RunExclusiveAsync(session, "plan", async (engine, ct) =>
        {
            await engine.PlanAsync(ct);
            // The value only satisfies RunExclusiveAsync's generic result and is discarded.
            return true;
        }, cancellationToken);
    }

    public Task RunAsync(string id, string? phase, CancellationToken cancellationToken = default)
    {
        var session = GetSession(id);
        // A blank phase stays null and is passed to the engine unchanged.
        MigrationPhase? singlePhase = null;
        if (!string.IsNullOrWhiteSpace(phase))
        {
            // Parsing ignores case, so "finalize" gives MigrationPhase.Finalize.
            if (!Enum.TryParse<MigrationPhase>(phase, true, out var parsed))
            {
                // Thrown before the lock is taken, so a bad phase never disturbs a running job.
                throw new InvalidOperationException($"Неизвестный этап: {phase}");
            }

            singlePhase = parsed;
        }

        return RunExclusiveAsync(session, "run", async (engine, ct) =>
        {
            await engine.RunAsync(singlePhase, ct);
            return true;
        }, cancellationToken);
    }

    public Task ResumeAsync(string id, CancellationToken cancellationToken = default)
    {
        var session = GetSession(id);
        return RunExclusiveAsync(session, "resume", async (engine, ct) =>
        {
            await engine.ResumeAsync(ct);
            return true;
        }, cancellationToken);
    }

    public Task AlignFieldsAsync(string id, CancellationToken cancellationToken = default)
    {
        var session = GetSession(id);
        return RunExclusiveAsync(session, "align-fields", async (engine, ct) =>
        {
            // Both steps share one exclusive run in this order; if the first throws, the second is
            // skipped.
            await engine.AlignRichTextFieldsAsync(ct);
            await engine.RemoveCopiedRssViewsAsync(ct);
            return true;
        }, cancellationToken);
    }

    public bool Cancel()
    {
        // Read once: a run ending meanwhile clears the field and disposes the source, and then
        // there is nothing left to cancel.
        var runCts = _runCts;
        if (runCts is null)
        {
            return false;
        }

        try
        {
            // Cancelling the linked source reaches the engine through the token handed to it.
            runCts.Cancel();
            return true;
        }
        catch (ObjectDisposedException)
        {
            // The run ended and disposed the source between the read and this call, so there is
            // nothing to cancel.
            return false;
        }
    }

    /// <summary>
    /// When false, status responses carry the config passed through MaskSecrets instead of the
    /// stored one.
    /// </summary>
    public bool ExposeStoredSecrets { get; set; }

    public async Task<object> GetStatusAsync(string id, CancellationToken cancellationToken = default)
    {
        var session = GetSession(id);
        // Opened per call without taking _runLock, so status can be read while a run is active;
        // open failures propagate.
        await using var state = await MigrationStateStore.OpenAsync(session.Config.Options.StateFile, cancellationToken);
        var summary = await state.GetStatusSummaryAsync(cancellationToken);
        var errorGroups = await state.GetErrorGroupsAsync(20, cancellationToken);
        // Read once, so the local groups and the AD groups shown come from the same moment.
        var prompt = _groupPrompt.Snapshot();
        // groupPrompt is null unless local groups are pending, and missingAdGroups falls back to
        // an empty array; item and file counts fall back to 0 for lists missing from the count
        // maps.
        return new
        {
            id = session.Id,
            isRunning = session.IsRunning,
            runningOperation = session.RunningOperation,
            lastError = session.LastError,
            directory = session.Directory,
            configPath = session.ConfigPath,
            stateFile = session.Config.Options.StateFile,
            logFile = session.Config.Options.LogFile,
            config = ExposeStoredSecrets ? session.Config : MigrationConfigLoader.MaskSecrets(session.Config),
            mappedObjects = summary.MappedObjects,
            totalErrors = summary.TotalErrors,
            checkpoints = summary.Checkpoints.Select(c => new { phase = c.Phase, status = c.Status, completedAt = c.CompletedAt, errorCount = c.ErrorCount }),
            recentErrors = errorGroups.Select(e => new { phase = e.Phase, message = e.Message, count = e.Count, timestamp = e.Timestamp }),
            groupPrompt = prompt.LocalGroups is null || prompt.LocalGroups.Count == 0 ? null : new
            {
                groups = prompt.LocalGroups,
                missingAdGroups = prompt.AdGroups ?? Array.Empty<string>()
            },
            groupReport = ReadGroupReport(session),
            discover = session.LastDiscover is null ? null : new
            {
                session.LastDiscover.SourceType,
                session.LastDiscover.SiteUrl,
                webCount = session.LastDiscover.Webs.Count,
                listCount = session.LastDiscover.Lists.Count,
                listOrder = session.LastDiscover.ListOrder,
                lookupNotes = session.LastDiscover.LookupNotes,
                lists = session.LastDiscover.Lists.Select(l => new
                {
                    l.Id,
                    l.Title,
                    l.IsDocumentLibrary,
                    webTitle = session.LastDiscover.Webs.FirstOrDefault(w => string.Equals(w.Id, l.WebId, StringComparison.OrdinalIgnoreCase))?.Title,
                    itemCount = session.LastDiscover.ItemCounts.GetValueOrDefault(l.Id),
                    fileCount = session.LastDiscover.FileCounts.GetValueOrDefault(l.Id)
                })
            }
        };
    }

    public bool TryAnswerGroupPrompt(string id, bool create)
    {
        // Only checks that the job exists; the gate is shared, so the answer goes to whatever
        // prompt is pending.
        GetSession(id);
        return _groupPrompt.TryAnswer(create);
    }

    public object GetLogs(int? after = null)
    {
        var lines = _logs.Snapshot(after);
        // total is read separately from the snapshot, so the UI can tell how far the buffer has
        // grown.
        return new { total = _logs.Count, lines };
    }

    private async Task<T> RunExclusiveAsync<T>(
        MigrationSession session,
        string operation,
        Func<MigrationEngine, CancellationToken, Task<T>> action,
        CancellationToken cancellationToken)
    {
        // Zero timeout: returns false at once when busy; a token that is already cancelled throws
        // instead.
        if (!await _runLock.WaitAsync(0, cancellationToken))
        {
            throw new InvalidOperationException("Уже выполняется другая операция. Дождитесь завершения или отмените её.");
        }

        // Fires when either the caller's token or Cancel() fires; created only after the lock is
        // held, so one exists at a time.
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        session.IsRunning = true;
        session.RunningOperation = operation;
        // Cleared at the start so LastError describes only the latest operation.
        session.LastError = null;
        try
        {
            // Switched before the engine is built, because the engine is handed Log.Logger.
            ConfigureSessionLogging(session);
            // These using scopes end when the try block exits, before finally, so the state file
            // and clients are closed before the lock is released.
            await using var source = SharePointSourceFactory.Create(session.Config.Source);
            await using var state = await MigrationStateStore.OpenAsync(session.Config.Options.StateFile, _runCts.Token);
            using var portal = new PortalApiClient(session.Config.Target);
            var engine = new MigrationEngine(session.Config, source, portal, state, Log.Logger, _groupPrompt);
            return await action(engine, _runCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets a fixed message and is not logged as an error; the exception is
            // still rethrown.
            session.LastError = "Операция отменена.";
            throw;
        }
        catch (Exception ex)
        {
            session.LastError = ex.Message;
            Log.Error(ex, "UI operation {Operation} failed for session {SessionId}", operation, session.Id);
            throw;
        }
        finally
        {
            session.IsRunning = false;
            session.RunningOperation = null;
            // Any pending group prompt is cancelled, so no question stays pending after the run.
            _groupPrompt.CancelPending();
            // Disposed and cleared before the lock is released; a concurrent Cancel that already
            // read the old reference catches ObjectDisposedException.
            _runCts.Dispose();
            _runCts = null;
            _runLock.Release();
        }
    }

    private static string? ReadGroupReport(MigrationSession session)
    {
        // Lives in the job folder; a missing, empty or whitespace-only file all give null.
        var path = Path.Combine(session.Directory, "group-report.txt");
        if (!File.Exists(path))
        {
            return null;
        }

        var text = File.ReadAllText(path).Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    private void ConfigureSessionLogging(MigrationSession session)
    {
        // This replaces the global logger, and the engine receives Log.Logger, so its output goes
        // to this job's own log file. The logger replaced is disposed, so the previous job's log
        // file is closed.
        var previous = Log.Logger;
        // The file sink rolls daily, limits each file to 1 GiB (1,073,741,824 bytes) and keeps at
        // most 31 files.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Sink(_logs)
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                session.Config.Options.LogFile,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                retainedFileCountLimit: 31)
            .CreateLogger();
        (previous as IDisposable)?.Dispose();
    }
}
