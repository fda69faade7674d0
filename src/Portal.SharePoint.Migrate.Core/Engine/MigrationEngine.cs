/*
 * Copies SharePoint sites, lists, libraries, rows, attachments, folders, files, lookup values and
 * permissions into Portal as an ordered series of phases. Each phase is bracketed by checkpoints
 * in the state store that record its error count, so a later resume can restart at the first phase
 * that did not finish cleanly. Every phase walks one catalog of scoped webs and lists, built once
 * per engine and sorted so a list comes after the lists its lookup columns point at.
 * Source-to-Portal id mappings saved in the state store carry work from phase to phase: nodes
 * before lists, lists before columns and views, and rows and files before attachments, lookups and
 * permissions. RunAsync and ResumeAsync authenticate and run repair passes over objects mapped by
 * earlier runs before any phase, while DiscoverAsync and PlanAsync only read the source and report
 * counts.
 */
using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Configuration;
using Portal.SharePoint.Migrate.Core.Mapping;
using Portal.SharePoint.Migrate.Core.Models;
using Portal.SharePoint.Migrate.Core.Services;
using Portal.SharePoint.Migrate.Core.State;
using Serilog;

namespace Portal.SharePoint.Migrate.Core.Engine;

/// <summary>
/// One instance serves one command. The catalog, row and field caches below are filled on first use
/// and never cleared, so source changes made during the run are not seen by later phases. Progress
/// that a later run relies on is kept in the state store.
/// </summary>
public sealed class MigrationEngine
{
    /// <summary>
    /// Read throughout for scope filters, batch size, upload concurrency, the discovery output
    /// path, the state file location and the target root node.
    /// </summary>
    private readonly MigrationConfig _config;
    private readonly ISharePointSource _source;
    private readonly IPortalTarget _portal;
    /// <summary>
    /// Holds the mappings keyed by kind and source id ("web", "list", "field", "view", "item",
    /// "folder", "file", "attachment", "permission" and others), the phase checkpoints and the
    /// error log. Each phase decides what is left to do by reading it.
    /// </summary>
    private readonly MigrationStateStore _state;
    private readonly ILogger _log;
    private readonly IMigrationGroupPrompt? _groupPrompt;
    /// <summary>
    /// Null until EnsureCatalogAsync first builds it; every phase and repair pass reuses it
    /// afterwards.
    /// </summary>
    private ListCatalog? _catalog;
    private bool _loggedLookupPlan;
    /// <summary>
    /// Source rows per list id, loaded whole by LoadListItemsAsync for the library phases, which
    /// match folders and files to their metadata rows. Keys ignore case, so the same id written in
    /// a different case shares one entry.
    /// </summary>
    private readonly Dictionary<string, List<SpListItem>> _listItemCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Source field definitions per list id. This is filled while the catalog is built and reused
    /// through LoadFieldsAsync by the view, item, folder, file and lookup phases.
    /// </summary>
    private readonly Dictionary<string, List<SpField>> _fieldCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys of the form "portalContainerId:portalFieldId" for columns whose Required flag was
    /// cleared in this run, so later phases over the same list do not send the change again. A
    /// failed attempt is removed, so the next phase retries it.
    /// </summary>
    private readonly HashSet<string> _blankRequiredRelaxed =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Phase and message pairs already sent to the state error log in this run. They are compared
    /// ordinally, so messages that differ only in letter case count as distinct.
    /// </summary>
    private readonly HashSet<string> _reportedErrors = new(StringComparer.Ordinal);

    public MigrationEngine(
        MigrationConfig config,
        ISharePointSource source,
        IPortalTarget portal,
        MigrationStateStore state,
        ILogger log,
        IMigrationGroupPrompt? groupPrompt = null)
    {
        _config = config;
        _source = source;
        _portal = portal;
        _state = state;
        _log = log;
        _groupPrompt = groupPrompt;
    }

    /// <summary>
    /// Records an error in the state store only the first time its phase and message text occur in
    /// this run; the sourceRef is not part of the key. Callers still count every failure
    /// themselves. For example, two rows rejected with the same message add 2 to the phase's error
    /// count but leave one logged entry, which names the first row.
    /// </summary>
    private async Task LogErrorOnceAsync(
        MigrationPhase phase,
        string? sourceRef,
        string message,
        CancellationToken cancellationToken)
    {
        // The newline keeps the phase name and the message from running together into one
        // ambiguous key.
        if (!_reportedErrors.Add(phase + "\n" + message))
        {
            return;
        }

        await _state.LogErrorAsync(phase, sourceRef, message, cancellationToken);
    }

    /// <summary>
    /// Reads only the source. It builds the catalog, asks for a file count per document library and
    /// an item count per custom list, and writes a completed Discover checkpoint with no errors.
    /// When an output path is set, it also saves the report as indented JSON. PlanAsync and
    /// VerifyAsync both call it, so each of them also rewrites that checkpoint and, when
    /// configured, the JSON file.
    /// </summary>
    public async Task<DiscoveryReport> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        _log.Information("Discovering SharePoint source ({SourceType})...", _source.SourceType);

        var catalog = await EnsureCatalogAsync(cancellationToken);

        var report = new DiscoveryReport
        {
            SourceType = _source.SourceType,
            SiteUrl = _config.Source.SiteUrl
        };

        report.Webs.AddRange(catalog.Webs);
        report.Lists.AddRange(catalog.Lists);
        // The list ids in catalog order, which is the lookup-dependency order every copy phase
        // follows.
        report.ListOrder.AddRange(catalog.Lists.Select(list => list.Id));
        report.LookupNotes.AddRange(catalog.Notes);

        // ShouldIncludeList admits only custom lists and libraries, so every list here falls into
        // one of the two branches.
        foreach (var list in catalog.Lists)
        {
            if (list.IsDocumentLibrary)
            {
                report.FileCounts[list.Id] = await _source.CountFilesAsync(list.Id, cancellationToken);
            }
            else if (list.IsCustomList)
            {
                report.ItemCounts[list.Id] = await _source.CountListItemsAsync(list.Id, cancellationToken);
            }
        }

        // The checkpoint is written before the optional JSON file, so it is recorded even if
        // writing the file then throws.
        await _state.SetCheckpointAsync(MigrationPhase.Discover, "completed", 0, cancellationToken);

        // An existing file at the configured path is overwritten; no file is written when the
        // setting is blank.
        if (!string.IsNullOrWhiteSpace(_config.Options.DiscoverOutput))
        {
            var json = System.Text.Json.JsonSerializer.Serialize(report, JsonOptions);
            await File.WriteAllTextAsync(_config.Options.DiscoverOutput!, json, cancellationToken);
            _log.Information("Discovery report written to {Path}", _config.Options.DiscoverOutput);
        }

        return report;
    }

    /// <summary>
    /// Runs a fresh discovery, then logs one line per library with its file count and one per list
    /// with its item count. It marks the Structure phase as planned and writes nothing to Portal.
    /// </summary>
    public async Task PlanAsync(CancellationToken cancellationToken = default)
    {
        var report = await DiscoverAsync(cancellationToken);
        _log.Information("Plan: {WebCount} webs, {ListCount} lists/libraries", report.Webs.Count, report.Lists.Count);

        foreach (var list in report.Lists)
        {
            if (list.IsDocumentLibrary)
            {
                _log.Information(
                    "  Library: {Title} ({Count} files)",
                    list.Title,
                    report.FileCounts.GetValueOrDefault(list.Id));
            }
            else
            {
                // Every list that is not a library lands here; a list with no recorded count logs
                // 0 through GetValueOrDefault.
                _log.Information(
                    "  List: {Title} ({Count} items)",
                    list.Title,
                    report.ItemCounts.GetValueOrDefault(list.Id));
            }
        }

        // Structure is not among the phases BuildDefaultPhases returns, so this checkpoint has no
        // effect on where ResumeAsync starts.
        await _state.SetCheckpointAsync(MigrationPhase.Structure, "planned", 0, cancellationToken);
    }

    /// <summary>
    /// Authenticates, runs the three repair passes over mappings left by earlier runs, then runs
    /// either every default phase or only the requested one. A single phase runs even when its
    /// checkpoint already says completed, and even when the phases it depends on never ran. In that
    /// case several phases count each missing mapping as an error, while others skip the object
    /// silently.
    /// </summary>
    public async Task RunAsync(MigrationPhase? singlePhase = null, CancellationToken cancellationToken = default)
    {
        await _portal.AuthenticateAsync(cancellationToken);
        _log.Information("Authenticated to Portal at {Url}", _config.Target.PortalUrl);

        // The catalog is built before the repair passes, so they and the phases walk the same
        // lists in the same order. On a first run with an empty state store, the repair passes
        // find no mappings and do nothing.
        await EnsureCatalogAsync(cancellationToken);
        await PlaceMappedNodesAsync(cancellationToken);
        await AlignRichTextFieldsAsync(cancellationToken);
        await RemoveCopiedRssViewsAsync(cancellationToken);

        var phases = singlePhase is null
            ? BuildDefaultPhases()
            : [singlePhase.Value];

        await RunPhasesAsync(phases, cancellationToken);
    }

    /// <summary>
    /// Runs the given phases strictly one after another, since each reads mappings that earlier
    /// ones saved. A phase is marked running before it starts and completed with its returned error
    /// count after. If a phase throws, its checkpoint stays at running, the remaining phases do not
    /// run, and FirstPhaseToResume later treats that phase as unfinished.
    /// </summary>
    private async Task RunPhasesAsync(IReadOnlyList<MigrationPhase> phases, CancellationToken cancellationToken)
    {
        foreach (var phase in phases)
        {
            await _state.SetCheckpointAsync(phase, "running", 0, cancellationToken);
            _log.Information("Running phase {Phase}...", phase);

            // Any phase without a case here, such as Discover or Structure, does no work, reports
            // 0 errors and is still marked completed.
            var errors = phase switch
            {
                MigrationPhase.Nodes => await MigrateNodesAsync(cancellationToken),
                MigrationPhase.Schemas => await MigrateSchemasAsync(cancellationToken),
                MigrationPhase.Views => await MigrateViewsAsync(cancellationToken),
                MigrationPhase.Items => await MigrateListItemsAsync(cancellationToken),
                MigrationPhase.Attachments => await MigrateAttachmentsAsync(cancellationToken),
                MigrationPhase.Folders => await MigrateFoldersAsync(cancellationToken),
                MigrationPhase.Files => await MigrateFilesAsync(cancellationToken),
                MigrationPhase.Lookups => await MigrateLookupsAsync(cancellationToken),
                MigrationPhase.Permissions => await MigratePermissionsAsync(cancellationToken),
                MigrationPhase.Verify => await VerifyAsync(cancellationToken),
                _ => 0
            };

            await _state.SetCheckpointAsync(phase, "completed", errors, cancellationToken);
        }
    }

    public Task<MigrationStatusSummary> GetStatusAsync(CancellationToken cancellationToken = default)
        => _state.GetStatusSummaryAsync(cancellationToken);

    /// <summary>
    /// Prepares exactly as RunAsync does, then reruns the default phases from the first one that is
    /// not cleanly completed, through to Verify. When every phase is clean, only Verify runs again,
    /// recounting against the current mappings.
    /// </summary>
    public async Task ResumeAsync(CancellationToken cancellationToken = default)
    {
        await _portal.AuthenticateAsync(cancellationToken);
        _log.Information("Authenticated to Portal at {Url}", _config.Target.PortalUrl);

        await EnsureCatalogAsync(cancellationToken);
        await PlaceMappedNodesAsync(cancellationToken);
        await AlignRichTextFieldsAsync(cancellationToken);
        await RemoveCopiedRssViewsAsync(cancellationToken);

        var phases = BuildDefaultPhases();
        var status = await _state.GetStatusSummaryAsync(cancellationToken);
        var firstPending = FirstPhaseToResume(phases, status.Checkpoints);
        if (firstPending is null)
        {
            _log.Information("Все этапы уже завершены без ошибок. Повторяю проверку.");
            // Verify runs through RunPhasesAsync, so its checkpoint is rewritten with the errors
            // it finds this time.
            await RunPhasesAsync([MigrationPhase.Verify], cancellationToken);
            return;
        }

        // Used only to choose the log wording: index 0 means the very first phase is pending and
        // nothing was skipped.
        var pendingIndex = Array.IndexOf(phases, firstPending.Value);
        var start = firstPending.Value;

        // A verification that found gaps means rows are missing, so the copy resumes with the items.
        if (start == MigrationPhase.Verify && phases.Contains(MigrationPhase.Items))
        {
            start = MigrationPhase.Items;
            _log.Information("Проверка показала, что перенесены не все строки. Продолжаем с этапа {Phase}.", start);
        }
        else if (pendingIndex > 0)
        {
            _log.Information("Продолжаем с этапа {Phase}. Этапы без ошибок пропущены.", start);
        }
        else
        {
            _log.Information("Продолжаем с этапа {Phase}.", start);
        }

        // start is always found in phases, because firstPending came from the same array and Items
        // replaces it only after Contains confirms it is present. Every phase from start onward
        // runs again, clean or not. For example, with Files pending and permissions enabled,
        // Files, Lookups, Permissions and Verify run.
        var startIndex = Array.IndexOf(phases, start);
        await RunPhasesAsync(phases.Skip(startIndex).ToArray(), cancellationToken);
    }

    /// <summary>
    /// Matches checkpoint records to phases by enum name, ignoring case. It returns the first phase
    /// in the given order that has no record, whose status is anything but "completed" (such as
    /// "running" after a crash), or that completed with a positive error count; it returns null
    /// when every phase is clean. Example: Nodes completed with 0 errors, Schemas completed with 2
    /// and Views running gives Schemas.
    /// </summary>
    public static MigrationPhase? FirstPhaseToResume(
        IReadOnlyList<MigrationPhase> phases,
        IEnumerable<CheckpointRecord> checkpoints)
    {
        var byPhase = new Dictionary<string, CheckpointRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var checkpoint in checkpoints)
        {
            // When several records name the same phase, the last one in the sequence wins.
            byPhase[checkpoint.Phase] = checkpoint;
        }

        foreach (var phase in phases)
        {
            if (!byPhase.TryGetValue(phase.ToString(), out var checkpoint)
                || !string.Equals(checkpoint.Status, "completed", StringComparison.OrdinalIgnoreCase)
                || checkpoint.ErrorCount > 0)
            {
                return phase;
            }
        }

        return null;
    }

    /// <summary>
    /// Fixes the phase order the copy relies on: nodes before the lists created under them, and
    /// schemas before the views that name their columns and the rows that fill them. Rows come
    /// before attachments, folders before the files placed in them, and everything before lookups
    /// and permissions, which point at copied objects. Verify always runs last. ResumeAsync uses
    /// the same list, so turning permissions on or off between runs changes the phases a resume
    /// considers.
    /// </summary>
    private MigrationPhase[] BuildDefaultPhases()
    {
        var phases = new List<MigrationPhase>
        {
            MigrationPhase.Nodes,
            MigrationPhase.Schemas,
            MigrationPhase.Views,
            MigrationPhase.Items,
            MigrationPhase.Attachments,
            MigrationPhase.Folders,
            MigrationPhase.Files,
            MigrationPhase.Lookups
        };

        // Permissions is added only when enabled, so a run with it disabled never waits on a
        // Permissions checkpoint.
        if (_config.Scope.MigratePermissions)
        {
            phases.Add(MigrationPhase.Permissions);
        }

        phases.Add(MigrationPhase.Verify);
        return phases.ToArray();
    }

    /// <summary>
    /// Takes the last segment of the web's absolute URL path and slugs it; a path ending in
    /// /sites/hr/team gives the slug of "team". The title is used instead when the URL is not
    /// absolute or its path has no segment, as for a web at the host root.
    /// </summary>
    private static string PortalAddress(SpWeb web)
    {
        if (Uri.TryCreate(web.Url, UriKind.Absolute, out var uri))
        {
            // Trimming slashes and dropping empty entries makes trailing and doubled slashes
            // harmless.
            var lastSegment = uri.AbsolutePath.Trim('/')
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .LastOrDefault();
            if (!string.IsNullOrWhiteSpace(lastSegment))
            {
                return SlugHelper.FromSharePointName(lastSegment);
            }
        }

        return SlugHelper.FromSharePointName(web.Title);
    }

    /// <summary>
    /// Uses the internal name as the slug source, or the title when the internal name is blank.
    /// </summary>
    private static string PortalAddress(SpList list)
        => SlugHelper.FromSharePointName(string.IsNullOrWhiteSpace(list.InternalName) ? list.Title : list.InternalName);

    /// <summary>
    /// Re-homes nodes created in an earlier run so their web hierarchy is reproduced under the
    /// Portal root node, and reapplies their side menu. Safe to run on every start.
    /// </summary>
    private async Task PlaceMappedNodesAsync(CancellationToken cancellationToken)
    {
        // Any failure while looking up the root ends this pass with a warning rather than stopping
        // the run.
        string? parent;
        try
        {
            parent = await RootParentNodeIdAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Не удалось найти корневой узел «Портал»");
            return;
        }

        // Without a root there is nowhere to move nodes, so mapped nodes stay where an earlier run
        // created them.
        if (string.IsNullOrWhiteSpace(parent))
        {
            _log.Warning("В Portal нет корневого узла «Портал». Узлы переноса остаются там, где были созданы.");
            return;
        }

        await foreach (var web in EnumerateScopedWebsAsync(cancellationToken))
        {
            // Webs with no node yet are left to MigrateNodesAsync.
            if (await _state.GetMappingAsync("web", web.Id, cancellationToken) is not { } nodeId)
            {
                continue;
            }

            // A subsite's expected parent is its parent web's node when that web is mapped. A
            // top-level web, or a subsite whose parent has no node, goes under the root.
            var expectedParent = parent;
            if (web.ParentId is not null)
            {
                expectedParent = await _state.GetMappingAsync("web", web.ParentId, cancellationToken) ?? parent;
            }

            try
            {
                if (await _portal.EnsureNodeParentAsync(nodeId, expectedParent, cancellationToken))
                {
                    _log.Information("Узел {Title} перенесён внутрь корневого узла «Портал».", web.Title);
                }

                // The side menu is reapplied whether or not the node moved, because its
                // inheritance depends on whether the parent web has a node, which can change from
                // run to run.
                await ApplySideMenuAsync(web, nodeId, cancellationToken);
            }
            catch (Exception ex)
            {
                // Caught per web, so one failing node does not keep the others from being placed.
                _log.Warning(ex, "Не удалось вложить узел {Title} в «Портал»", web.Title);
            }
        }
    }

    /// <summary>
    /// The node that top-level webs go under. A configured ParentNodeId takes precedence over the
    /// root node lookup.
    /// </summary>
    private async Task<string?> RootParentNodeIdAsync(CancellationToken cancellationToken)
        => string.IsNullOrWhiteSpace(_config.Target.ParentNodeId)
            ? await _portal.FindPortalRootNodeIdAsync(cancellationToken)
            : _config.Target.ParentNodeId;

    /// <summary>
    /// Makes the copied HTML columns rich text in Portal, matching formatted text in SharePoint.
    /// It also retypes HTML columns already created as plain or multi-line text.
    /// </summary>
    public async Task AlignRichTextFieldsAsync(CancellationToken cancellationToken)
    {
        // Authenticates on its own, so a direct call without RunAsync or ResumeAsync still reaches
        // Portal.
        await _portal.AuthenticateAsync(cancellationToken);

        foreach (var list in await ListsInOrderAsync(cancellationToken))
        {
            if (await _state.GetMappingAsync("list", list.Id, cancellationToken) is not { } portalId)
            {
                continue;
            }

            IReadOnlyList<PortalFieldInfo> existing;
            try
            {
                existing = list.IsDocumentLibrary
                    ? await _portal.GetLibraryFieldsAsync(portalId, cancellationToken)
                    : await _portal.GetListFieldsAsync(portalId, cancellationToken);
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "Не удалось прочитать поля списка «{Title}», тип HTML не проверен.", list.Title);
                continue;
            }

            // Existing Portal columns by internal name, ignoring case. Columns with a blank name
            // are left out, and for repeated names the last one wins.
            var byName = new Dictionary<string, PortalFieldInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in existing)
            {
                if (!string.IsNullOrWhiteSpace(field.InternalName))
                {
                    byName[field.InternalName] = field;
                }
            }

            await foreach (var field in _source.EnumerateFieldsAsync(list.Id, cancellationToken))
            {
                // Maps the source field with sort order 0 and no lookup targets, only to learn the
                // type and internal name it would have in Portal; nothing is created from this
                // request.
                var mapped = FieldTypeMapper.MapField(field, 0, null, list.IsDocumentLibrary);
                if (mapped is null || mapped.FieldType != "html_text")
                {
                    continue;
                }

                if (!byName.TryGetValue(mapped.InternalName, out var current))
                {
                    continue;
                }

                // Only a column that is currently plain "text" or "multiline_text" is retyped. One
                // that is already "html_text", or of any other type, is left alone.
                if (string.Equals(current.FieldType, "html_text", StringComparison.OrdinalIgnoreCase)
                    || current.FieldType is not ("multiline_text" or "text"))
                {
                    continue;
                }

                // A failed retype is logged and the next field is tried.
                try
                {
                    await _portal.SetFieldTypeAsync(
                        portalId, current.Id, "html_text", list.IsDocumentLibrary, cancellationToken);
                    _log.Information(
                        "Поле «{Title}» списка «{List}» переведено в HTML-текст: в SharePoint это форматированный текст.",
                        field.Title, list.Title);
                }
                catch (Exception ex)
                {
                    _log.Warning(ex, "Не удалось сделать поле «{Title}» HTML-текстом.", field.Title);
                }
            }
        }
    }

    /// <summary>
    /// Removes the RssView views of the migrated Portal lists: SharePoint has no such view among
    /// the list's views.
    /// </summary>
    public async Task RemoveCopiedRssViewsAsync(CancellationToken cancellationToken)
    {
        await _portal.AuthenticateAsync(cancellationToken);

        foreach (var list in await ListsInOrderAsync(cancellationToken))
        {
            if (await _state.GetMappingAsync("list", list.Id, cancellationToken) is not { } portalId)
            {
                continue;
            }

            try
            {
                // The returned number is the count of views removed; the log line is written only
                // when it is above zero.
                if (await _portal.DeleteRssViewsAsync(portalId, list.IsDocumentLibrary, cancellationToken) > 0)
                {
                    _log.Information(
                        "Служебное представление RssView списка «{List}» удалено: в SharePoint его нет среди представлений.",
                        list.Title);
                }
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "Не удалось удалить служебное представление RssView списка «{Title}».", list.Title);
            }
        }
    }

    /// <summary>
    /// Sets the node's side menu to inherit only when the SharePoint web inherits its parent's menu
    /// and that parent web has a node. A top-level web, or one whose parent was never copied, keeps
    /// its own menu, since no Portal parent menu exists to inherit. A false result skips the log
    /// line, and failures are logged as warnings, never counted as phase errors.
    /// </summary>
    private async Task ApplySideMenuAsync(
        SpWeb web,
        string nodeId,
        CancellationToken cancellationToken)
    {
        var hasParent = web.ParentId is not null
            && await _state.GetMappingAsync("web", web.ParentId, cancellationToken) is not null;
        var inherit = web.SideMenuInheritsFromParent && hasParent;

        try
        {
            if (!await _portal.SetSideMenuInheritanceAsync(nodeId, inherit, cancellationToken))
            {
                return;
            }

            _log.Information(inherit
                ? "Узел «{Title}»: боковое меню наследует меню родителя, как в SharePoint."
                : "Узел «{Title}»: боковое меню своё, как в SharePoint.", web.Title);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Не удалось настроить боковое меню узла {Title}", web.Title);
        }
    }

    /// <summary>
    /// Creates a Portal node for each scoped web without one, working in passes so that a parent
    /// node exists before its children, whatever order the source yields webs in. Each pass creates
    /// webs that are top-level, whose parent is mapped, or whose parent lies outside the scope, and
    /// defers those whose in-scope parent has no node yet. The loop ends when nothing is deferred,
    /// when a pass makes no progress, or after webs.Count + 2 passes. Webs mapped earlier only get
    /// their side menu reapplied. Returns how many nodes failed.
    /// </summary>
    private async Task<int> MigrateNodesAsync(CancellationToken cancellationToken)
    {
        var errors = 0;
        var webs = new List<SpWeb>();
        await foreach (var web in EnumerateScopedWebsAsync(cancellationToken))
        {
            webs.Add(web);
        }

        // Ids are normalized on both sides, so a ParentId written in a different form from the
        // parent web's own Id still counts as in scope.
        var scopedWebIds = new HashSet<string>(
            webs.Select(web => SharePointId.Normalize(web.Id)),
            StringComparer.OrdinalIgnoreCase);

        // Top-level webs go under the same node that PlaceMappedNodesAsync places them in.
        var rootParent = await RootParentNodeIdAsync(cancellationToken);

        var pending = webs.ToList();
        // Each pass can at least create the shallowest waiting web, so a chain of N nested webs
        // needs at most N passes; the extra two bound the loop regardless. Example: with webs
        // listed child-first as C, B, A, where A is the parent of B and B of C, pass 0 defers C
        // and B and creates A. Pass 1 defers C and creates B, and pass 2 creates C.
        for (var pass = 0; pass < webs.Count + 2 && pending.Count > 0; pass++)
        {
            var deferred = new List<SpWeb>();
            var progressed = false;
            foreach (var web in pending)
            {
                if (await _state.HasMappingAsync("web", web.Id, cancellationToken))
                {
                    if (await _state.GetMappingAsync("web", web.Id, cancellationToken) is { } existingNodeId)
                    {
                        await ApplySideMenuAsync(web, existingNodeId, cancellationToken);
                    }

                    // A mapped web counts as progress, so a pass over webs already done is not
                    // taken for a stalled one.
                    progressed = true;
                    continue;
                }

                // Only a parent inside the scope is waited for. A web whose parent lies outside
                // the scope is created right away, under that parent's node if an earlier run
                // mapped it, otherwise with no parent and a warning.
                if (web.ParentId is not null
                    && scopedWebIds.Contains(SharePointId.Normalize(web.ParentId))
                    && !await _state.HasMappingAsync("web", web.ParentId, cancellationToken))
                {
                    deferred.Add(web);
                    continue;
                }

                // rootParent may itself be null when no root node exists. A top-level web is then
                // created without a parent and without the warning below.
                var parent = web.ParentId is null
                    ? rootParent
                    : await _state.GetMappingAsync("web", web.ParentId, cancellationToken);

                if (web.ParentId is not null && parent is null)
                {
                    _log.Warning(
                        "Узел «{Title}» создаётся без родителя: родительский сайт ещё не перенесён.",
                        web.Title);
                }

                try
                {
                    var address = PortalAddress(web);
                    var nodeId = await _portal.CreateNodeAsync(
                        web.Title, address, parent, web.Description, cancellationToken);
                    await _state.SaveMappingAsync("web", web.Id, "node", nodeId, cancellationToken);
                    await ApplySideMenuAsync(web, nodeId, cancellationToken);
                    _log.Information("Created node {Title} -> {NodeId}", web.Title, nodeId);
                    progressed = true;
                }
                catch (Exception ex)
                {
                    // A failed web also counts as progress and is not deferred, so it is not
                    // retried in a later pass. Its in-scope children stay deferred until a pass
                    // stalls, then end up in the leftover loop below.
                    errors++;
                    progressed = true;
                    await LogErrorOnceAsync(MigrationPhase.Nodes, web.Id, ex.Message, cancellationToken);
                    _log.Error(ex, "Failed to create node for web {WebId}", web.Id);
                }
            }

            pending = deferred;
            // A pass with no creation, failure or mapped web means every remaining web waits on a
            // parent that will not get a node in this loop, such as one whose creation failed or
            // one in a parent cycle.
            if (!progressed)
            {
                break;
            }
        }

        // Anything left has a parent that never became a node.
        // Keeping the rest under the root is better than dropping the site.
        foreach (var web in pending)
        {
            try
            {
                var address = PortalAddress(web);
                var nodeId = await _portal.CreateNodeAsync(
                    web.Title, address, rootParent, web.Description, cancellationToken);
                await _state.SaveMappingAsync("web", web.Id, "node", nodeId, cancellationToken);
                // The side menu is still applied, and whether it inherits depends on the parent
                // web's mapping at this moment, the same rule as everywhere else.
                await ApplySideMenuAsync(web, nodeId, cancellationToken);
                _log.Warning(
                    "Узел «{Title}» создан в выбранном корне: родительский сайт не удалось перенести раньше.",
                    web.Title);
            }
            catch (Exception ex)
            {
                errors++;
                await LogErrorOnceAsync(MigrationPhase.Nodes, web.Id, ex.Message, cancellationToken);
                _log.Error(ex, "Failed to create node for web {WebId}", web.Id);
            }
        }

        return errors;
    }

    /// <summary>
    /// Runs two sweeps over the ordered lists. The first creates any missing Portal list or library
    /// under the node of the list's web, and the second creates the columns of every list that has
    /// a container. Creating all containers first lets the lookup target map built for each list in
    /// the second sweep find every target, even one later in the order. The result counts lists
    /// without a node, failed containers and failed columns.
    /// </summary>
    private async Task<int> MigrateSchemasAsync(CancellationToken cancellationToken)
    {
        var errors = 0;
        var mappedLists = new List<(SpList List, string PortalId)>();

        foreach (var list in await ListsInOrderAsync(cancellationToken))
        {
            // A list whose web has no node gets neither a container nor columns, and counts as one
            // error.
            if (await _state.GetMappingAsync("web", list.WebId, cancellationToken) is not { } nodeId)
            {
                errors++;
                await LogErrorOnceAsync(
                    MigrationPhase.Schemas, list.Id, $"Список «{list.Title}» пропущен: узел сайта не перенесён.", cancellationToken);
                continue;
            }

            try
            {
                // A list mapped in an earlier run is not created again here; MigrateListItemsAsync
                // is where a mapped custom list that is gone from Portal gets a new container.
                if (await _state.GetMappingAsync("list", list.Id, cancellationToken) is not { } portalListId)
                {
                    var address = PortalAddress(list);
                    portalListId = list.IsDocumentLibrary
                        ? await _portal.CreateLibraryAsync(
                            nodeId, list.Title, address, list.Description, cancellationToken)
                        : await _portal.CreateListAsync(
                            nodeId, list.Title, address, list.Description, cancellationToken);
                    // The mapping type "library" or "list" is what BuildLookupTargetMapAsync later
                    // reads to tell whether a lookup target is a library.
                    await _state.SaveMappingAsync(
                        "list", list.Id, list.IsDocumentLibrary ? "library" : "list",
                        portalListId, cancellationToken);
                    _log.Information(
                        "Created {Type} {Title} -> {Id}",
                        list.IsDocumentLibrary ? "library" : "list", list.Title, portalListId);
                }

                mappedLists.Add((list, portalListId));
            }
            catch (Exception ex)
            {
                errors++;
                await LogErrorOnceAsync(MigrationPhase.Schemas, list.Id, ex.Message, cancellationToken);
                _log.Error(ex, "Failed to create schema for list {ListId}", list.Id);
            }
        }

        // Adds CreateContentFieldsAsync's own count of failed columns, or one error when it throws
        // outright, then moves on to the next list.
        foreach (var (list, portalListId) in mappedLists)
        {
            try
            {
                errors += await CreateContentFieldsAsync(list, portalListId, list.IsDocumentLibrary, cancellationToken);
            }
            catch (Exception ex)
            {
                errors++;
                await LogErrorOnceAsync(MigrationPhase.Schemas, list.Id, ex.Message, cancellationToken);
                _log.Error(ex, "Failed to create fields for list {ListId}", list.Id);
            }
        }

        return errors;
    }

    /// <summary>
    /// Copies the list views. A view names its columns, so it runs after the columns exist.
    /// </summary>
    private async Task<int> MigrateViewsAsync(CancellationToken cancellationToken)
    {
        var errors = 0;
        foreach (var list in await ListsInOrderAsync(cancellationToken))
        {
            // A list without a container, for example because its web had no node, counts one
            // error and gets no views.
            if (await _state.GetMappingAsync("list", list.Id, cancellationToken) is not { } portalListId)
            {
                errors++;
                await LogErrorOnceAsync(
                    MigrationPhase.Views, list.Id, $"Представления списка «{list.Title}» пропущены: список не перенесён.", cancellationToken);
                continue;
            }

            try
            {
                errors += await CopyListViewsAsync(list, portalListId, cancellationToken);
            }
            catch (Exception ex)
            {
                errors++;
                await LogErrorOnceAsync(MigrationPhase.Views, list.Id, ex.Message, cancellationToken);
                _log.Error(ex, "Failed to copy views for list {ListId}", list.Id);
            }
        }

        return errors;
    }

    /// <summary>
    /// Copies a list's shared views in source order, leaving out personal, form and RSS views. The
    /// sort order advances only after a view is copied, so a failed view leaves no gap: with views
    /// A, B and C where B fails, A gets 0 and C gets 1. A view id mapped by an earlier run is
    /// passed to UpsertViewAsync, and the id it returns is saved again. Returns the number of views
    /// that failed.
    /// </summary>
    private async Task<int> CopyListViewsAsync(SpList list, string portalListId, CancellationToken cancellationToken)
    {
        var errors = 0;
        // The column map is built once per list and shared by all its views.
        var columns = await ViewColumnsAsync(list, cancellationToken);
        var sortOrder = 0;
        var adoptedDefault = false;

        await foreach (var view in _source.EnumerateViewsAsync(list.Id, cancellationToken))
        {
            // RSS views are left out here, matching RemoveCopiedRssViewsAsync, which deletes any
            // that already exist in Portal.
            if (view.IsPersonal || SharePointViewMapper.IsFormView(view) || SharePointViewMapper.IsRssView(view))
            {
                continue;
            }

            var draft = SharePointViewMapper.Map(view, columns);
            // Notes from the view mapper are logged as warnings and do not count as errors.
            foreach (var note in draft.Notes)
            {
                _log.Warning("{Note}", note);
            }

            // The list has exactly one default view. The first source view marked as default
            // fills it in; any later default view is still copied, but as a regular view.
            var adoptDefault = draft.AdoptDefaultView && !adoptedDefault;
            if (adoptDefault)
            {
                adoptedDefault = true;
            }

            var existingViewId = await _state.GetMappingAsync("view", view.Id, cancellationToken);
            try
            {
                var portalViewId = await _portal.UpsertViewAsync(
                    portalListId,
                    list.IsDocumentLibrary,
                    draft.Title,
                    draft.Slug,
                    draft.IsDefault,
                    sortOrder,
                    draft.Config,
                    existingViewId,
                    adoptDefault,
                    cancellationToken);
                // Saved after every successful view, so a rerun passes the same Portal view id to
                // UpsertViewAsync.
                await _state.SaveMappingAsync("view", view.Id, "view", portalViewId, cancellationToken);
                _log.Information("Представление «{Title}» списка «{List}» перенесено.", draft.Title, list.Title);
                sortOrder++;
            }
            catch (Exception ex)
            {
                errors++;
                await LogErrorOnceAsync(
                    MigrationPhase.Views, view.Id, $"Представление «{view.Title}»: {ex.Message}", cancellationToken);
                _log.Error(ex, "Failed to copy view {ViewId}", view.Id);
            }
        }

        return errors;
    }

    /// <summary>
    /// Maps SharePoint column names and their view aliases onto the Portal field ids of the
    /// created list or library, so a view can refer to its columns.
    /// </summary>
    private async Task<Dictionary<string, string>> ViewColumnsAsync(SpList list, CancellationToken cancellationToken)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Take the Portal ids from the source columns that were actually created: a field that
        // could not be created has no mapping, and its name must stay unmapped like any other,
        // otherwise the view would keep a column Portal does not have.
        foreach (var field in await LoadFieldsAsync(list.Id, cancellationToken))
        {
            var portalFieldId = await _state.GetMappingAsync(
                "field", list.Id + ":" + field.InternalName, cancellationToken);
            if (!string.IsNullOrWhiteSpace(portalFieldId))
            {
                map[field.InternalName] = portalFieldId;
            }
        }

        // SharePoint views refer to the title column under these aliases.
        if (map.TryGetValue("Title", out var titleFieldId))
        {
            // The aliases are added only when the list has a mapped Title column to point them at.
            SetAlias("LinkTitle", titleFieldId);
            SetAlias("LinkTitleNoMenu", titleFieldId);
            SetAlias("LinkTitle2", titleFieldId);
        }

        if (list.IsDocumentLibrary)
        {
            // Built-in library columns map onto Portal's own document columns.
            SetAlias("FileLeafRef", "name");
            SetAlias("LinkFilename", "name");
            SetAlias("LinkFilenameNoMenu", "name");
            SetAlias("FileSizeDisplay", "file_size");
            SetAlias("Created", "created_at");
            SetAlias("Modified", "updated_at");
            SetAlias("Author", "uploaded_by");
            SetAlias("DocIcon", "item_type");
            SetAlias("_UIVersionString", "version_number");
            SetAlias("ID", "item_number");
        }
        else
        {
            SetAlias("Created", "__created_at");
            SetAlias("Modified", "__updated_at");
            SetAlias("Attachments", "__attachments");
        }

        return map;

        // Adds an alias only when the name is still free, so a real source column of the same name
        // mapped above keeps its own Portal field id. For example, a mapped source column named
        // Created keeps its id instead of the built-in target name.
        void SetAlias(string name, string column)
        {
            if (!map.ContainsKey(name))
            {
                map[name] = column;
            }
        }
    }

    /// <summary>
    /// Creates the Portal columns of one list or library. Every source field is first mapped with a
    /// running sort order, and fields the mapper rejects are dropped. Formulas are then translated
    /// over the whole set, and columns are created in dependency order, skipping any whose saved
    /// mapping still points at a live column. A calculated column that Portal refuses with its
    /// expression is sent once more without it. Each created column is mapped under
    /// "listId:InternalName". Returns the number of columns that could not be created.
    /// </summary>
    private async Task<int> CreateContentFieldsAsync(
        SpList list,
        string portalId,
        bool isLibrary,
        CancellationToken cancellationToken)
    {
        var errors = 0;
        // Starts at 1 and grows only for kept fields, so a dropped field leaves no gap; the added
        // Title column below takes 0.
        var sortOrder = 1;
        var hasTitle = false;
        // Built on every call from the list mappings saved so far, which after the first schema
        // sweep include every container that could be created.
        var lookupTargetMap = await BuildLookupTargetMapAsync(cancellationToken);
        // Null when Portal's columns cannot be read; HasLiveFieldMappingAsync then accepts every
        // saved mapping.
        var liveFieldIds = await LiveFieldIdsAsync(portalId, isLibrary, cancellationToken);

        // First pass: map every source field. Calculated fields are collected separately so
        // their SharePoint formulas can be translated once the full field set of the list is
        // known — a formula refers to other columns that may be created after it in the order.
        var spFields = new List<SpField>();
        await foreach (var field in _source.EnumerateFieldsAsync(list.Id, cancellationToken))
        {
            spFields.Add(field);
        }

        var fieldRows = new List<(SpField Field, PortalFieldCreateRequest Mapped)>();
        foreach (var field in spFields)
        {
            var mapped = FieldTypeMapper.MapField(field, sortOrder, lookupTargetMap, isLibrary);
            if (mapped is null)
            {
                // A hidden calculated field is dropped without a message; a visible one whose
                // output type the mapper does not support gets a warning.
                if (field.FieldType.Equals("Calculated", StringComparison.OrdinalIgnoreCase) && !field.IsHidden)
                {
                    _log.Warning(
                        "Skipped calculated field {Name} on {Title}: unsupported output type",
                        field.InternalName, list.Title);
                    continue;
                }

                // A lookup column whose target list is not among the migrated lists is skipped.
                if (FieldTypeMapper.IsLookupFieldType(field.FieldType) && !field.IsHidden)
                {
                    _log.Warning(
                        "Колонка «{Field}» списка «{List}» ссылается на список, которого нет среди перенесённых. "
                            + "Колонка пропущена: включите целевой список в область и повторите этап схем.",
                        field.Title, list.Title);
                }

                // Any other field the mapper rejects, including hidden lookups, is dropped without
                // a message.
                continue;
            }

            // The Portal internal name is compared exactly, so only a field mapped to lower-case
            // "title" marks the list as already having a Title column.
            if (mapped.InternalName == "title")
            {
                hasTitle = true;
            }

            fieldRows.Add((field, mapped));
            sortOrder++;
        }

        // Formula translation sees all mapped rows at once; the check below reads its outcome from
        // each row's "expression" setting.
        SharePointFormulaTranslator.ApplyExpressions(fieldRows);

        // Dependents are created after the fields they calculate from.
        foreach (var (field, mapped) in SharePointFormulaTranslator.OrderForCreate(fieldRows))
        {
            // A calculated field left without a non-empty expression string is still created
            // below; only this warning marks it as a snapshot column.
            if (field.FieldType.Equals("Calculated", StringComparison.OrdinalIgnoreCase)
                && (mapped.Settings is null || !mapped.Settings.TryGetValue("expression", out var expr)
                    || expr is not string s || s.Length == 0))
            {
                _log.Warning(
                    "Calculated field {Name} on {Title} stored as a snapshot",
                    field.InternalName, list.Title);
            }

            // The key "listId:InternalName" is the one ViewColumnsAsync and BuildFieldMapAsync
            // read back. A stored mapping counts only while the container has that column.
            var fieldKey = $"{list.Id}:{field.InternalName}";
            if (await HasLiveFieldMappingAsync(fieldKey, liveFieldIds, cancellationToken))
            {
                continue;
            }

            try
            {
                PortalFieldInfo created;
                if (isLibrary)
                {
                    created = await _portal.CreateLibraryFieldAsync(portalId, mapped, cancellationToken);
                }
                else
                {
                    created = await _portal.CreateListFieldAsync(portalId, mapped, cancellationToken);
                }
                await _state.SaveMappingAsync("field", fieldKey, "field", created.Id, cancellationToken);
            }
            catch (Exception ex) when (mapped.Settings?.ContainsKey("expression") == true)
            {
                // This catch applies only while the request still carries an expression. The
                // expression is removed from the request's settings and the same request is sent
                // once more, so the column is created without a formula. A failure with no
                // expression, or a failed retry, counts as one error.
                _log.Warning(ex,
                    "Calculated expression rejected for {Name}, storing snapshot", field.InternalName);
                mapped.Settings.Remove("expression");
                try
                {
                    PortalFieldInfo created;
                    if (isLibrary)
                    {
                        created = await _portal.CreateLibraryFieldAsync(portalId, mapped, cancellationToken);
                    }
                    else
                    {
                        created = await _portal.CreateListFieldAsync(portalId, mapped, cancellationToken);
                    }
                    await _state.SaveMappingAsync("field", fieldKey, "field", created.Id, cancellationToken);
                }
                catch (Exception retryEx)
                {
                    errors++;
                    await LogErrorOnceAsync(MigrationPhase.Schemas, fieldKey, retryEx.Message, cancellationToken);
                    _log.Error(retryEx, "Failed to create field {Name} on {Title}", field.InternalName, list.Title);
                }
            }
            catch (Exception ex)
            {
                errors++;
                await LogErrorOnceAsync(MigrationPhase.Schemas, fieldKey, ex.Message, cancellationToken);
                _log.Error(ex, "Failed to create field {Name} on {Title}", field.InternalName, list.Title);
            }
        }

        // Portal lists always carry a Title column; add one when the source had no equivalent.
        if (!isLibrary && !hasTitle)
        {
            // A rerun finds this key and skips the column while Portal still has it. Unlike the
            // columns above, a failure here is not caught in this method. It goes to the caller,
            // which counts it as one error for the list.
            var fieldKey = $"{list.Id}:Title";
            if (!await HasLiveFieldMappingAsync(fieldKey, liveFieldIds, cancellationToken))
            {
                var created = await _portal.CreateListFieldAsync(portalId, new PortalFieldCreateRequest
                {
                    InternalName = "title",
                    Title = "Title",
                    FieldType = "text",
                    IsRequired = true,
                    SortOrder = 0
                }, cancellationToken);
                await _state.SaveMappingAsync("field", fieldKey, "field", created.Id, cancellationToken);
            }
        }

        return errors;
    }

    /// <summary>
    /// The ids of the columns the Portal container has, or null when it cannot be read; then the
    /// stored mappings count unchecked.
    /// </summary>
    private async Task<HashSet<string>?> LiveFieldIdsAsync(string portalId, bool isLibrary, CancellationToken cancellationToken)
    {
        try
        {
            var fields = isLibrary
                ? await _portal.GetLibraryFieldsAsync(portalId, cancellationToken)
                : await _portal.GetListFieldsAsync(portalId, cancellationToken);
            // Portal field ids compare ignoring case, and so do the mapped ids later checked
            // against them.
            return fields.Select(field => field.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Не удалось прочитать колонки {Id} в Portal", portalId);
            return null;
        }
    }

    /// <summary>
    /// True when a mapping exists and the live set is either unknown or contains the mapped id. A
    /// mapping to a column that is gone gives false, so the column is created again and the new id
    /// overwrites the old mapping.
    /// </summary>
    private async Task<bool> HasLiveFieldMappingAsync(string fieldKey, HashSet<string>? liveFieldIds, CancellationToken cancellationToken)
        => await _state.GetMappingAsync("field", fieldKey, cancellationToken) is { } fieldId
            && (liveFieldIds is null || liveFieldIds.Contains(fieldId));

    /// <summary>
    /// Copies the rows of each mapped custom list in batches of BatchSize, skipping rows already
    /// mapped under their list-scoped key. Lookup and person columns are left out here; the Lookups
    /// phase fills them once every row has a Portal id. Before any row is sent, required columns
    /// are relaxed and declared choices collected. Values a row needs beyond those are added to the
    /// Portal column before each batch is saved. The result counts rejected and unconfirmed rows,
    /// whole failed batches, and lists that could not be reached.
    /// </summary>
    private async Task<int> MigrateListItemsAsync(CancellationToken cancellationToken)
    {
        var errors = 0;
        foreach (var list in await ListsInOrderAsync(cancellationToken))
        {
            // Libraries are copied by the Folders and Files phases instead.
            if (!list.IsCustomList)
            {
                continue;
            }

            if (await _state.GetMappingAsync("list", list.Id, cancellationToken) is not { } portalListId)
            {
                errors++;
                await LogErrorOnceAsync(
                    MigrationPhase.Items, list.Id, $"Список «{list.Title}» не найден в Portal, строки не перенесены.", cancellationToken);
                continue;
            }

            // The mapping table can point at a Portal list that no longer exists. If the
            // container is gone, point it at a fresh one rather than reporting every row as failed.
            var rebound = false;
            // Only an error that IsMissingContainer recognises counts as the list being gone; any
            // other failure while probing is not caught here and ends the phase.
            if (!await PortalContainerAliveAsync(portalListId, list.IsDocumentLibrary, cancellationToken))
            {
                rebound = true;
                _log.Warning(
                    "Список {Title} в Portal по сохранённому номеру не найден. Подключаю его заново и переношу все строки.",
                    list.Title);

                // Recreating the list needs its web's node. Without it, the list counts one error
                // and its rows are not sent.
                if (await _state.GetMappingAsync("web", list.WebId, cancellationToken) is not { } nodeId)
                {
                    errors++;
                    await LogErrorOnceAsync(
                        MigrationPhase.Items, list.Id,
                        $"Список «{list.Title}» не найден в Portal, и узел сайта тоже не перенесён.", cancellationToken);
                    continue;
                }

                var address = PortalAddress(list);
                // The new container replaces the stale mapping first, so CreateContentFieldsAsync
                // reads the new columns. The old field mappings point into the lost list,
                // HasLiveFieldMappingAsync sees them as dead, and every column is created again.
                portalListId = await _portal.CreateListAsync(
                    nodeId, list.Title, address, list.Description, cancellationToken);
                await _state.SaveMappingAsync("list", list.Id, "list", portalListId, cancellationToken);
                errors += await CreateContentFieldsAsync(list, portalListId, false, cancellationToken);

                // If the recreated list already holds rows, the container was there all along and only
                // some mappings were stale, so keep the existing rows and fill in the rest.
                var alreadyThere = 0;
                try
                {
                    alreadyThere = await _portal.CountListItemsAsync(portalListId, cancellationToken);
                }
                catch (Exception ex)
                {
                    _log.Warning(ex, "Не удалось посчитать строки списка {Title} в Portal", list.Title);
                }

                // When the count fails it stays 0, and every row is sent again, as for an empty
                // list.
                if (alreadyThere > 0)
                {
                    rebound = false;
                    _log.Information(
                        "Список {Title} в Portal уже содержит {Count} строк. Дописываю только недостающие.",
                        list.Title, alreadyThere);
                }
                else
                {
                    _log.Warning("Список {Title} в Portal пуст. Переношу все строки заново.", list.Title);
                }
            }

            var fieldMap = await BuildFieldMapAsync(list, cancellationToken);
            var fields = await LoadFieldsAsync(list.Id, cancellationToken);
            // Runs before the first batch, so rows with blank cells in required columns are not
            // refused.
            await AllowHistoricalBlanksAsync(portalListId, list, fields, fieldMap, cancellationToken);

            // The choices declared in the source columns, and the values rows need beyond them.
            var choiceOptions = ChoiceCatalog(fields);
            // Per column, the values added to the choice catalog since they were last sent to
            // Portal; PublishChoiceOptionsAsync empties it.
            var dirtyChoices = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            var batch = new List<QuickEditCreateRow>();
            // seen counts every source row, skipped or not, while written counts only rows Portal
            // confirmed. After a rerun with 200 rows already mapped and 5 new ones all accepted,
            // seen is 205 and written is 5.
            var seen = 0;
            var written = 0;
            var stopped = false;
            await foreach (var item in _source.EnumerateListItemsAsync(list.Id, cancellationToken))
            {
                seen++;
                // After a rebind every row is sent, mapped or not, because the old mappings point
                // into the list that is gone. Otherwise a row is skipped when it is mapped under
                // its list-scoped key; the bare id is shared by all lists.
                if (rebound
                    || !await _state.HasMappingAsync(
                            "item", SharePointId.ItemKey(list.Id, item.Id), cancellationToken))
                {
                    var fieldValues = new Dictionary<string, object?>();
                    foreach (var field in fields)
                    {
                        // Columns with no Portal mapping, and lookup and person columns, are left
                        // out of the row.
                        if (!fieldMap.TryGetValue(field.InternalName, out var portalFieldId)
                            || FieldTypeMapper.IsDeferredFieldType(field.FieldType))
                        {
                            continue;
                        }

                        // A value that is missing or null in the row leaves the cell out entirely
                        // rather than sending null.
                        if (!TryGetItemValue(item, field, out var raw))
                        {
                            continue;
                        }

                        // FitChoice may replace a choice value with the column's spelling or drop
                        // it; other values pass through unchanged.
                        var mapped = FieldTypeMapper.MapFieldValue(field, raw);
                        mapped = FitChoice(field, mapped, choiceOptions, dirtyChoices);
                        if (mapped is not null)
                        {
                            fieldValues[portalFieldId] = mapped;
                        }
                    }

                    // The "sp-" prefix marks the source id; FlushItemBatchAsync strips it to save
                    // the mapping under the same list-scoped key checked above.
                    batch.Add(new QuickEditCreateRow
                    {
                        ClientRowId = "sp-" + item.Id,
                        FieldValues = fieldValues
                    });

                    // Choice options are published before the batch is saved, so the options the
                    // batch needs are sent to Portal first.
                    if (batch.Count >= _config.Options.BatchSize)
                    {
                        await PublishChoiceOptionsAsync(portalListId, list, fields, fieldMap, choiceOptions, dirtyChoices, cancellationToken);
                        var rejected = await FlushItemBatchAsync(portalListId, list.Id, batch, cancellationToken);
                        // -1 means the request itself failed. Every row in the batch counts as an
                        // error, no more rows of this list are read, and stopped keeps the final
                        // flush from running. The unsent rows stay unmapped, so a rerun copies
                        // them.
                        if (rejected < 0)
                        {
                            errors += batch.Count;
                            stopped = true;
                            break;
                        }
                        errors += rejected;
                        // For example, a batch of 100 with 3 rows refused adds 3 errors and 97
                        // written rows.
                        written += batch.Count - rejected;
                        batch.Clear();
                        _log.Information("Список {Title}: просмотрено {Seen}, записано {Written}", list.Title, seen, written);
                    }
                }
            }

            // A batch that failed to save is left out of the mapping table, so re-running the same
            // command copies it again: only the rows that did not make it across are sent.
            if (!stopped && batch.Count > 0)
            {
                await PublishChoiceOptionsAsync(portalListId, list, fields, fieldMap, choiceOptions, dirtyChoices, cancellationToken);
                var rejected = await FlushItemBatchAsync(portalListId, list.Id, batch, cancellationToken);
                if (rejected < 0)
                {
                    // The whole batch was refused, so every row in it still has to be copied.
                    errors += batch.Count;
                }
                else
                {
                    errors += rejected;
                    written += batch.Count - rejected;
                }
            }

            _log.Information("Список {Title}: просмотрено {Seen}, записано {Written}", list.Title, seen, written);
        }

        return errors;
    }

    /// <summary>
    /// Collects the declared choices of each choice column, keyed by the column's internal name.
    /// </summary>
    private static Dictionary<string, List<string>> ChoiceCatalog(IEnumerable<SpField> fields)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in fields)
        {
            // The type name is trimmed but compared with exact case.
            var fieldType = field.FieldType.Trim();
            // The choices setting must be a non-string enumerable; a string is also an IEnumerable
            // of characters, so it is excluded explicitly.
            if (fieldType is not ("Choice" or "MultiChoice")
                || !field.Settings.TryGetValue("choices", out var raw)
                || raw is not System.Collections.IEnumerable enumerable || raw is string)
            {
                continue;
            }

            var choices = new List<string>();
            foreach (var item in enumerable)
            {
                // Entries are trimmed, and null or empty ones are dropped.
                var text = item?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(text))
                {
                    choices.Add(text);
                }
            }

            // A choice column with no usable entries still gets an empty list, so FitChoice
            // handles its values too. A later field with the same internal name, ignoring case,
            // overwrites the earlier entry.
            result[field.InternalName] = choices;
        }

        return result;
    }

    /// <summary>
    /// A choice value that Portal's column does not list makes the whole row fail validation, so
    /// the value is added to the column first. Rows in SharePoint can hold values that the column
    /// definition does not list. The extended columns are rewritten before the batch is saved, by
    /// <see cref="PublishChoiceOptionsAsync"/>.
    /// </summary>
    private static object? FitChoice(
        SpField field,
        object? mapped,
        Dictionary<string, List<string>> catalog,
        Dictionary<string, List<string>> dirty)
    {
        var fieldType = field.FieldType.Trim();
        // Values of other columns, null values, and columns missing from the catalog pass through
        // unchanged.
        if (mapped is null || fieldType is not ("Choice" or "MultiChoice")
            || !catalog.TryGetValue(field.InternalName, out var declared))
        {
            return mapped;
        }

        // Each value of a multi-choice cell is fitted on its own, and empty results are dropped. A
        // cell left with no values becomes null, so the caller leaves it out.
        if (fieldType == "MultiChoice" && mapped is IEnumerable<string> multi)
        {
            var fitted = new List<string>();
            foreach (var value in multi)
            {
                // The returned text is what the cell stores. When extended is set, that text is
                // queued as a value the Portal column must gain, and declared is the same list
                // PublishChoiceOptionsAsync later sends.
                var canonical = FieldTypeMapper.MatchOrExtendChoice(declared, value, out var extended);
                if (string.IsNullOrEmpty(canonical))
                {
                    continue;
                }
                if (extended)
                {
                    RememberChoice(dirty, field.InternalName, canonical);
                }
                fitted.Add(canonical);
            }
            return fitted.Count == 0 ? null : fitted;
        }

        // A single-choice value, or a multi-choice value that is not a string sequence, is handled
        // as text; blank text becomes null.
        var text = mapped.ToString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var result = FieldTypeMapper.MatchOrExtendChoice(declared, text, out var added);
        if (string.IsNullOrEmpty(result))
        {
            return null;
        }
        if (added)
        {
            RememberChoice(dirty, field.InternalName, result);
        }
        return result;
    }

    /// <summary>
    /// Keeps each added value once per column, compared ordinally.
    /// </summary>
    private static void RememberChoice(Dictionary<string, List<string>> dirty, string name, string value)
    {
        if (!dirty.TryGetValue(name, out var added))
        {
            added = new List<string>();
            dirty[name] = added;
        }
        if (!added.Contains(value, StringComparer.Ordinal))
        {
            added.Add(value);
        }
    }

    /// <summary>
    /// Rewrites the choice columns that gained values needed by copied rows. It runs in the middle
    /// of the item copy as well as at its end, because a later batch can add values of its own.
    /// </summary>
    private async Task PublishChoiceOptionsAsync(
        string portalListId,
        SpList list,
        IReadOnlyList<SpField> fields,
        IReadOnlyDictionary<string, string> fieldMap,
        Dictionary<string, List<string>> catalog,
        Dictionary<string, List<string>> dirty,
        CancellationToken cancellationToken)
    {
        if (dirty.Count == 0)
        {
            return;
        }

        // Iterates a snapshot of the entries; the dictionary is cleared only after the loop.
        foreach (var (name, added) in dirty.ToArray())
        {
            // A column with nothing added, missing from the catalog, or without a Portal mapping
            // is skipped.
            if (added.Count == 0 || !catalog.TryGetValue(name, out var declared)
                || !fieldMap.TryGetValue(name, out var portalFieldId))
            {
                continue;
            }

            var field = fields.FirstOrDefault(item =>
                string.Equals(item.InternalName, name, StringComparison.OrdinalIgnoreCase));
            if (field is null)
            {
                continue;
            }

            try
            {
                // Sends the column's whole option list, declared values plus every value added so
                // far, not just the new ones. The multi-choice flag comes from the source field
                // type.
                await _portal.SetChoiceOptionsAsync(
                    portalListId, portalFieldId, declared, field.FieldType.Trim() == "MultiChoice",
                    list.IsDocumentLibrary, cancellationToken);
                _log.Warning(
                    "В колонку {Title} списка {List} добавлены значения, которых не было в списке SharePoint: "
                        + "{Values}. Иначе строки с ними не записываются.",
                    field.Title, list.Title, string.Join(", ", added));
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "Не удалось дополнить варианты колонки {Title}", field.Title);
            }
        }

        // Cleared even when a column failed. Its added values remain in the catalog, so the next
        // publish for that column, triggered by another new value, sends them again.
        dirty.Clear();
    }

    /// <summary>
    /// Probes a container by reading its column list. Only errors recognised by IsMissingContainer
    /// count as the container being gone; any other failure propagates to the caller.
    /// </summary>
    private async Task<bool> PortalContainerAliveAsync(string portalId, bool library, CancellationToken cancellationToken)
    {
        try
        {
            if (library)
            {
                await _portal.GetLibraryFieldsAsync(portalId, cancellationToken);
            }
            else
            {
                await _portal.GetListFieldsAsync(portalId, cancellationToken);
            }
            return true;
        }
        catch (Exception ex) when (IsMissingContainer(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// Decides from the message text alone: a Russian not-found phrase, "404" or "Not Found", each
    /// ignoring case. A null message is treated as empty.
    /// </summary>
    private static bool IsMissingContainer(Exception ex)
    {
        var text = ex.Message ?? string.Empty;
        return text.Contains("не найден", StringComparison.OrdinalIgnoreCase)
            || text.Contains("404", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Not Found", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Saves all rows of one batch and returns how many of them were not written, or -1 when the
    /// request itself failed. Rows Portal refuses are reported back in its answer and recorded as
    /// errors, so the rows that actually reached the list are told apart from the request finishing.
    /// </summary>
    private async Task<int> FlushItemBatchAsync(
        string portalListId,
        string spListId,
        List<QuickEditCreateRow> batch,
        CancellationToken cancellationToken)
    {
        var errors = 0;
        try
        {
            var result = await _portal.QuickEditItemsAsync(portalListId, batch, cancellationToken);

            // Each created row is recorded under its list-scoped key: item ids repeat across lists.
            foreach (var created in result.Created)
            {
                // Removing the prefix added by MigrateListItemsAsync recovers the source item id.
                var sourceId = created.ClientRowId.Replace("sp-", "");
                await _state.SaveMappingAsync(
                    "item", SharePointId.ItemKey(spListId, sourceId), "list_item", created.Guid,
                    cancellationToken);
            }

            foreach (var error in result.Errors)
            {
                // Each refused row counts one error, but its message reaches the state log only if
                // that message was not logged before in this phase.
                errors++;
                await LogErrorOnceAsync(
                    MigrationPhase.Items, error.ClientRowId, error.Message, cancellationToken);
            }

            // Rows the answer leaves out were not written either: a request that completed is
            // not a batch that copied.
            var answered = result.Created.Count + result.Errors.Count;
            if (answered < batch.Count)
            {
                // Example: a batch of 50 that comes back with 45 created and 3 errors has 2
                // unconfirmed rows. The method returns 5, and the 2 rows stay unmapped for a
                // rerun.
                var missing = batch.Count - answered;
                errors += missing;
                await LogErrorOnceAsync(
                    MigrationPhase.Items, spListId,
                    $"Portal не подтвердил создание {missing} строк.", cancellationToken);
            }
        }
        catch (Exception ex)
        {
            // A failed request leaves the whole batch unwritten.
            await LogErrorOnceAsync(MigrationPhase.Items, spListId, ex.Message, cancellationToken);
            _log.Error(ex, "Quick-edit batch failed for list {ListId}", spListId);
            // -1 tells the caller to count the whole batch and stop reading the list.
            return -1;
        }

        return errors;
    }

    /// <summary>
    /// Uploads the attachments of copied rows in each mapped custom list, with at most
    /// UploadConcurrency uploads running at once. A slot is taken before each upload task starts
    /// and released by UploadAttachmentAsync when it ends, so reading the source pauses while all
    /// slots are busy. Each attachment is mapped under "listId:itemId:fileName" and skipped on
    /// later runs. All uploads of one list finish before the next list starts. The result counts
    /// failed listings and failed uploads.
    /// </summary>
    private async Task<int> MigrateAttachmentsAsync(CancellationToken cancellationToken)
    {
        var errors = 0;
        // UploadConcurrency must be at least 1: SemaphoreSlim rejects a negative count, and with 0
        // the first WaitAsync never returns unless cancelled.
        var semaphore = new SemaphoreSlim(_config.Options.UploadConcurrency);

        foreach (var list in await ListsInOrderAsync(cancellationToken))
        {
            // Attachments belong to list items, which exist only in custom lists.
            if (!list.IsCustomList)
            {
                continue;
            }

            if (await _state.GetMappingAsync("list", list.Id, cancellationToken) is not { } portalListId)
            {
                continue;
            }

            var uploadTasks = new List<Task<int>>();

            await foreach (var item in _source.EnumerateListItemsAsync(list.Id, cancellationToken))
            {
                // A row that was never copied has no Portal item to attach to.
                if (await _state.GetMappingAsync("item", SharePointId.ItemKey(list.Id, item.Id), cancellationToken) is not { } portalItemId)
                {
                    continue;
                }

                // An item whose Attachments flag is false has nothing to list.
                if (ItemHasNoAttachmentsFlag(item))
                {
                    continue;
                }

                IReadOnlyList<SpAttachmentInfo> attachments;
                try
                {
                    // A row whose attachments cannot be listed counts one error and is skipped; a
                    // rerun picks up its attachments.
                    attachments = await _source.ListAttachmentsAsync(list.Id, item.Id, cancellationToken);
                }
                catch (Exception ex)
                {
                    errors++;
                    await LogErrorOnceAsync(MigrationPhase.Attachments, item.Id, ex.Message, cancellationToken);
                    _log.Error(ex, "Failed to list attachments for item {ItemId}", item.Id);
                    continue;
                }

                foreach (var attachment in attachments)
                {
                    var sourceKey = AttachmentSourceKey(list.Id, item.Id, attachment.FileName);
                    if (await _state.HasMappingAsync("attachment", sourceKey, cancellationToken))
                    {
                        continue;
                    }

                    // Waiting here, before the task exists, is what limits how many uploads run at
                    // once.
                    await semaphore.WaitAsync(cancellationToken);
                    uploadTasks.Add(UploadAttachmentAsync(
                        portalListId, portalItemId, list.Id, item.Id, attachment, semaphore, cancellationToken));
                }
            }

            if (uploadTasks.Count > 0)
            {
                // Each task returns 0 or 1, so the sum is the number of failed uploads in this
                // list.
                var results = await Task.WhenAll(uploadTasks);
                errors += results.Sum();
            }
        }

        _log.Information("Attachments migration completed with {Errors} errors", errors);
        return errors;
    }

    /// <summary>
    /// Buffers the whole attachment in memory so the upload receives a seekable stream rewound to
    /// position 0. Returns 0 on success and 1 on any failure, and always releases the semaphore
    /// slot the caller took.
    /// </summary>
    private async Task<int> UploadAttachmentAsync(
        string portalListId,
        string portalItemRef,
        string spListId,
        string spItemId,
        SpAttachmentInfo attachment,
        SemaphoreSlim semaphore,
        CancellationToken cancellationToken)
    {
        var sourceKey = AttachmentSourceKey(spListId, spItemId, attachment.FileName);
        try
        {
            await using var stream = await _source.DownloadAttachmentAsync(spListId, spItemId, attachment, cancellationToken);
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer, cancellationToken);
            buffer.Position = 0;

            var result = await _portal.UploadAttachmentAsync(
                portalListId, portalItemRef, attachment.FileName, buffer, null, cancellationToken);
            // The value returned by the upload is saved as the attachment's Portal id.
            await _state.SaveMappingAsync("attachment", sourceKey, "attachment", result, cancellationToken);
            return 0;
        }
        catch (Exception ex)
        {
            await LogErrorOnceAsync(MigrationPhase.Attachments, sourceKey, ex.Message, cancellationToken);
            _log.Error(ex, "Failed to upload attachment {FileName} for item {ItemId}", attachment.FileName, spItemId);
            return 1;
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Shared by the skip check and the save, so both use one key.
    /// </summary>
    private static string AttachmentSourceKey(string listId, string itemId, string fileName)
        => $"{listId}:{itemId}:{fileName}";

    /// <summary>
    /// True only when the row explicitly says false: a bool false, a "false" string, a JSON false
    /// or a JSON string "false". A missing, null or unrecognised flag gives false, so the
    /// attachments are still listed.
    /// </summary>
    private static bool ItemHasNoAttachmentsFlag(SpListItem item)
    {
        if (!item.FieldValues.TryGetValue("Attachments", out var value) || value is null)
        {
            return false;
        }

        return value switch
        {
            bool flag => !flag,
            string text when bool.TryParse(text, out var flag) => !flag,
            System.Text.Json.JsonElement json when json.ValueKind == System.Text.Json.JsonValueKind.True => false,
            System.Text.Json.JsonElement json when json.ValueKind == System.Text.Json.JsonValueKind.False => true,
            System.Text.Json.JsonElement json when json.ValueKind == System.Text.Json.JsonValueKind.String
                && bool.TryParse(json.GetString(), out var flag) => !flag,
            _ => false
        };
    }

    /// <summary>
    /// Creates the folders of each mapped library, parents first, by sorting on the length of the
    /// server-relative URL, since a parent's URL is a prefix of its child's and so shorter. Each
    /// folder's simple column values come from its matching metadata row. A folder mapped earlier
    /// only gets its item mapping and column values refreshed. A new one goes under its parent's
    /// Portal folder, or at the library root when the parent has no mapping. Returns failed
    /// creations and updates.
    /// </summary>
    private async Task<int> MigrateFoldersAsync(CancellationToken cancellationToken)
    {
        var errors = 0;

        foreach (var list in await ListsInOrderAsync(cancellationToken))
        {
            if (!list.IsDocumentLibrary)
            {
                continue;
            }

            if (await _state.GetMappingAsync("list", list.Id, cancellationToken) is not { } portalLibraryId)
            {
                continue;
            }

            // Loaded whole and cached, so the Files and Lookups phases reuse the same rows.
            var libraryItems = await LoadListItemsAsync(list.Id, cancellationToken);
            var fieldMap = await BuildFieldMapAsync(list, cancellationToken);
            var fields = await LoadFieldsAsync(list.Id, cancellationToken);
            await AllowHistoricalBlanksAsync(portalLibraryId, list, fields, fieldMap, cancellationToken);

            var folders = new List<SpFolder>();
            await foreach (var folder in _source.EnumerateFoldersAsync(list.Id, cancellationToken))
            {
                folders.Add(folder);
            }

            // A folder without a URL sorts as length 0, ahead of all others.
            foreach (var folder in folders.OrderBy(f => f.ServerRelativeUrl?.Length ?? 0))
            {
                // No matching row gives null, which yields no column values and no item mapping.
                var metadata = DocumentLibraryFields.FindItem(libraryItems, folder.Id, folder.Name, folder: true);
                var simpleValues = MapSimpleFieldValues(metadata, fields, fieldMap);

                if (await _state.HasMappingAsync("folder", folder.Id, cancellationToken))
                {
                    var existingId = await _state.GetMappingAsync("folder", folder.Id, cancellationToken);
                    await SaveLibraryItemMappingAsync(list.Id, metadata, existingId, cancellationToken);
                    if (simpleValues.Count > 0 && existingId is not null)
                    {
                        errors += await TryUpdateLibraryFieldsAsync(
                            portalLibraryId,
                            existingId,
                            folder.Id,
                            simpleValues,
                            MigrationPhase.Folders,
                            cancellationToken);
                    }
                    continue;
                }

                try
                {
                    string? parentPortalId = null;
                    if (folder.ParentId is not null)
                    {
                        // A missing ParentId, or a parent folder with no mapping, places the
                        // folder at the library root.
                        parentPortalId = await _state.GetMappingAsync("folder", folder.ParentId, cancellationToken);
                    }

                    var portalFolderId = await _portal.CreateFolderAsync(
                        portalLibraryId,
                        folder.Name,
                        parentPortalId,
                        cancellationToken,
                        simpleValues.Count > 0 ? simpleValues : null);
                    await _state.SaveMappingAsync("folder", folder.Id, "folder", portalFolderId, cancellationToken);
                    await SaveLibraryItemMappingAsync(list.Id, metadata, portalFolderId, cancellationToken);
                }
                catch (Exception ex)
                {
                    errors++;
                    await LogErrorOnceAsync(MigrationPhase.Folders, folder.Id, ex.Message, cancellationToken);
                }
            }
        }

        return errors;
    }

    /// <summary>
    /// Uploads the files of each mapped library with the same semaphore pattern as attachments,
    /// then imports each file's earlier versions. A file mapped earlier is not uploaded again. Its
    /// item mapping and column values are refreshed, and its history import runs again unless a
    /// previous run marked it complete. All tasks of one library finish before the next starts. The
    /// result adds their 0-or-1 results to the failed column updates.
    /// </summary>
    private async Task<int> MigrateFilesAsync(CancellationToken cancellationToken)
    {
        var errors = 0;
        var semaphore = new SemaphoreSlim(_config.Options.UploadConcurrency);

        foreach (var list in await ListsInOrderAsync(cancellationToken))
        {
            if (!list.IsDocumentLibrary)
            {
                continue;
            }

            if (await _state.GetMappingAsync("list", list.Id, cancellationToken) is not { } portalLibraryId)
            {
                continue;
            }

            var libraryItems = await LoadListItemsAsync(list.Id, cancellationToken);
            var fieldMap = await BuildFieldMapAsync(list, cancellationToken);
            var fields = await LoadFieldsAsync(list.Id, cancellationToken);
            await AllowHistoricalBlanksAsync(portalLibraryId, list, fields, fieldMap, cancellationToken);

            var uploadTasks = new List<Task<int>>();

            await foreach (var file in _source.EnumerateFilesAsync(list.Id, cancellationToken))
            {
                var metadata = DocumentLibraryFields.FindItem(libraryItems, file.Id, file.Name, folder: false);
                var simpleValues = MapSimpleFieldValues(metadata, fields, fieldMap);

                if (await _state.HasMappingAsync("file", file.Id, cancellationToken))
                {
                    var existingId = await _state.GetMappingAsync("file", file.Id, cancellationToken);
                    await SaveLibraryItemMappingAsync(list.Id, metadata, existingId, cancellationToken);
                    if (simpleValues.Count > 0 && existingId is not null)
                    {
                        errors += await TryUpdateLibraryFieldsAsync(
                            portalLibraryId,
                            existingId,
                            file.Id,
                            simpleValues,
                            MigrationPhase.Files,
                            cancellationToken);
                    }

                    if (existingId is not null)
                    {
                        // The history import for a mapped file also takes a slot and runs as a
                        // task; ImportMappedFileHistoryAsync releases the slot.
                        await semaphore.WaitAsync(cancellationToken);
                        uploadTasks.Add(ImportMappedFileHistoryAsync(portalLibraryId, file, existingId, semaphore, cancellationToken));
                    }
                    continue;
                }

                await semaphore.WaitAsync(cancellationToken);
                uploadTasks.Add(UploadFileAsync(
                    portalLibraryId, list.Id, file, metadata, simpleValues, semaphore, cancellationToken));
            }

            if (uploadTasks.Count > 0)
            {
                var results = await Task.WhenAll(uploadTasks);
                errors += results.Sum();
            }
        }

        return errors;
    }

    /// <summary>
    /// Buffers the file fully in memory, then places it under its parent folder's Portal id, or at
    /// the library root when the parent is absent or unmapped. Once the file and its item mapping
    /// are saved, it imports the version history, and that import's result becomes this method's
    /// result. A history error therefore returns 1 even though the file is mapped, so the Files
    /// checkpoint records an error and a resume does not skip the phase.
    /// </summary>
    private async Task<int> UploadFileAsync(
        string portalLibraryId,
        string spListId,
        SpFile file,
        SpListItem? metadata,
        Dictionary<string, object?> simpleValues,
        SemaphoreSlim semaphore,
        CancellationToken cancellationToken)
    {
        try
        {
            string? parentPortalId = null;
            if (file.ParentId is not null)
            {
                parentPortalId = await _state.GetMappingAsync("folder", file.ParentId, cancellationToken);
            }

            await using var stream = await _source.DownloadFileAsync(file, cancellationToken);
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer, cancellationToken);
            buffer.Position = 0;

            var fileId = await _portal.UploadFileAsync(
                portalLibraryId,
                file.Name,
                buffer,
                parentPortalId,
                file.MimeType,
                cancellationToken,
                simpleValues.Count > 0 ? simpleValues : null);
            await _state.SaveMappingAsync("file", file.Id, "file", fileId, cancellationToken);
            await SaveLibraryItemMappingAsync(spListId, metadata, fileId, cancellationToken);
            // Runs inside the semaphore slot, so the history import counts toward the concurrency
            // limit.
            return await ImportFileHistoryAsync(portalLibraryId, file, fileId, cancellationToken);
        }
        catch (Exception ex)
        {
            await LogErrorOnceAsync(MigrationPhase.Files, file.Id, ex.Message, cancellationToken);
            _log.Error(ex, "Failed to upload file {FileName}", file.Name);
            return 1;
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Holds the slot for a history import of an already mapped file. Unlike UploadFileAsync, it
    /// catches nothing: an exception from the import faults this task, and awaiting Task.WhenAll
    /// then rethrows it.
    /// </summary>
    private async Task<int> ImportMappedFileHistoryAsync(
        string portalLibraryId,
        SpFile file,
        string portalFileId,
        SemaphoreSlim semaphore,
        CancellationToken cancellationToken)
    {
        try
        {
            return await ImportFileHistoryAsync(portalLibraryId, file, portalFileId, cancellationToken);
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Skips a file whose history is already marked complete under "file-history". The importer
    /// receives a check callback and a save callback over "file-version" mappings, each saved with
    /// the file's Portal id. The completion mark is saved only when the importer reports Completed
    /// without an Error. An error returns 1 and leaves the mark unset, so the next run imports
    /// again.
    /// </summary>
    private async Task<int> ImportFileHistoryAsync(
        string portalLibraryId,
        SpFile file,
        string portalFileId,
        CancellationToken cancellationToken)
    {
        if (await _state.HasMappingAsync("file-history", file.Id, cancellationToken))
        {
            return 0;
        }

        var result = await new FileHistoryImporter().ImportAsync(
            _source,
            _portal,
            file,
            portalLibraryId,
            portalFileId,
            (key, ct) => _state.HasMappingAsync("file-version", key, ct),
            async (key, ct) => await _state.SaveMappingAsync("file-version", key, "file-version", portalFileId, ct),
            cancellationToken);

        if (!string.IsNullOrWhiteSpace(result.Note))
        {
            _log.Information("{FileName}: {Note}", file.Name, result.Note);
        }

        if (!string.IsNullOrWhiteSpace(result.Error))
        {
            // Returns before the completion check, so a failed import is never marked complete.
            await LogErrorOnceAsync(MigrationPhase.Files, file.Id, result.Error, cancellationToken);
            _log.Error("File history for {FileName}: {Error}", file.Name, result.Error);
            return 1;
        }

        if (result.Imported > 0)
        {
            _log.Information("Imported {Count} prior versions of {FileName}", result.Imported, file.Name);
        }

        // An import that neither failed nor completed returns 0 without the mark, so a later run
        // tries again without an error being counted now.
        if (result.Completed)
        {
            await _state.SaveMappingAsync("file-history", file.Id, "file", portalFileId, cancellationToken);
        }

        return 0;
    }

    /// <summary>
    /// Fills the lookup and person columns once every row, folder and file has a Portal id. One
    /// item-id map built from all lists lets a lookup point into any list, and one principal
    /// resolver serves all person columns. Lists without such columns are skipped. Library objects
    /// are updated one by one and custom list rows in batches of BatchSize. Rows with no value to
    /// set are not sent.
    /// </summary>
    private async Task<int> MigrateLookupsAsync(CancellationToken cancellationToken)
    {
        var errors = 0;
        var principalResolver = new PrincipalResolver(_portal, _config.Scope);
        var itemIdMap = await BuildItemIdMapAsync(cancellationToken);

        foreach (var list in await ListsInOrderAsync(cancellationToken))
        {
            if (await _state.GetMappingAsync("list", list.Id, cancellationToken) is not { } portalListId)
            {
                continue;
            }

            var fieldMap = await BuildFieldMapAsync(list, cancellationToken);
            var fields = await LoadFieldsAsync(list.Id, cancellationToken);
            await AllowHistoricalBlanksAsync(portalListId, list, fields, fieldMap, cancellationToken);
            // These are the lookup and person columns that the row, folder and file copies left
            // out.
            var deferredFields = fields.Where(field => FieldTypeMapper.IsDeferredFieldType(field.FieldType)).ToList();
            if (deferredFields.Count == 0)
            {
                continue;
            }

            if (list.IsDocumentLibrary)
            {
                errors += await MigrateLibraryLookupsAsync(
                    list, portalListId, fieldMap, deferredFields, principalResolver, itemIdMap, cancellationToken);
                continue;
            }

            if (!list.IsCustomList)
            {
                continue;
            }

            var batch = new List<QuickEditUpdateRow>();
            await foreach (var item in _source.EnumerateListItemsAsync(list.Id, cancellationToken))
            {
                // Only rows copied by the Items phase can be updated.
                var portalItemRef = await _state.GetMappingAsync("item", SharePointId.ItemKey(list.Id, item.Id), cancellationToken);
                if (portalItemRef is null)
                {
                    continue;
                }

                var fieldValues = await MapDeferredFieldValuesAsync(
                    item, deferredFields, fieldMap, principalResolver, itemIdMap, cancellationToken);
                if (fieldValues.Count == 0)
                {
                    continue;
                }

                batch.Add(new QuickEditUpdateRow { ItemRef = portalItemRef, FieldValues = fieldValues });

                if (batch.Count >= _config.Options.BatchSize)
                {
                    errors += await FlushItemUpdateBatchAsync(portalListId, list.Id, batch, cancellationToken);
                    batch.Clear();
                }
            }

            if (batch.Count > 0)
            {
                errors += await FlushItemUpdateBatchAsync(portalListId, list.Id, batch, cancellationToken);
            }
        }

        _log.Information("Lookup/person pass completed with {Errors} errors", errors);
        return errors;
    }

    /// <summary>
    /// Updates the lookup and person values of a library's folders, then its files, each matched to
    /// its metadata row. An object without a Portal mapping or a metadata row is skipped, and one
    /// with no mapped value sends nothing. Each object is updated with its own call, and each
    /// failed call adds one error.
    /// </summary>
    private async Task<int> MigrateLibraryLookupsAsync(
        SpList list,
        string portalLibraryId,
        Dictionary<string, string> fieldMap,
        List<SpField> deferredFields,
        PrincipalResolver principalResolver,
        Dictionary<string, string> itemIdMap,
        CancellationToken cancellationToken)
    {
        var errors = 0;
        var libraryItems = await LoadListItemsAsync(list.Id, cancellationToken);

        await foreach (var folder in _source.EnumerateFoldersAsync(list.Id, cancellationToken))
        {
            if (await _state.GetMappingAsync("folder", folder.Id, cancellationToken) is not { } portalId)
            {
                continue;
            }

            var metadata = DocumentLibraryFields.FindItem(libraryItems, folder.Id, folder.Name, folder: true);
            if (metadata is null)
            {
                continue;
            }

            var fieldValues = await MapDeferredFieldValuesAsync(
                metadata, deferredFields, fieldMap, principalResolver, itemIdMap, cancellationToken);
            errors += await TryUpdateLibraryFieldsAsync(
                portalLibraryId, portalId, folder.Id, fieldValues, MigrationPhase.Lookups, cancellationToken);
        }

        await foreach (var file in _source.EnumerateFilesAsync(list.Id, cancellationToken))
        {
            if (await _state.GetMappingAsync("file", file.Id, cancellationToken) is not { } portalId)
            {
                continue;
            }

            var metadata = DocumentLibraryFields.FindItem(libraryItems, file.Id, file.Name, folder: false);
            if (metadata is null)
            {
                continue;
            }

            var fieldValues = await MapDeferredFieldValuesAsync(
                metadata, deferredFields, fieldMap, principalResolver, itemIdMap, cancellationToken);
            errors += await TryUpdateLibraryFieldsAsync(
                portalLibraryId, portalId, file.Id, fieldValues, MigrationPhase.Lookups, cancellationToken);
        }

        return errors;
    }

    /// <summary>
    /// Unlike FlushItemBatchAsync, a failed request counts every row in the batch as an error, and
    /// the caller goes on with the next batch. No mapping records which rows were updated, so
    /// rerunning the phase sends every update again. A refused row with no ClientRowId is logged
    /// under the list id.
    /// </summary>
    private async Task<int> FlushItemUpdateBatchAsync(
        string portalListId,
        string spListId,
        List<QuickEditUpdateRow> batch,
        CancellationToken cancellationToken)
    {
        var errors = 0;
        try
        {
            var result = await _portal.QuickEditUpdateItemsAsync(portalListId, batch, cancellationToken);

            // A row Portal refuses does not fail the whole batch, but it is counted and logged.
            errors += result.Errors.Count;
            foreach (var error in result.Errors)
            {
                await LogErrorOnceAsync(
                    MigrationPhase.Lookups, error.ClientRowId ?? spListId, error.Message, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            errors += batch.Count;
            await LogErrorOnceAsync(MigrationPhase.Lookups, spListId, ex.Message, cancellationToken);
            _log.Error(ex, "Lookup/person update batch failed for list {ListId}", spListId);
        }

        return errors;
    }

    /// <summary>
    /// Works in three steps. First it walks the scoped webs and their included lists, queuing web,
    /// list and object-level permissions and breaking list inheritance in Portal where the source
    /// list has unique permissions. Then it prepares the Portal groups named by the queued
    /// permissions. Finally it writes each queued permission, skipping those an earlier run
    /// recorded. A group report with gaps adds one error to the count.
    /// </summary>
    private async Task<int> MigratePermissionsAsync(CancellationToken cancellationToken)
    {
        // Checked again here because a single-phase run can request Permissions even when the
        // setting is off.
        if (!_config.Scope.MigratePermissions)
        {
            _log.Information("Permissions migration disabled in config.");
            return 0;
        }

        var errors = 0;
        var principalResolver = new PrincipalResolver(_portal, _config.Scope);

        var pending = new List<PendingPermission>();

        await foreach (var web in EnumerateScopedWebsAsync(cancellationToken))
        {
            if (await _state.GetMappingAsync("web", web.Id, cancellationToken) is not { } portalNodeId)
            {
                continue;
            }

            await foreach (var permission in _source.EnumerateWebPermissionsAsync(web.Id, cancellationToken))
            {
                pending.Add(new PendingPermission(permission, "node", portalNodeId, null, null));
            }

            await foreach (var list in _source.EnumerateListsAsync(web.Id, cancellationToken))
            {
                if (!ShouldIncludeList(list))
                {
                    continue;
                }

                if (await _state.GetMappingAsync("list", list.Id, cancellationToken) is not { } portalListId)
                {
                    continue;
                }

                var resourceType = list.IsDocumentLibrary ? "library" : "list";

                try
                {
                    // Inheritance is changed only for lists with unique permissions; other lists
                    // keep whatever Portal has.
                    if (await _source.ListHasUniquePermissionsAsync(list.Id, cancellationToken))
                    {
                        await _portal.SetInheritanceAsync(resourceType, portalListId, false, false, cancellationToken);
                    }

                    await foreach (var permission in _source.EnumerateListPermissionsAsync(list.Id, cancellationToken))
                    {
                        // A list passes its Portal id as ListId and a library as LibraryId; the
                        // other id stays null.
                        pending.Add(new PendingPermission(
                            permission,
                            resourceType,
                            portalListId,
                            list.IsDocumentLibrary ? null : portalListId,
                            list.IsDocumentLibrary ? portalListId : null));
                    }

                    // Object-level permissions: folders and files of a library, and items of a
                    // list, can break inheritance on their own in SharePoint.
                    if (list.IsDocumentLibrary)
                    {
                        errors += await CollectLibraryObjectPermissionsAsync(
                            list, portalListId, pending, cancellationToken);
                    }
                    else
                    {
                        errors += await CollectListItemPermissionsAsync(
                            list, portalListId, pending, cancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    // One error per list. Permissions queued before the failure stay queued and
                    // are still written.
                    errors++;
                    await LogErrorOnceAsync(MigrationPhase.Permissions, list.Id, ex.Message, cancellationToken);
                    _log.Error(ex, "Failed to migrate permissions for list {Title}", list.Title);
                }
            }
        }

        // The SharePoint groups named by the collected permissions are prepared before any
        // permission is written.
        var groupPreparer = new PermissionGroupPreparer();
        // Only the permissions are passed to the group preparer; their targets are not needed
        // there.
        var permissions = pending
            .Select(item => item.Permission)
            .ToList();
        var report = await groupPreparer.PrepareAsync(
            permissions,
            principalResolver,
            _portal,
            (name, ct) => _source.ListSharePointGroupMembersAsync(name, ct),
            _groupPrompt,
            _config.Scope.CreateLocalGroups,
            cancellationToken);

        // The resolver cache starts fresh for the write pass below.
        principalResolver.ClearCache();

        // Users that cannot be resolved are collected during the write pass and go into the group
        // report.
        var unresolvedUsers = new List<string>();

        foreach (var (permission, resourceType, portalResourceId, listId, libraryId) in pending)
        {
            errors += await ApplyPermissionAsync(
                principalResolver,
                permission,
                resourceType,
                portalResourceId,
                listId,
                libraryId,
                unresolvedUsers,
                cancellationToken);
        }

        report.SetUnresolvedUsers(unresolvedUsers);
        await PublishGroupReportAsync(report, cancellationToken);
        // Gaps in the group report add one error, so the Permissions checkpoint records errors and
        // a resume does not skip the phase.
        if (report.HasGaps)
        {
            errors++;
        }

        _log.Information("Permissions migration completed with {Errors} errors", errors);
        return errors;
    }

    /// <summary>
    /// Shows the group report: in the console always when there is something to say, and as
    /// a written file plus a migration error whenever a source group did not come across.
    /// </summary>
    private async Task PublishGroupReportAsync(GroupMigrationReport report, CancellationToken cancellationToken)
    {
        var text = report.ToRussianText();
        // The report file sits next to the state file. An empty report deletes any file left by an
        // earlier run, so a stale report does not remain.
        var stateDir = Path.GetDirectoryName(Path.GetFullPath(_config.Options.StateFile));
        if (!string.IsNullOrWhiteSpace(stateDir))
        {
            Directory.CreateDirectory(stateDir);
            var path = Path.Combine(stateDir, "group-report.txt");
            if (string.IsNullOrWhiteSpace(text))
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            else
            {
                await File.WriteAllTextAsync(path, text, cancellationToken);
            }
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (report.HasGaps)
        {
            _log.Warning("{GroupReport}", text);
            // The whole report is one error entry, and identical text is logged only once per run.
            await LogErrorOnceAsync(MigrationPhase.Permissions, "groups", text, cancellationToken);
        }
        else
        {
            _log.Information("{GroupReport}", text);
        }
    }

    /// <summary>
    /// Folders and files of a library that carry their own permissions. An object that inherits
    /// is left alone or made to inherit again; one with its own permissions gets its inheritance
    /// broken and its rows cleared before its permissions are queued.
    /// </summary>
    private async Task<int> CollectLibraryObjectPermissionsAsync(
        SpList list,
        string portalLibraryId,
        List<PendingPermission> pending,
        CancellationToken cancellationToken)
    {
        var errors = 0;
        var unique = 0;
        var inherited = 0;

        await foreach (var acl in _source.EnumerateLibraryObjectPermissionsAsync(list.Id, cancellationToken))
        {
            // A folder or file the import skipped has no Portal counterpart to receive its rights.
            var objectKind = acl.IsFolder ? "folder" : "file";
            if (await _state.GetMappingAsync(objectKind, acl.ObjectId, cancellationToken) is not { } portalFileId)
            {
                continue;
            }

            // What an earlier run did with this object, if anything.
            var priorAction = await _state.GetMappingAsync("file-acl", portalFileId, cancellationToken);
            // The "file-acl" mapping, keyed by the Portal id, holds "inherited" or the Broken
            // marker from an earlier run. Together with the source flag, it decides whether to
            // leave the object alone, restore inheritance, or break it.
            var action = LibraryObjectAclPlan.Decide(acl.InheritsFromParent, priorAction);

            try
            {
                if (action == LibraryObjectAclAction.KeepInheritance)
                {
                    inherited++;
                    continue;
                }

                if (action == LibraryObjectAclAction.RestoreInheritance)
                {
                    // The source object inherits, so the Portal object inherits again.
                    await _portal.SetFileInheritanceAsync(portalLibraryId, portalFileId, true, false, cancellationToken);
                    await _state.SaveMappingAsync("file-acl", portalFileId, "file", "inherited", cancellationToken);
                    inherited++;
                    continue;
                }

                // The inherited rows are taken off before the permissions below are written.
                if (!string.Equals(priorAction, LibraryObjectAclPlan.Broken, StringComparison.Ordinal))
                {
                    // An object an earlier run already broke and cleared is not cleared again.
                    // Permissions already written and recorded under "permission" therefore stay
                    // in place, which matters because ApplyPermissionAsync skips rewriting them.
                    await _portal.SetFileInheritanceAsync(portalLibraryId, portalFileId, false, false, cancellationToken);
                    await _portal.ClearFilePermissionsAsync(portalLibraryId, portalFileId, cancellationToken);
                }

                // Marked broken before its permissions are written, so if a write fails, the next
                // run skips the clear and writes only the permissions not yet recorded.
                await _state.SaveMappingAsync("file-acl", portalFileId, "file", LibraryObjectAclPlan.Broken, cancellationToken);
                foreach (var permission in acl.Permissions)
                {
                    // Folders and files alike are queued as resource type "file" with the library
                    // id.
                    pending.Add(new PendingPermission(
                        permission, "file", portalFileId, null,
                        portalLibraryId));
                }

                unique++;
            }
            catch (Exception ex)
            {
                errors++;
                var label = acl.IsFolder ? "папки" : "файла";
                await LogErrorOnceAsync(
                    MigrationPhase.Permissions, acl.ObjectId, $"Не удалось перенести права {label}: {ex.Message}", cancellationToken);
                _log.Error(ex, "Failed to migrate permissions for library object {ObjectId}", acl.ObjectId);
            }
        }

        _log.Information(
            "Библиотека «{Title}»: свои права у {Unique} папок и файлов, наследуют родителя {Inherited}",
            list.Title, unique, inherited);
        return errors;
    }

    /// <summary>
    /// Applies the same decisions as CollectLibraryObjectPermissionsAsync to the rows of a custom
    /// list. Items are found by their list-scoped key, rows never copied are skipped, and marks are
    /// kept under "item-acl", keyed by the Portal item id. Returns the number of rows whose
    /// permissions failed.
    /// </summary>
    private async Task<int> CollectListItemPermissionsAsync(
        SpList list,
        string portalListId,
        List<PendingPermission> pending,
        CancellationToken cancellationToken)
    {
        var errors = 0;
        var unique = 0;
        var inherited = 0;

        await foreach (var acl in _source.EnumerateListItemPermissionsAsync(list.Id, cancellationToken))
        {
            // Items are mapped under their list-scoped key.
            var portalItemId = await _state.GetMappingAsync(
                "item", SharePointId.ItemKey(list.Id, acl.ObjectId), cancellationToken);
            if (portalItemId is null)
            {
                continue;
            }

            var priorAction = await _state.GetMappingAsync("item-acl", portalItemId, cancellationToken);
            var action = LibraryObjectAclPlan.Decide(acl.InheritsFromParent, priorAction);
            try
            {
                if (action == LibraryObjectAclAction.KeepInheritance)
                {
                    inherited++;
                    continue;
                }

                if (action == LibraryObjectAclAction.RestoreInheritance)
                {
                    await _portal.SetItemInheritanceAsync(portalListId, portalItemId, true, false, cancellationToken);
                    await _state.SaveMappingAsync("item-acl", portalItemId, "list_item", "inherited", cancellationToken);
                    inherited++;
                    continue;
                }

                if (!string.Equals(priorAction, LibraryObjectAclPlan.Broken, StringComparison.Ordinal))
                {
                    await _portal.SetItemInheritanceAsync(portalListId, portalItemId, false, false, cancellationToken);
                    await _portal.ClearItemPermissionsAsync(portalListId, portalItemId, cancellationToken);
                }

                await _state.SaveMappingAsync("item-acl", portalItemId, "list_item", LibraryObjectAclPlan.Broken, cancellationToken);
                foreach (var permission in acl.Permissions)
                {
                    pending.Add(new PendingPermission(
                        permission, "list_item", portalItemId, portalListId, null));
                }

                unique++;
            }
            catch (Exception ex)
            {
                errors++;
                await LogErrorOnceAsync(
                    MigrationPhase.Permissions, acl.ObjectId, $"Не удалось перенести права элемента: {ex.Message}", cancellationToken);
                _log.Error(ex, "Failed to migrate permissions for list item {ObjectId}", acl.ObjectId);
            }
        }

        _log.Information(
            "Список «{Title}»: свои права у {Unique} элементов, наследуют список {Inherited}. Вложения наследуют элемент",
            list.Title, unique, inherited);
        return errors;
    }

    /// <summary>
    /// Writes one queued permission unless its state key is already recorded. A principal that
    /// cannot be resolved is not an error: users are collected for the report, and groups are left
    /// to the group report. The key is saved after a successful write, so a rerun skips it. Returns
    /// 1 only when resolving or writing throws.
    /// </summary>
    private async Task<int> ApplyPermissionAsync(
        PrincipalResolver principalResolver,
        SpPermission permission,
        string resourceType,
        string portalResourceId,
        string? listId,
        string? libraryId,
        List<string> unresolvedUsers,
        CancellationToken cancellationToken)
    {
        // The key joins resource type, Portal resource id, login and level, so the same login with
        // two levels on one list gives two keys. For example, level Read on Portal list 42 gives a
        // key starting with perm:list:42: and ending with :Read, with the login between.
        var stateKey = $"perm:{resourceType}:{portalResourceId}:{permission.PrincipalLogin}:{permission.PermissionLevel}";
        if (await _state.HasMappingAsync("permission", stateKey, cancellationToken))
        {
            return 0;
        }

        try
        {
            var principal = await principalResolver.ResolveAsync(
                permission.PrincipalLogin,
                permission.PrincipalType,
                permission.PrincipalEmail,
                permission.PrincipalDisplayName,
                cancellationToken);

            if (principal is null)
            {
                // An unmigrated group is accounted for in the group report, not repeated here.
                if (PrincipalName.KindOf(permission) == SpPrincipalKind.User)
                {
                    unresolvedUsers.Add(PrincipalName.Label(permission));
                }
                return 0;
            }

            await _portal.UpsertPermissionAsync(new PortalPermissionRequest
            {
                ResourceType = resourceType,
                ResourceId = portalResourceId,
                ListId = listId,
                LibraryId = libraryId,
                PrincipalType = principal.PrincipalType,
                PrincipalId = principal.Id,
                PermissionLevel = permission.PermissionLevel
            }, cancellationToken);

            // Recorded with the Portal resource id as its value.
            await _state.SaveMappingAsync("permission", stateKey, "permission", portalResourceId, cancellationToken);
            return 0;
        }
        catch (Exception ex)
        {
            await LogErrorOnceAsync(MigrationPhase.Permissions, permission.PrincipalLogin, ex.Message, cancellationToken);
            _log.Error(ex, "Failed to apply permission for {Principal}", permission.PrincipalLogin);
            return 1;
        }
    }

    /// <summary>
    /// Maps each mapped list's source id, both as given and normalized, to its Portal id and
    /// whether it is a library, so a lookup column finds its target whichever id form it carries. A
    /// list counts as a library when its saved mapping type is "library" or the source marks it as
    /// one.
    /// </summary>
    private async Task<Dictionary<string, PortalLookupTarget>> BuildLookupTargetMapAsync(CancellationToken cancellationToken)
    {
        var map = new Dictionary<string, PortalLookupTarget>(StringComparer.OrdinalIgnoreCase);
        foreach (var list in await ListsInOrderAsync(cancellationToken))
        {
            if (await _state.GetMappingEntryAsync("list", list.Id, cancellationToken) is not { } entry)
            {
                continue;
            }

            var (targetType, mappedId) = entry;
            var target = new PortalLookupTarget
            {
                PortalId = mappedId,
                IsLibrary = targetType == "library" || list.IsDocumentLibrary
            };
            map[list.Id] = target;
            map[SharePointId.Normalize(list.Id)] = target;
        }

        return map;
    }

    /// <summary>
    /// Builds the table that lookup values are translated through: every copied custom-list row,
    /// and every library metadata row that has a Portal counterpart, under its list-scoped key and
    /// its bare id.
    /// </summary>
    private async Task<Dictionary<string, string>> BuildItemIdMapAsync(CancellationToken cancellationToken)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var list in await ListsInOrderAsync(cancellationToken))
        {
            if (list.IsCustomList)
            {
                await foreach (var item in _source.EnumerateListItemsAsync(list.Id, cancellationToken))
                {
                    var portalRef = await _state.GetMappingAsync(
                        "item", SharePointId.ItemKey(list.Id, item.Id), cancellationToken);
                    if (portalRef is not null)
                    {
                        // Rows are keyed by list-scoped key, and by bare id for lookup columns
                        // with no known target list; for the bare id, the last list in catalog
                        // order wins.
                        map[item.Id] = portalRef;
                        map[SharePointId.ItemKey(list.Id, item.Id)] = portalRef;
                    }
                }
                continue;
            }

            if (!list.IsDocumentLibrary)
            {
                continue;
            }

            // Library metadata rows resolve to the Portal file or folder that holds them.
            foreach (var item in await LoadListItemsAsync(list.Id, cancellationToken))
            {
                // A library row resolves to the Portal file or folder that holds it; rows with no
                // copied counterpart are left out.
                var portalId = await ResolveLibraryItemPortalIdAsync(list.Id, item, cancellationToken);
                if (portalId is not null)
                {
                    map[item.Id] = portalId;
                    map[SharePointId.ItemKey(list.Id, item.Id)] = portalId;
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Finds the Portal id that holds a given library item's metadata: by its item mapping first,
    /// then by the file or folder mapping of its drive item id, then of its unique id.
    /// </summary>
    private async Task<string?> ResolveLibraryItemPortalIdAsync(
        string listId,
        SpListItem item,
        CancellationToken cancellationToken)
    {
        if (await _state.GetMappingAsync("item", SharePointId.ItemKey(listId, item.Id), cancellationToken) is { } byKey)
        {
            return byKey;
        }

        // The file mapping is tried before the folder mapping for the same drive item id.
        if (!string.IsNullOrWhiteSpace(item.DriveItemId)
            && (await _state.GetMappingAsync("file", item.DriveItemId, cancellationToken)
                ?? await _state.GetMappingAsync("folder", item.DriveItemId, cancellationToken)) is { } byDrive)
        {
            return byDrive;
        }

        if (DocumentLibraryFields.TryGetUniqueId(item) is { } uniqueId)
        {
            return await _state.GetMappingAsync("file", uniqueId, cancellationToken)
                ?? await _state.GetMappingAsync("folder", uniqueId, cancellationToken);
        }

        return null;
    }

    /// <summary>
    /// For each list, compares the source count from a fresh discovery with how many source rows or
    /// files have a mapping, adding one error per list where fewer are mapped. More mapped than
    /// counted passes. Because it calls DiscoverAsync, it also rewrites the Discover checkpoint
    /// and, when configured, the JSON report.
    /// </summary>
    private async Task<int> VerifyAsync(CancellationToken cancellationToken)
    {
        var errors = 0;
        var report = await DiscoverAsync(cancellationToken);

        foreach (var list in report.Lists)
        {
            if (list.IsCustomList)
            {
                var sourceCount = report.ItemCounts.GetValueOrDefault(list.Id);
                var mapped = 0;
                await foreach (var item in _source.EnumerateListItemsAsync(list.Id, cancellationToken))
                {
                    if (await _state.HasMappingAsync(
                            "item", SharePointId.ItemKey(list.Id, item.Id), cancellationToken))
                    {
                        mapped++;
                    }
                }
                // Example: 120 rows counted and 118 mapped adds one error and logs both numbers.
                if (mapped < sourceCount)
                {
                    errors++;
                    var message = $"Список «{list.Title}»: в SharePoint {sourceCount} строк, перенесено {mapped}.";
                    await LogErrorOnceAsync(MigrationPhase.Verify, list.Id, message, cancellationToken);
                    _log.Warning(message);
                }
                continue;
            }

            if (!list.IsDocumentLibrary)
            {
                continue;
            }

            var expected = report.FileCounts.GetValueOrDefault(list.Id);
            var copiedFiles = 0;
            await foreach (var file in _source.EnumerateFilesAsync(list.Id, cancellationToken))
            {
                if (await _state.HasMappingAsync("file", file.Id, cancellationToken))
                {
                    copiedFiles++;
                }
            }

            if (copiedFiles < expected)
            {
                errors++;
                var message = $"Библиотека «{list.Title}»: в SharePoint {expected} файлов, перенесено {copiedFiles}.";
                await LogErrorOnceAsync(MigrationPhase.Verify, list.Id, message, cancellationToken);
                _log.Warning(message);
            }
        }

        return errors;
    }

    /// <summary>
    /// Returns the same cached List instance to every caller, so callers must not change it. The
    /// whole list of rows stays in memory for the rest of the run.
    /// </summary>
    private async Task<List<SpListItem>> LoadListItemsAsync(string listId, CancellationToken cancellationToken)
    {
        if (_listItemCache.TryGetValue(listId, out var cached))
        {
            return cached;
        }

        var items = new List<SpListItem>();
        await foreach (var item in _source.EnumerateListItemsAsync(listId, cancellationToken))
        {
            items.Add(item);
        }

        _listItemCache[listId] = items;
        return items;
    }

    /// <summary>
    /// Drops the Required property from every Portal column whose source column is Required.
    /// SharePoint applies the requirement to new saves alone, so existing rows can hold blank
    /// cells in such a column, and Portal would refuse every save of such a row.
    /// </summary>
    private async Task AllowHistoricalBlanksAsync(
        string portalId,
        SpList list,
        IReadOnlyList<SpField> fields,
        IReadOnlyDictionary<string, string> fieldMap,
        CancellationToken cancellationToken)
    {
        foreach (var field in fields)
        {
            if (!field.IsRequired || !fieldMap.TryGetValue(field.InternalName, out var portalFieldId))
            {
                continue;
            }

            // Each column is relaxed once per run.
            var key = portalId + ":" + portalFieldId;
            // The key is added before the call, so a second phase over the same list skips the
            // column; it is removed again below if the call fails.
            if (!_blankRequiredRelaxed.Add(key))
            {
                continue;
            }

            try
            {
                await _portal.SetFieldRequiredAsync(
                    portalId, portalFieldId, false, list.IsDocumentLibrary,
                    cancellationToken);
                _log.Warning(
                    "Колонка «{Field}» списка «{List}» в SharePoint обязательна, но в уже существующих строках "
                        + "она бывает пустой. В Portal она необязательна, иначе такие строки не записываются.",
                    field.Title, list.Title);
            }
            catch (Exception ex)
            {
                // Removing the key lets a later phase in this run try again.
                _blankRequiredRelaxed.Remove(key);
                _log.Warning(ex, "Не удалось снять обязательность с колонки {Field} списка {List}",
                    field.Title, list.Title);
            }
        }
    }

    /// <summary>
    /// Returns the same cached List to every caller; building the catalog fills the cache for every
    /// included list.
    /// </summary>
    private async Task<List<SpField>> LoadFieldsAsync(string listId, CancellationToken cancellationToken)
    {
        if (_fieldCache.TryGetValue(listId, out var cached))
        {
            return cached;
        }

        var fields = new List<SpField>();
        await foreach (var field in _source.EnumerateFieldsAsync(listId, cancellationToken))
        {
            fields.Add(field);
        }

        _fieldCache[listId] = fields;
        return fields;
    }

    /// <summary>
    /// Converts one library metadata row into Portal values for the mapped, non-deferred columns,
    /// keyed by Portal field id. A null row, or one with no mapped values, gives an empty
    /// dictionary, which callers take as nothing to send.
    /// </summary>
    private Dictionary<string, object?> MapSimpleFieldValues(
        SpListItem? metadata,
        IReadOnlyList<SpField> fields,
        IReadOnlyDictionary<string, string> fieldMap)
    {
        var result = new Dictionary<string, object?>();
        if (metadata is null)
        {
            return result;
        }

        foreach (var field in fields)
        {
            if (!fieldMap.TryGetValue(field.InternalName, out var portalFieldId))
            {
                continue;
            }

            if (FieldTypeMapper.IsDeferredFieldType(field.FieldType))
            {
                continue;
            }

            if (!TryGetItemValue(metadata, field, out var raw))
            {
                continue;
            }

            var mapped = FieldTypeMapper.MapFieldValue(field, raw);
            if (mapped is not null)
            {
                result[portalFieldId] = mapped;
            }
        }

        return result;
    }

    /// <summary>
    /// Resolves person columns through the principal resolver as users, passing login, email and
    /// display name. The other deferred columns are mapped with the item-id map, so source item ids
    /// become Portal ids. Values the mappers return as null are left out.
    /// </summary>
    private async Task<Dictionary<string, object?>> MapDeferredFieldValuesAsync(
        SpListItem item,
        IReadOnlyList<SpField> deferredFields,
        IReadOnlyDictionary<string, string> fieldMap,
        PrincipalResolver principalResolver,
        IReadOnlyDictionary<string, string> itemIdMap,
        CancellationToken cancellationToken)
    {
        var fieldValues = new Dictionary<string, object?>();
        foreach (var field in deferredFields)
        {
            if (!fieldMap.TryGetValue(field.InternalName, out var portalFieldId)
                || !TryGetItemValue(item, field, out var raw))
            {
                continue;
            }

            object? mapped;
            if (FieldTypeMapper.IsUserFieldType(field.FieldType))
            {
                mapped = await FieldTypeMapper.MapPersonFieldValueAsync(
                    field,
                    raw,
                    (login, email, display) => principalResolver.ResolveAsync(
                        login, "user", email, display, cancellationToken),
                    cancellationToken);
            }
            else
            {
                mapped = FieldTypeMapper.MapFieldValue(field, raw, itemIdMap);
            }

            if (mapped is not null)
            {
                fieldValues[portalFieldId] = mapped;
            }
        }

        return fieldValues;
    }

    /// <summary>
    /// Looks the value up by internal name first, then by display title; a null under the internal
    /// name falls through to the title. Returns false with raw set to null when neither holds a
    /// non-null value.
    /// </summary>
    private static bool TryGetItemValue(SpListItem item, SpField field, out object? raw)
    {
        if (item.FieldValues.TryGetValue(field.InternalName, out raw) && raw is not null)
        {
            return true;
        }

        if (item.FieldValues.TryGetValue(field.Title, out raw) && raw is not null)
        {
            return true;
        }

        raw = null;
        return false;
    }

    /// <summary>
    /// Records which Portal file or folder holds a library metadata row. Without a matching row
    /// nothing is recorded, so lookups into that object cannot resolve through this key.
    /// </summary>
    private async Task SaveLibraryItemMappingAsync(
        string listId,
        SpListItem? metadata,
        string portalId,
        CancellationToken cancellationToken)
    {
        if (metadata is null)
        {
            return;
        }

        // Recorded with mapping type "file" even for folders, under the list-scoped key, so
        // lookups into library rows resolve to the Portal file or folder.
        await _state.SaveMappingAsync(
            "item", SharePointId.ItemKey(listId, metadata.Id), "file", portalId, cancellationToken);
    }

    /// <summary>
    /// Returns 0 when there is nothing to send or the update succeeds. Returns 1 when it throws,
    /// after logging the failure under the given phase and source reference.
    /// </summary>
    private async Task<int> TryUpdateLibraryFieldsAsync(
        string portalLibraryId,
        string portalFileId,
        string sourceRef,
        Dictionary<string, object?> fieldValues,
        MigrationPhase phase,
        CancellationToken cancellationToken)
    {
        if (fieldValues.Count == 0)
        {
            return 0;
        }

        try
        {
            await _portal.UpdateLibraryFileFieldsAsync(
                portalLibraryId, portalFileId, fieldValues, cancellationToken);
            return 0;
        }
        catch (Exception ex)
        {
            await LogErrorOnceAsync(phase, sourceRef, ex.Message, cancellationToken);
            _log.Error(ex, "Failed to update library fields for {SourceRef}", sourceRef);
            return 1;
        }
    }

    /// <summary>
    /// Returns a map from source internal name to Portal field id for one list. It starts from the
    /// saved "field" mappings. When the Portal columns can be read, it replaces each mapping whose
    /// id is no longer live with the Portal column of the same mapped internal name, and saves the
    /// new id. An unmapped list or unreadable columns return the saved mappings unchecked.
    /// </summary>
    private async Task<Dictionary<string, string>> BuildFieldMapAsync(
        SpList list,
        CancellationToken cancellationToken)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var fields = await LoadFieldsAsync(list.Id, cancellationToken);
        foreach (var field in fields)
        {
            if (await _state.GetMappingAsync("field", list.Id + ":" + field.InternalName, cancellationToken)
                is { } fieldId)
            {
                map[field.InternalName] = fieldId;
            }
        }

        // Checked against the Portal, and re-pinned when the recorded column is gone, so the
        // rows and views are not written against column ids Portal no longer has.
        if (await _state.GetMappingAsync("list", list.Id, cancellationToken) is not { } portalId)
        {
            return map;
        }

        IReadOnlyList<PortalFieldInfo> portalFields;
        try
        {
            portalFields = list.IsDocumentLibrary
                ? await _portal.GetLibraryFieldsAsync(portalId, cancellationToken)
                : await _portal.GetListFieldsAsync(portalId, cancellationToken);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Не удалось прочитать колонки списка {Title} в Portal", list.Title);
            return map;
        }

        var liveIds = portalFields.Select(item => item.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var field in fields)
        {
            // A field the mapper rejects here keeps its saved entry, unchecked against Portal.
            var mapped = FieldTypeMapper.MapField(field, 0, null, list.IsDocumentLibrary);
            if (mapped is null)
            {
                continue;
            }

            // A saved id that Portal still has is kept as is.
            if (map.TryGetValue(field.InternalName, out var recorded) && liveIds.Contains(recorded))
            {
                continue;
            }

            // The Portal column is found by its internal name, ignoring case.
            var portalField = portalFields.FirstOrDefault(item =>
                string.Equals(item.InternalName, mapped.InternalName, StringComparison.OrdinalIgnoreCase));
            if (portalField is null)
            {
                // The field is dropped from this map only. Its stored mapping stays in the state
                // table, and CreateContentFieldsAsync creates the column again.
                map.Remove(field.InternalName);
                continue;
            }

            map[field.InternalName] = portalField.Id;
            await _state.SaveMappingAsync(
                "field", list.Id + ":" + field.InternalName, "field", portalField.Id, cancellationToken);
        }

        return map;
    }

    /// <summary>
    /// Walks the webs in scope: subsites only when the configuration includes them.
    /// </summary>
    private async IAsyncEnumerable<SpWeb> EnumerateScopedWebsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var web in _source.EnumerateWebsAsync(cancellationToken))
        {
            // A web with a non-blank ParentId is a subsite, dropped unless subsites are in scope.
            if (!_config.Scope.IncludeSubsites && !string.IsNullOrWhiteSpace(web.ParentId))
            {
                continue;
            }

            yield return web;
        }
    }

    /// <summary>
    /// The canonical copy order: every mapped list lands only after the lists it has lookup
    /// columns into, resolved by the global id of the target list.
    /// </summary>
    private async Task<IReadOnlyList<SpList>> ListsInOrderAsync(CancellationToken cancellationToken)
        => (await EnsureCatalogAsync(cancellationToken)).Lists;

    /// <summary>
    /// Builds the catalog once per engine: the scoped webs, their included lists, and an edge for
    /// each visible lookup column, then orders the lists with LookupDependencyOrder. Later calls
    /// return the cached catalog, so lists added to the source during the run are not seen. Loading
    /// the fields here fills the field cache for the phases that follow.
    /// </summary>
    private async Task<ListCatalog> EnsureCatalogAsync(CancellationToken cancellationToken)
    {
        if (_catalog is not null)
        {
            return _catalog;
        }

        // One walk fills every copy stage.
        var webs = new List<SpWeb>();
        var webTitles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        await foreach (var web in EnumerateScopedWebsAsync(cancellationToken))
        {
            webs.Add(web);
            webTitles[SharePointId.Normalize(web.Id)] = web.Title;
        }

        var lists = new List<SpList>();
        var refs = new List<LookupListRef>();
        var edges = new List<LookupEdge>();
        foreach (var web in webs)
        {
            await foreach (var list in _source.EnumerateListsAsync(web.Id, cancellationToken))
            {
                if (!ShouldIncludeList(list))
                {
                    continue;
                }

                lists.Add(list);
                // Uses the title of the list's own web when known, otherwise the title of the web
                // being walked.
                var webTitle = webTitles.GetValueOrDefault(SharePointId.Normalize(list.WebId)) ?? web.Title;
                refs.Add(new LookupListRef(list.Id, list.Title, webTitle));

                // Each visible lookup column adds an edge from its list to the list it points at.
                foreach (var field in await LoadFieldsAsync(list.Id, cancellationToken))
                {
                    if (field.IsHidden || !FieldTypeMapper.IsLookupFieldType(field.FieldType)
                        || !FieldTypeMapper.TryGetLookupListId(field, out var targetId))
                    {
                        continue;
                    }

                    // The edge is labelled with the column title, or with its internal name when
                    // the title is blank.
                    edges.Add(new LookupEdge(
                        list.Id,
                        targetId!,
                        string.IsNullOrWhiteSpace(field.Title) ? field.InternalName : field.Title));
                }
            }
        }

        var sorted = LookupDependencyOrder.Sort(refs, edges);
        var byId = lists.ToDictionary(
            list => SharePointId.Normalize(list.Id), list => list, StringComparer.OrdinalIgnoreCase);
        var ordered = new List<SpList>();
        // Ids in the sorted order are matched to included lists after normalization; an id with no
        // included list is dropped.
        foreach (var id in sorted.Order)
        {
            if (byId.TryGetValue(SharePointId.Normalize(id), out var list))
            {
                ordered.Add(list);
            }
        }

        // The ordering notes, and the resulting order when there are notes, are logged only once.
        if (!_loggedLookupPlan)
        {
            foreach (var note in sorted.Notes)
            {
                _log.Information("{LookupNote}", note);
            }

            if (sorted.Notes.Count > 0)
            {
                _log.Information("Порядок списков: {Order}", string.Join(" → ", ordered.Select(list => list.Title)));
            }

            _loggedLookupPlan = true;
        }

        _catalog = new ListCatalog
        {
            Webs = webs,
            Lists = ordered,
            Notes = sorted.Notes
        };
        return _catalog;
    }

    /// <summary>
    /// ListId is set for list and list_item targets and LibraryId for library and file targets;
    /// node targets carry neither.
    /// </summary>
    private sealed record PendingPermission(
        SpPermission Permission,
        string ResourceType,
        string PortalResourceId,
        string? ListId,
        string? LibraryId);

    /// <summary>
    /// Lists holds only included custom lists and libraries, in lookup-dependency order. Notes are
    /// the sorter's messages, which are also copied into the discovery report.
    /// </summary>
    private sealed class ListCatalog
    {
        public required List<SpWeb> Webs { get; init; }
        public required List<SpList> Lists { get; init; }
        public required IReadOnlyList<string> Notes { get; init; }
    }

    /// <summary>
    /// Exclusion by title wins over inclusion: a list named in ExcludeLists is dropped even if
    /// IncludeLists names it, and ExcludeLists applies to libraries too. A non-empty IncludeLists
    /// limits lists only; libraries pass unless ExcludeLibraries names them. Titles compare
    /// ignoring case.
    /// </summary>
    private bool ShouldIncludeList(SpList list)
    {
        if (_config.Scope.ExcludeLists.Contains(list.Title, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        if (list.IsDocumentLibrary
            && _config.Scope.ExcludeLibraries.Contains(list.Title, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        if (_config.Scope.IncludeLists.Count > 0
            && !list.IsDocumentLibrary
            && !_config.Scope.IncludeLists.Contains(list.Title, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        // Anything that is neither a custom list nor a document library is always left out.
        return list.IsCustomList || list.IsDocumentLibrary;
    }

    /// <summary>
    /// Indented output for the discovery report file.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
}
