/*
 * Starts the Portal server app in-process on a free loopback port before each test, points a
 * signed-in PortalApiClient at it, and checks the client against that live server. The checks
 * cover the error text for a missing list, per-row outcomes of quick edit, default-view adoption
 * and archived file versions. xUnit makes a new instance for every test, so InitializeAsync and
 * DisposeAsync give each test its own server and client. The helpers create the list and fields a
 * test needs through that same client.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Configuration;
using Portal.SharePoint.Migrate.Portal;
using Portal.SharePoint.Migrate.Stubs.PortalServer;

namespace Portal.SharePoint.Migrate.Tests;

/// <summary>The rules the engine rests on, through PortalApiClient against the stand-in Portal hosted in-process.</summary>
public sealed class PortalApiClientTests : IAsyncLifetime
{
    /// <summary>
    /// Both fields are assigned in InitializeAsync, which xUnit runs before each test, so the
    /// null-forgiving initialisers are never read.
    /// </summary>
    private WebApplication _server = null!;
    private PortalApiClient _portal = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port. The real address is only known once the server
        // has started, so the client is built from _server.Urls afterwards.
        _server = PortalServerApp.Build("http://127.0.0.1:0");
        await _server.StartAsync();
        _portal = new PortalApiClient(new TargetConfig { PortalUrl = _server.Urls.First(), Username = "admin", Password = "x" });
        // Signs in once here so every test starts with an authenticated client.
        await _portal.AuthenticateAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        // Disposes the client, then stops and disposes the server, which frees its port.
        _portal.Dispose();
        await _server.DisposeAsync();
    }

    private async Task<string> NewListAsync()
    {
        // Every call creates a new list under the portal root node, so tests never share a list;
        // the ! assumes the server always has a root.
        var root = await _portal.FindPortalRootNodeIdAsync(CancellationToken.None);
        return await _portal.CreateListAsync(root!, "Задачи", "tasks", null, CancellationToken.None);
    }

    /// <summary>
    /// The given name becomes both the internal name and the title. Settings carry type-specific
    /// options, such as the allowed values of a choice field.
    /// </summary>
    private Task<PortalFieldInfo> FieldAsync(string listId, string name, string type, bool required = false,
        Dictionary<string, object?>? settings = null) =>
        _portal.CreateListFieldAsync(listId, new PortalFieldCreateRequest
        {
            InternalName = name, Title = name, FieldType = type, IsRequired = required, Settings = settings,
        }, CancellationToken.None);

    [Fact]
    public async Task MissingList_ThrowsWithNotFoundText()
    {
        // No test creates list 999, so the call fails. ThrowsAnyAsync accepts any exception type,
        // and only the message is checked: it must carry both the status code and the server's
        // not-found wording.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => _portal.GetListFieldsAsync("999", CancellationToken.None));

        Assert.Contains("404", ex.Message);
        Assert.Contains("не найден", ex.Message);
    }

    [Fact]
    public async Task QuickEdit_RefusedRowsComeBackPerRow_OthersLand()
    {
        // sp-1 fills the required title and the one allowed choice; sp-2 uses a value outside that
        // choice; sp-3 leaves out the required title. Only sp-1 may be accepted.
        var list = await NewListAsync();
        var title = await FieldAsync(list, "title", "text", required: true);
        var state = await FieldAsync(list, "state", "choice", settings: new() { ["choices"] = new List<string> { "Новая" } });

        var result = await _portal.QuickEditItemsAsync(list,
        [
            new QuickEditCreateRow { ClientRowId = "sp-1", FieldValues = { [title.Id] = "Первая", [state.Id] = "Новая" } },
            new QuickEditCreateRow { ClientRowId = "sp-2", FieldValues = { [title.Id] = "Вторая", [state.Id] = "Чужая" } },
            new QuickEditCreateRow { ClientRowId = "sp-3", FieldValues = { [state.Id] = "Новая" } },
        ], CancellationToken.None);

        // The created row is matched back by its ClientRowId, and the refused rows come back in
        // request order.
        Assert.Equal("sp-1", Assert.Single(result.Created).ClientRowId);
        Assert.Equal(["sp-2", "sp-3"], result.Errors.Select(e => e.ClientRowId));
        // Counting on the server shows the refusals did not undo the accepted row: exactly one
        // item exists.
        Assert.Equal(1, await _portal.CountListItemsAsync(list, CancellationToken.None));
    }

    [Fact]
    public async Task Views_AdoptDefault_KeepsTheOneDefaultView()
    {
        var list = await NewListAsync();
        var config = new Dictionary<string, object> { ["pageSize"] = 50 };

        // The first and third calls are identical and pass true in the final flag; the second
        // passes false with another name and position.
        var adopted = await _portal.UpsertViewAsync(list, false, "Все", "all", true, 0, config, null, true, CancellationToken.None);
        var later = await _portal.UpsertViewAsync(list, false, "Мои", "mine", true, 1, config, null, false, CancellationToken.None);
        var again = await _portal.UpsertViewAsync(list, false, "Все", "all", true, 0, config, null, true, CancellationToken.None);

        // Read back as landed: Portal's own default view, taken over twice, and the later view as a regular one.
        using var http = new HttpClient { BaseAddress = new Uri(_server.Urls.First()) };
        // Reads the views from the server's REST route with a plain HttpClient, so the check does
        // not depend on the client under test.
        var views = (await http.GetFromJsonAsync<JsonElement>($"/api/lists/{list}/views")).EnumerateArray().ToList();
        // Exactly two views exist, in this order, so repeating the first call created no third
        // view.
        Assert.Equal([adopted, later], views.Select(view => view.GetProperty("id").GetString()));
        // Single fails unless exactly one view is flagged default, and that view must be the
        // adopted one.
        var defaultView = Assert.Single(views, view => view.GetProperty("is_default").GetBoolean());
        Assert.Equal(adopted, defaultView.GetProperty("id").GetString());
        // The repeated upsert returns the existing id rather than a new one.
        Assert.Equal(adopted, again);
    }

    [Fact]
    public async Task FileVersions_ImportedVersionsCountAsArchived()
    {
        var root = await _portal.FindPortalRootNodeIdAsync(CancellationToken.None);
        var library = await _portal.CreateLibraryAsync(root!, "Документы", "docs", null, CancellationToken.None);
        // Uploads a one-byte file as the current version; the two imports add earlier versions
        // beneath it.
        var file = await _portal.UploadFileAsync(library, "отчёт.txt", new MemoryStream([3]), null, "text/plain", CancellationToken.None);

        await _portal.ImportPriorFileVersionAsync(library, file, new MemoryStream([1]), "отчёт.txt", "text/plain", "Иван", DateTimeOffset.UtcNow, CancellationToken.None);
        // The second import passes no author and no time, so both are optional.
        await _portal.ImportPriorFileVersionAsync(library, file, new MemoryStream([2]), "отчёт.txt", "text/plain", null, null, CancellationToken.None);

        // The two imported versions count as archived, and the uploaded current one does not,
        // which gives 2.
        Assert.Equal(2, await _portal.CountArchivedVersionsAsync(library, file, CancellationToken.None));
    }
}
