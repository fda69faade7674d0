/*
 * Drives the migration UI host over HTTP against in-process SharePoint and Portal servers. The
 * tests check token access, saving, updating and deleting jobs on disk, planning, discovery, runs,
 * resume, the local-group question, cancellation and log tailing. Every app a test starts goes
 * into _apps and is disposed at the end. After that the state store's file locks are released and
 * the per-instance jobs directory is deleted. StartWithDemoJobAsync wires up the full chain: both
 * servers, then the UI host, then a saved job whose source and target are those servers.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Portal.SharePoint.Migrate.Core.Configuration;
using Portal.SharePoint.Migrate.Core.State;
using Portal.SharePoint.Migrate.Stubs.PortalServer;
using Portal.SharePoint.Migrate.Stubs.SharePointServer;
using Portal.SharePoint.Migrate.Ui;
using Serilog;

namespace Portal.SharePoint.Migrate.Tests;

/// <summary>
/// Tests that replace Serilog's global Log.Logger (the UI host and service, Program.Main) share it, so they do not run in parallel.
/// </summary>
[CollectionDefinition("Serial", DisableParallelization = true)]
public sealed class SerialCollection;

[Collection("Serial")]
public sealed class UiHostTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets a fresh temp directory, so saved jobs, state files and logs never
    /// collide between tests.
    /// </summary>
    private readonly string _jobs = Path.Combine(Path.GetTempPath(), "ui-host-tests-" + Guid.NewGuid().ToString("N"));
    private readonly List<WebApplication> _apps = [];
    private string _site = "";
    /// <summary>
    /// _site and _portal are set only by StartWithDemoJobAsync. _portal starts as an unbound client
    /// so that DisposeAsync can always dispose it.
    /// </summary>
    private HttpClient _portal = new();

    /// <summary>
    /// Starts a UI host on a free loopback port with the shared jobs directory and no browser; a
    /// non-null token makes the API require it. Returns a client bound to the host's real address.
    /// </summary>
    private async Task<HttpClient> StartAsync(string? token = null)
    {
        var app = MigrateUiHost.Build(new UiHostOptions { Host = "127.0.0.1", Port = 0, Token = token, JobsDirectory = _jobs, OpenBrowser = false }, new LogRingBuffer());
        _apps.Add(app);
        await app.StartAsync();
        return new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
    }

    /// <summary>Starts the UI host and both stand-ins, and saves a job for the demo site; returns the job id.</summary>
    private async Task<(HttpClient Client, string Id)> StartWithDemoJobAsync(bool? createLocalGroups)
    {
        var sharePoint = SharePointServerApp.Build(["http://127.0.0.1:0"]);
        var portal = PortalServerApp.Build("http://127.0.0.1:0");
        _apps.AddRange([sharePoint, portal]);
        await sharePoint.StartAsync();
        await portal.StartAsync();
        _site = sharePoint.Urls.First().TrimEnd('/') + "/sites/demo";
        _portal = new HttpClient { BaseAddress = new Uri(portal.Urls.First()) };
        var client = await StartAsync();
        // createLocalGroups is passed as given. false declines local groups up front, while null
        // leaves the question open so the run stops to ask, which the group-prompt tests rely on.
        var created = await client.PostAsJsonAsync("/api/sessions", new
        {
            source = new { type = "onprem", siteUrl = _site, username = "DEMO\\admin", password = "demo" },
            target = new { portalUrl = portal.Urls.First(), username = "admin", password = "demo" },
            scope = new { createLocalGroups }
        });
        return (client, (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!);
    }

    /// <summary>
    /// Builds a minimal job body in which only the site URL and the source password vary, which is
    /// all the validation and blank-password tests need.
    /// </summary>
    private static object Job(string siteUrl, string? password) => new
    {
        source = new { type = "onprem", siteUrl, username = "u", password },
        target = new { portalUrl = "http://portal.local", username = "pu", password = "pp" }
    };

    /// <summary>
    /// Reads the error property that the host returns in a failure body.
    /// </summary>
    private static async Task<string> ErrorOf(HttpResponseMessage response) =>
        (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()!;

    private static Task<JsonElement> StatusAsync(HttpClient client, string id) =>
        client.GetFromJsonAsync<JsonElement>($"/api/sessions/{id}/status");

    /// <summary>
    /// Turns each checkpoint into a phase:status string, such as Structure:planned, so tests can
    /// compare them as text.
    /// </summary>
    private static List<string> Checkpoints(JsonElement status) => status.GetProperty("checkpoints").EnumerateArray()
        .Select(c => c.GetProperty("phase").GetString() + ":" + c.GetProperty("status").GetString()).ToList();

    /// <summary>
    /// With no property given, the array elements must themselves be strings; otherwise each
    /// element's named property is read.
    /// </summary>
    private static List<string> Values(JsonElement items, string? property = null) =>
        items.EnumerateArray().Select(item => (property is null ? item : item.GetProperty(property)).GetString()!).ToList();

    /// <summary>Polls the status until the run waits on the local-group question.</summary>
    private static async Task<JsonElement> WaitForGroupPromptAsync(HttpClient client, string id)
    {
        // 600 attempts 100 ms apart give the run about a minute to reach the question before
        // TimeoutException is thrown.
        for (var attempt = 0; attempt < 600; attempt++)
        {
            var status = await StatusAsync(client, id);
            // groupPrompt is a JSON object only while the run waits for the answer.
            if (status.GetProperty("groupPrompt").ValueKind == JsonValueKind.Object)
            {
                return status;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException("The run never asked the local-group question.");
    }

    [Fact]
    public void NonLoopbackHostWithoutTokenRefusesToStart()
    {
        var ex = Assert.Throws<InvalidOperationException>(() => MigrateUiHost.Build(
            new UiHostOptions { Host = "0.0.0.0", Port = 0, JobsDirectory = _jobs, OpenBrowser = false }, new LogRingBuffer()));
        Assert.Contains("--token", ex.Message);
    }

    [Fact]
    public async Task ApiCallWithoutTheTokenIsRefused()
    {
        using var client = await StartAsync("secret");
        // The token travels in the X-Api-Token header: the same request is refused without it and
        // accepted once it is added.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/sessions")).StatusCode);
        client.DefaultRequestHeaders.Add("X-Api-Token", "secret");
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/sessions")).StatusCode);
    }

    [Fact]
    public async Task UnknownJobIs404AndBlankSiteUrlIs400WithTheMessage()
    {
        using var client = await StartAsync();
        // A well-formed but unknown id gives 404 instead of an error body.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/sessions/000000000000/status")).StatusCode);

        // A site URL made only of a space counts as blank: the reply is 400 with the host's
        // message in the error property.
        var response = await client.PostAsJsonAsync("/api/sessions", Job(" ", "p"));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("Укажите адрес сайта SharePoint.", await ErrorOf(response));
    }

    [Fact]
    public async Task CreatedJobIsListedUpdateWithBlankPasswordKeepsTheStoredOneAndDeleteRemovesIt()
    {
        using var client = await StartAsync();
        var created = await client.PostAsJsonAsync("/api/sessions", Job("http://sp.local/sites/a", "stored"));
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        // The listing must hold exactly the one new job.
        Assert.Equal([id], Values(await client.GetFromJsonAsync<JsonElement>("/api/sessions"), "id"));

        (await client.PutAsJsonAsync($"/api/sessions/{id}", Job("http://sp.local/sites/b", ""))).EnsureSuccessStatusCode();
        // The update sent an empty password. The saved migration.yaml must have the new site URL
        // but still keep the password from creation.
        var saved = MigrationConfigLoader.Load(Path.Combine(_jobs, id, "migration.yaml"));
        Assert.Equal("http://sp.local/sites/b", saved.Source.SiteUrl);
        Assert.Equal("stored", saved.Source.Password);

        (await client.DeleteAsync($"/api/sessions/{id}")).EnsureSuccessStatusCode();
        // Deleting removes the job from the API and also removes its directory under _jobs.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/sessions/{id}/status")).StatusCode);
        Assert.False(Directory.Exists(Path.Combine(_jobs, id)));
    }

    [Fact]
    public async Task PlannedAndFinalizedJobWithoutErrorsLeavesTheOpenList()
    {
        // Uses MigrationJobService directly, without HTTP, and writes checkpoints straight into
        // the job's state file.
        var service = new MigrationJobService(_jobs, new LogRingBuffer());
        var config = new MigrationConfig();
        config.Source.Type = "onprem";
        config.Source.SiteUrl = "http://sp.local/sites/a";
        config.Target.PortalUrl = "http://portal.local";
        var session = service.CreateSession(config);
        await using (var state = await MigrationStateStore.OpenAsync(session.Config.Options.StateFile))
        {
            await state.SetCheckpointAsync(MigrationPhase.Structure, "planned", 0);
            await state.SetCheckpointAsync(MigrationPhase.Verify, "completed", 0);
            // A planned Structure plus a completed Verify still counts as open. Only a completed
            // Finalize takes the job off the open list.
            Assert.Single(await service.ListOpenSessionsAsync());
            await state.SetCheckpointAsync(MigrationPhase.Finalize, "completed", 0);
        }

        Assert.Empty(await service.ListOpenSessionsAsync());
    }

    [Fact]
    public async Task CheckSourceWithTheJobIdAndABlankPasswordReadsTheRootWeb()
    {
        var (client, id) = await StartWithDemoJobAsync(false);
        // An empty password together with the sessionId query makes the host fall back on the
        // job's stored password; the check then reads the demo site's root web title.
        var response = await client.PostAsJsonAsync($"/api/check-source?sessionId={id}", new { type = "onprem", siteUrl = _site, username = "DEMO\\admin", password = "" });
        Assert.Equal("Демо-сайт", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("title").GetString());
    }

    [Fact]
    public async Task PlanMarksStructurePlannedAndTheLogTailGivesTheLinesAfterN()
    {
        var (client, id) = await StartWithDemoJobAsync(false);
        (await client.PostAsync($"/api/sessions/{id}/plan", null)).EnsureSuccessStatusCode();
        Assert.Contains("Structure:planned", Checkpoints(await StatusAsync(client, id)));

        var all = Values((await client.GetFromJsonAsync<JsonElement>("/api/logs")).GetProperty("lines"));
        Assert.Contains(all, line => line.Contains("Plan:"));
        // after=N skips the first N buffered lines, so after=1 must return every line but the
        // first.
        Assert.Equal(all.Skip(1), Values((await client.GetFromJsonAsync<JsonElement>("/api/logs?after=1")).GetProperty("lines")));
    }

    [Fact]
    public async Task DiscoverAndRunCopyTheSiteAndStatusShowsCheckpointsErrorsAndTheDiscovery()
    {
        var (client, id) = await StartWithDemoJobAsync(false);
        var discover = await client.PostAsync($"/api/sessions/{id}/discover", null);
        // Discovery must find lists, and the same count must later appear in the status's discover
        // section.
        var lists = (await discover.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("lists").GetArrayLength();
        Assert.NotEqual(0, lists);
        (await client.PostAsync($"/api/sessions/{id}/run", null)).EnsureSuccessStatusCode();

        var status = await StatusAsync(client, id);
        // The run must have mapped at least one object and reached Verify.
        Assert.True(status.GetProperty("mappedObjects").GetInt32() > 0);
        Assert.Contains("Verify:completed", Checkpoints(status));
        // The site's local groups stay uncreated (createLocalGroups: false): one error with the group report.
        Assert.Equal(1, status.GetProperty("totalErrors").GetInt32());
        Assert.Contains("Группа согласования", status.GetProperty("recentErrors")[0].GetProperty("message").GetString());
        Assert.Equal(lists, status.GetProperty("discover").GetProperty("listCount").GetInt32());
    }

    [Fact]
    public async Task RunOfOnePhaseThenResumeFinishTheCopyAndAlignFieldsDropsRssViews()
    {
        var (client, id) = await StartWithDemoJobAsync(false);
        (await client.PostAsync($"/api/sessions/{id}/run?phase=nodes", null)).EnsureSuccessStatusCode();
        Assert.Equal(["Nodes:completed"], Checkpoints(await StatusAsync(client, id)));

        (await client.PostAsync($"/api/sessions/{id}/resume", null)).EnsureSuccessStatusCode();
        Assert.Contains("Verify:completed", Checkpoints(await StatusAsync(client, id)));

        // The list is read before signing in. Creating a view needs the bearer token taken from
        // the admin login response.
        var list = (await _portal.GetFromJsonAsync<JsonElement>("/api/lists"))[0].GetProperty("id").GetString();
        var login = await _portal.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "demo" });
        _portal.DefaultRequestHeaders.Authorization = new("Bearer", (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString());
        (await _portal.PostAsJsonAsync($"/api/lists/{list}/views", new { title = "RssView" })).EnsureSuccessStatusCode();
        (await client.PostAsync($"/api/sessions/{id}/align-fields", null)).EnsureSuccessStatusCode();
        // The RssView view was added directly on Portal, and align-fields must have removed it.
        Assert.DoesNotContain("RssView", Values(await _portal.GetFromJsonAsync<JsonElement>($"/api/lists/{list}/views"), "title"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RunWaitsOnTheLocalGroupQuestionAndTheAnswerDecidesTheGroups(bool create)
    {
        var (client, id) = await StartWithDemoJobAsync(null);
        // The POST is started but not awaited, because it only completes after the group question
        // is answered.
        var run = client.PostAsync($"/api/sessions/{id}/run", null);
        var asked = await WaitForGroupPromptAsync(client, id);
        // The run still reports itself as running while it waits.
        Assert.True(asked.GetProperty("isRunning").GetBoolean());
        var groups = Values(asked.GetProperty("groupPrompt").GetProperty("groups"));
        Assert.Contains("Группа согласования", groups);

        var answer = await client.PostAsJsonAsync($"/api/sessions/{id}/group-decision", new { create });
        // answered is true only because a run was waiting for this decision.
        Assert.True((await answer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("answered").GetBoolean());
        (await run).EnsureSuccessStatusCode();
        var portalGroups = Values(await _portal.GetFromJsonAsync<JsonElement>("/api/groups"), "display");
        // Each prompted group exists on Portal exactly when the answer was create.
        Assert.All(groups, group => Assert.Equal(create, portalGroups.Contains(group)));
    }

    [Fact]
    public async Task CancelStopsTheRunningJob()
    {
        var (client, id) = await StartWithDemoJobAsync(null);
        var run = client.PostAsync($"/api/sessions/{id}/run", null);
        await WaitForGroupPromptAsync(client, id);

        // Cancelling while the run waits on the question ends the pending run request with 409 and
        // the host's cancellation message, and the job stops running.
        var cancel = await client.PostAsync("/api/cancel", null);
        Assert.True((await cancel.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("cancelled").GetBoolean());
        var response = await run;
        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        Assert.Equal("Операция отменена.", await ErrorOf(response));
        Assert.False((await StatusAsync(client, id)).GetProperty("isRunning").GetBoolean());
    }

    [Fact]
    public async Task DeletingAJobThatRanBeforeLeavesTheRunningJobsLogWhole()
    {
        var (client, id) = await StartWithDemoJobAsync(null);
        // A second job for the same site is planned first, so it already has a log file of its own
        // when the other run starts.
        var created = await client.PostAsJsonAsync("/api/sessions", Job(_site, "p"));
        var idle = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        (await client.PostAsync($"/api/sessions/{idle}/plan", null)).EnsureSuccessStatusCode();
        // Held, so only disposal (not the garbage collector) can close the idle job's log.
        var idleLogger = Log.Logger;
        var run = client.PostAsync($"/api/sessions/{id}/run", null);
        await WaitForGroupPromptAsync(client, id);

        // The next run closed the idle job's log: nothing else holds it open.
        File.Open(Directory.GetFiles(Path.Combine(_jobs, idle), "migration*.log").Single(), FileMode.Open, FileAccess.Read, FileShare.None).Dispose();
        // Keeps the held logger reachable until after the exclusive open, so only the host's
        // switch to the next run can have released the file.
        GC.KeepAlive(idleLogger);
        (await client.DeleteAsync($"/api/sessions/{idle}")).EnsureSuccessStatusCode();
        await client.PostAsJsonAsync($"/api/sessions/{id}/group-decision", new { create = false });
        (await run).EnsureSuccessStatusCode();
        Assert.Contains("Permissions migration completed", File.ReadAllText(Directory.GetFiles(Path.Combine(_jobs, id), "migration*.log").Single()));
    }

    /// <summary>
    /// Each test starts whatever it needs itself, so there is nothing to set up here.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // This may still be the unbound default client when no demo job was started.
        _portal.Dispose();
        foreach (var app in _apps)
        {
            await app.DisposeAsync();
        }

        // Runs before the delete so that the files in the jobs directory are released first.
        MigrationStateStore.ReleaseFileLocks();
        if (Directory.Exists(_jobs))
        {
            Directory.Delete(_jobs, recursive: true);
        }
    }
}
