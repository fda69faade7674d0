using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Portal.SharePoint.Migrate.Core.Configuration;
using Portal.SharePoint.Migrate.Core.State;
using Portal.SharePoint.Migrate.Stubs.PortalServer;
using Portal.SharePoint.Migrate.Stubs.SharePointServer;
using Portal.SharePoint.Migrate.Ui;

namespace Portal.SharePoint.Migrate.Tests;

public sealed class UiHostTests : IAsyncLifetime
{
    private readonly string _jobs = Path.Combine(Path.GetTempPath(), "ui-host-tests-" + Guid.NewGuid().ToString("N"));
    private WebApplication? _app;

    private async Task<HttpClient> StartAsync(string? token = null)
    {
        _app = MigrateUiHost.Build(new UiHostOptions { Host = "127.0.0.1", Port = 0, Token = token, JobsDirectory = _jobs, OpenBrowser = false }, new LogRingBuffer());
        await _app.StartAsync();
        return new HttpClient { BaseAddress = new Uri(_app.Urls.First()) };
    }

    private static object Job(string siteUrl, string? password) => new
    {
        source = new { type = "onprem", siteUrl, username = "u", password },
        target = new { portalUrl = "http://portal.local", username = "pu", password = "pp" }
    };

    private static async Task<string> ErrorOf(HttpResponseMessage response) =>
        (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()!;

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
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/sessions")).StatusCode);
        client.DefaultRequestHeaders.Add("X-Api-Token", "secret");
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/sessions")).StatusCode);
    }

    [Fact]
    public async Task UnknownJobIs404AndBlankSiteUrlIs400WithTheMessage()
    {
        using var client = await StartAsync();
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/sessions/000000000000/status")).StatusCode);

        var response = await client.PostAsJsonAsync("/api/sessions", Job(" ", "p"));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("Укажите адрес сайта SharePoint.", await ErrorOf(response));
    }

    [Fact]
    public async Task UpdateWithBlankPasswordKeepsTheStoredOneAndDeleteRemovesTheJob()
    {
        using var client = await StartAsync();
        var created = await client.PostAsJsonAsync("/api/sessions", Job("http://sp.local/sites/a", "stored"));
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;

        (await client.PutAsJsonAsync($"/api/sessions/{id}", Job("http://sp.local/sites/b", ""))).EnsureSuccessStatusCode();
        var saved = MigrationConfigLoader.Load(Path.Combine(_jobs, id, "migration.yaml"));
        Assert.Equal("http://sp.local/sites/b", saved.Source.SiteUrl);
        Assert.Equal("stored", saved.Source.Password);

        (await client.DeleteAsync($"/api/sessions/{id}")).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/sessions/{id}/status")).StatusCode);
        Assert.False(Directory.Exists(Path.Combine(_jobs, id)));
    }

    [Fact]
    public async Task PlannedAndFinalizedJobWithoutErrorsLeavesTheOpenList()
    {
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
            Assert.Single(await service.ListOpenSessionsAsync());
            await state.SetCheckpointAsync(MigrationPhase.Finalize, "completed", 0);
        }

        Assert.Empty(await service.ListOpenSessionsAsync());
    }

    [Fact]
    public async Task DiscoverAndRunThroughTheHostCopyTheStandInSite()
    {
        await using var sharePoint = SharePointServerApp.Build(["http://127.0.0.1:0"]);
        await using var portal = PortalServerApp.Build("http://127.0.0.1:0");
        await sharePoint.StartAsync();
        await portal.StartAsync();
        using var client = await StartAsync();
        var created = await client.PostAsJsonAsync("/api/sessions", new
        {
            source = new { type = "onprem", siteUrl = sharePoint.Urls.First().TrimEnd('/') + "/sites/demo", username = "DEMO\\admin", password = "demo" },
            target = new { portalUrl = portal.Urls.First(), username = "admin", password = "demo" },
            scope = new { createLocalGroups = false }
        });
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;

        var discover = await client.PostAsync($"/api/sessions/{id}/discover", null);
        Assert.NotEqual(0, (await discover.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("lists").GetArrayLength());
        (await client.PostAsync($"/api/sessions/{id}/run", null)).EnsureSuccessStatusCode();

        var status = await client.GetFromJsonAsync<JsonElement>($"/api/sessions/{id}/status");
        Assert.True(status.GetProperty("mappedObjects").GetInt32() > 0);
        Assert.Contains(status.GetProperty("checkpoints").EnumerateArray(),
            checkpoint => checkpoint.GetProperty("phase").GetString() == "Verify" && checkpoint.GetProperty("status").GetString() == "completed");
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }

        MigrationStateStore.ReleaseFileLocks();
        if (Directory.Exists(_jobs))
        {
            Directory.Delete(_jobs, recursive: true);
        }
    }
}
