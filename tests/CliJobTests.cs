using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Portal.SharePoint.Migrate.Core.State;
using Portal.SharePoint.Migrate.Stubs.PortalServer;
using Portal.SharePoint.Migrate.Stubs.SharePointServer;
using Serilog;

namespace Portal.SharePoint.Migrate.Tests;

/// <summary>Program.Main replaces the global logger and these tests redirect Console, so they run alone.</summary>
[CollectionDefinition(nameof(CliJobTests), DisableParallelization = true)]
public sealed class CliJobCollection;

/// <summary>The CLI jobs through Program.Main against the stand-ins hosted in-process.</summary>
[Collection(nameof(CliJobTests))]
public sealed class CliJobTests(SharePointStandInFixture sharePoint) : IClassFixture<SharePointStandInFixture>, IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so every test gets its own directory and
    /// therefore its own state.db, cli.log and discover.json.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cli-job-tests-").FullName;
    private WebApplication _portal = null!;
    private HttpClient _http = null!;

    private string StatePath => Path.Combine(_dir, "state.db");

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port. The real address is known only after
        // StartAsync, so both the client's base address and the config's portalUrl read it from
        // Urls.
        _portal = PortalServerApp.Build("http://127.0.0.1:0");
        await _portal.StartAsync();
        _http = new HttpClient { BaseAddress = new Uri(_portal.Urls.First()) };
    }

    public async Task DisposeAsync()
    {
        // Serilog may still hold cli.log open and the state store may still hold state.db. Both
        // are released before the recursive delete, and an IOException from that delete is
        // swallowed so cleanup never fails a test.
        await Log.CloseAndFlushAsync();
        MigrationStateStore.ReleaseFileLocks();
        _http.Dispose();
        await _portal.DisposeAsync();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// The defaults give a valid on-prem source on the fixture's site. Passing siteUrl "" writes
    /// siteUrl: '' instead of falling back to the fixture, and a null graphBaseUrl writes an empty
    /// quoted value. The paths are single-quoted so YAML reads backslashes in them literally.
    /// </summary>
    private string Config(string type = "onprem", string? siteUrl = null, string? graphBaseUrl = null)
    {
        var path = Path.Combine(_dir, "migration.yaml");
        File.WriteAllText(path, $"""
            source:
              type: {type}
              siteUrl: '{siteUrl ?? sharePoint.SiteUrl}'
              username: DEMO\admin
              password: demo
              tenantId: demo
              clientId: client
              clientSecret: secret
              graphBaseUrl: '{graphBaseUrl}'
            target:
              portalUrl: {_portal.Urls.First()}
              username: admin
              password: demo
            scope:
              createLocalGroups: true
            options:
              stateFile: '{StatePath}'
              logFile: '{Path.Combine(_dir, "cli.log")}'
              discoverOutput: '{Path.Combine(_dir, "discover.json")}'
            """);
        return path;
    }

    /// <summary>Runs the program with Console captured; returns its exit code and all it printed.</summary>
    private static async Task<(int Code, string Output)> Cli(params string[] args)
    {
        // Stdout and stderr go into one writer, so Output holds both in the order they were
        // written. The originals are restored in finally even when Main throws; a swapped Console
        // is process-wide, which is why the collection disables parallel runs.
        var (stdout, stderr) = (Console.Out, Console.Error);
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetError(output);
        try { return (await Program.Main(args), output.ToString()); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); }
    }

    private async Task<MigrationStatusSummary> StatusAsync()
    {
        // The store is disposed before this returns, so the next CLI run can open the file again.
        await using var state = await MigrationStateStore.OpenAsync(StatePath);
        return await state.GetStatusSummaryAsync();
    }

    private async Task<JsonElement[]> Get(string path) =>
        (await _http.GetFromJsonAsync<JsonElement>(path)).EnumerateArray().ToArray();

    /// <summary>
    /// Single throws when the title is missing or appears more than once, so a duplicated list in
    /// the portal fails the test here.
    /// </summary>
    private async Task<string?> ListIdAsync(string title) =>
        (await Get("/api/lists")).Single(list => list.GetProperty("title").GetString() == title).GetProperty("id").GetString();

    private async Task<(Dictionary<string, string> Fields, JsonElement[] Rows)> ListAsync(string title)
    {
        var id = await ListIdAsync(title);
        // Row values are keyed by field id, not internal name, so this map turns a name such as
        // "title" into the id that Value needs.
        var fields = (await Get($"/api/lists/{id}/fields"))
            .ToDictionary(field => field.GetProperty("internal_name").GetString()!, field => field.GetProperty("id").GetString()!);
        return (fields, await Get($"/api/lists/{id}/items"));
    }

    private static string Value(JsonElement row, string fieldId) => row.GetProperty("values").GetProperty(fieldId).ToString();

    /// <summary>The row's attachment names in name order: they are uploaded concurrently.</summary>
    private static string Attachments(JsonElement row) =>
        string.Join(" ", row.GetProperty("attachments").EnumerateArray().Select(a => a.GetProperty("file_name").GetString()).Order(StringComparer.Ordinal));

    /// <summary>Both lists share item ids 1–3: each must land whole, with its own attachments, lookups and views.</summary>
    private async Task AssertSiteLandedAsync()
    {
        var (departmentFields, departments) = await ListAsync("Отделы");
        var (taskFields, tasks) = await ListAsync("Задачи");

        // Rows are compared in the order the portal returns them, so this also checks the order in
        // which rows were created.
        Assert.Equal(["Бухгалтерия", "Отдел кадров", "ИТ-отдел"], departments.Select(row => Value(row, departmentFields["title"])));
        Assert.Equal(["Подготовить отчёт", "Нанять разработчика", "Закрыть квартал", "Инвентаризация"], tasks.Select(row => Value(row, taskFields["title"])));
        Assert.All(departments, row => Assert.Empty(Attachments(row)));
        // Each element is one task row: "" means the row has no attachments, and "акт.txt
        // расчёт.txt" is two names joined after the ordinal sort.
        Assert.Equal(["план.txt", "", "акт.txt расчёт.txt", ""], tasks.Select(Attachments));
        var department = tasks[0].GetProperty("values").GetProperty(taskFields["department"]);
        // The first task's lookup must hold the portal guid of the third department. A lookup
        // resolved by the bare source id would hit the task that shares that id.
        Assert.Equal(departments[2].GetProperty("guid").GetString(), department.GetProperty("itemId").GetString());
        var views = await Get($"/api/lists/{await ListIdAsync("Задачи")}/views");
        Assert.Equal(["Все задачи", "Открытые"], views.Select(view => view.GetProperty("title").GetString()).Order(StringComparer.Ordinal));

        var library = (await Get("/api/libraries")).Single().GetProperty("id").GetString();
        // Folders are filtered out by item_type. Each file becomes "name:version_number", so
        // "Устав.txt:3" requires that file to arrive at version 3.
        var files = (await Get($"/api/libraries/{library}/items"))
            .Where(item => item.GetProperty("item_type").GetString() == "file")
            .Select(item => $"{item.GetProperty("name").GetString()}:{item.GetProperty("version_number").GetInt32()}")
            .Order(StringComparer.Ordinal);
        Assert.Equal(["Договор-001.txt:2", "Договор-002.txt:1", "Отчёт-Q1.txt:2", "Устав.txt:3"], files);
    }

    [Fact]
    public async Task Discover_WritesTheReportOfBothWebsAndFourLists()
    {
        var (code, _) = await Cli("discover", "--config", Config());

        Assert.Equal(0, code);
        var report = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(_dir, "discover.json"))).RootElement;
        // Two webs and four lists are what the fixture's site holds. The report's top-level
        // property names are matched exactly.
        Assert.Equal(2, report.GetProperty("Webs").GetArrayLength());
        Assert.Equal(4, report.GetProperty("Lists").GetArrayLength());
    }

    [Fact]
    public async Task Plan_MarksStructurePlanned()
    {
        Assert.Equal(0, (await Cli("plan", "--config", Config())).Code);

        Assert.Contains((await StatusAsync()).Checkpoints, c => c.Phase == "Structure" && c.Status == "planned");
    }

    [Fact]
    public async Task Run_CopiesListsWithOverlappingIdsAttachmentsLookupsAndFileVersions()
    {
        Assert.Equal(0, (await Cli("run", "--config", Config())).Code);

        await AssertSiteLandedAsync();
    }

    [Fact]
    public async Task Run_PlacesTheSiteNodeUnderThePortalRootAtOnce()
    {
        Assert.Equal(0, (await Cli("run", "--config", Config())).Code);

        var nodes = await Get("/api/nodes");
        JsonElement Node(string title) => nodes.Single(node => node.GetProperty("title").GetString() == title);
        Assert.Equal(Node("Портал").GetProperty("id").GetString(), Node("Демо-сайт").GetProperty("parent_id").GetString());
    }

    [Fact]
    public async Task Verify_CountsAListsUncopiedRowsAsMissingThoughOtherListsHaveTheirIds()
    {
        var config = Config();
        Assert.Equal(0, (await Cli("run", "--config", config)).Code);
        var (_, departments) = await ListAsync("Отделы");
        await using (var connection = new SqliteConnection($"Data Source={StatePath}"))
        {
            await connection.OpenAsync();
            foreach (var row in departments)
            {
                var delete = connection.CreateCommand();
                // Only mappings whose target is a department row are removed. Task rows keep their
                // mappings even though they share source ids 1–3, so verify must count the
                // departments list as missing rather than match its ids against the tasks.
                delete.CommandText = "DELETE FROM mappings WHERE source_type = 'item' AND target_id = $guid";
                delete.Parameters.AddWithValue("$guid", row.GetProperty("guid").GetString());
                await delete.ExecuteNonQueryAsync();
            }
        }
        // Released again because Program.Main opens the same state.db in this process right after
        // the direct SQLite edits.
        MigrationStateStore.ReleaseFileLocks();

        Assert.Equal(0, (await Cli("run", "--phase", "verify", "--config", config)).Code);

        Assert.Contains((await StatusAsync()).Checkpoints, c => c.Phase == "Verify" && c.ErrorCount == 1);
    }

    [Fact]
    public async Task RunItems_AfterTheListWasDeletedInPortal_RecreatesItWithItsColumnsAndValues()
    {
        var config = Config();
        Assert.Equal(0, (await Cli("run", "--config", config)).Code);
        var id = await ListIdAsync("Отделы");
        var login = await _http.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "demo" });
        // The portal's delete endpoint needs a bearer token from its login endpoint. Setting it on
        // the shared client means every later request in this test sends it too.
        _http.DefaultRequestHeaders.Authorization = new("Bearer", (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString());
        (await _http.DeleteAsync($"/api/lists/{id}")).EnsureSuccessStatusCode();

        // With the list gone, the items phase alone must create it again with its columns rather
        // than fail on the stale list mapping.
        Assert.Equal(0, (await Cli("run", "--phase", "items", "--config", config)).Code);

        var (fields, rows) = await ListAsync("Отделы");
        Assert.Equal(["Бухгалтерия", "Отдел кадров", "ИТ-отдел"], rows.Select(row => Value(row, fields["title"])));
    }

    [Fact]
    public async Task RunItemsPhaseOnFreshState_RecordsWhichListsAreMissing()
    {
        // On fresh state no structure phase has run, so the items phase finds no portal list for
        // the source lists. Each missing list must give exactly one grouped error with that
        // wording, three in all, and the Items checkpoint must carry the same count.
        Assert.Equal(0, (await Cli("run", "--phase", "items", "--config", Config())).Code);

        await using var state = await MigrationStateStore.OpenAsync(StatePath);
        var errors = await state.GetErrorGroupsAsync(10);
        Assert.Equal(3, errors.Count);
        Assert.All(errors, e => Assert.Matches("^Список «.+» не найден в Portal, строки не перенесены\\.$", e.Message));
        Assert.Contains((await state.GetStatusSummaryAsync()).Checkpoints, c => c.Phase == "Items" && c.ErrorCount == 3);
    }

    [Fact]
    public async Task Resume_StartsAtTheInterruptedPhaseAndLeavesEarlierOnesAlone()
    {
        var config = Config();
        Assert.Equal(0, (await Cli("run", "--config", config)).Code);
        // Marks Permissions as running, as an interrupted run would leave it. The snapshot of the
        // earlier phases taken next must be found unchanged after resume, which shows resume did
        // not run them again.
        await using (var state = await MigrationStateStore.OpenAsync(StatePath))
            await state.SetCheckpointAsync(MigrationPhase.Permissions, "running", 0);
        var before = (await StatusAsync()).Checkpoints.Where(c => c.Phase is "Nodes" or "Items" or "Lookups").ToList();

        var (code, output) = await Cli("resume", "--config", config);

        Assert.Equal(0, code);
        Assert.Contains("Продолжаем с этапа Permissions", output);
        var after = (await StatusAsync()).Checkpoints;
        Assert.All(before, c => Assert.Contains(c, after));
        Assert.Contains(after, c => c.Phase == "Permissions" && c.Status == "completed");
    }

    [Fact]
    public async Task Status_PrintsMappedObjectsErrorsAndCheckpoints()
    {
        // Seeds the state directly with one mapping, one completed checkpoint and one error, so
        // status has known numbers to print. The checkpoint line is matched including its
        // two-space indent.
        await using (var state = await MigrationStateStore.OpenAsync(StatePath))
        {
            await state.SaveMappingAsync("list", "a", "list", "1");
            await state.SetCheckpointAsync(MigrationPhase.Items, "completed", 1);
            await state.LogErrorAsync(MigrationPhase.Items, "a", "сбой");
        }

        var (code, output) = await Cli("status", "--config", Config());

        Assert.Equal(0, code);
        Assert.Contains("Mapped objects: 1", output);
        Assert.Contains("Total errors: 1", output);
        Assert.Contains("  Items: completed (1 errors)", output);
    }

    /// <summary>
    /// The first case is a source type the program does not support. The second is an on-prem
    /// source with an empty site address, which the program must reject with its own message.
    /// </summary>
    [Theory]
    [InlineData("sharepoint", null, "Unsupported source type: sharepoint")]
    [InlineData("onprem", "", "Укажите адрес сайта SharePoint.")]
    public async Task BadSource_EndsWithTheProgramsMessage(string type, string? siteUrl, string message)
    {
        var (code, output) = await Cli("discover", "--config", Config(type, siteUrl));

        Assert.NotEqual(0, code);
        Assert.Contains(message, output);
    }

    /// <summary>
    /// Sign-in goes to the stand-in over https; test.runsettings points SSL_CERT_FILE at the
    /// certificate the stand-in writes (SHAREPOINT_STANDIN_CERT) before the first https call.
    /// </summary>
    [Fact]
    public async Task GraphConfig_DiscoversAndRunsTheSite()
    {
        await using var graph = SharePointServerApp.Build(["https://127.0.0.1:0"]);
        await graph.StartAsync();
        var host = graph.Urls.First().TrimEnd('/');
        var config = Config("graph", host + "/sites/demo", host + "/v1.0");
        var authorityHost = Environment.GetEnvironmentVariable("AZURE_AUTHORITY_HOST");
        Environment.SetEnvironmentVariable("AZURE_AUTHORITY_HOST", host);
        try
        {
            Assert.Equal(0, (await Cli("discover", "--config", config)).Code);
            Assert.Equal(4, JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(_dir, "discover.json"))).RootElement.GetProperty("Lists").GetArrayLength());
            Assert.Equal(0, (await Cli("run", "--config", config)).Code);
        }
        finally
        {
            Environment.SetEnvironmentVariable("AZURE_AUTHORITY_HOST", authorityHost);
        }

        // The Graph source must land exactly the same lists, rows, attachments, lookups, views and
        // file versions as the on-prem run.
        await AssertSiteLandedAsync();
    }
}
