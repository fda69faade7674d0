/*
 * Checks the Graph-backed source against the fixture's in-process server. The tests cover how it
 * walks the web tree, follows next links across pages of lists and items, and tells a library from
 * a list. They also check how it separates the current file version from prior ones and what its
 * fields look like once mapped. Every test builds a fresh source whose Graph base URL is cut from
 * the site URL, then disposes it asynchronously. One test starts a second server on an edited copy
 * of the site data to reach a column type the shared data lacks.
 */
using Portal.SharePoint.Migrate.Core.Configuration;
using Portal.SharePoint.Migrate.Core.Mapping;
using Portal.SharePoint.Migrate.Core.Models;
using Portal.SharePoint.Migrate.Graph;

namespace Portal.SharePoint.Migrate.Tests;

/// <summary>
/// The Graph source against the SharePoint stand-in's Graph routes over plain http: Graph requests
/// to a non-Graph host carry no token, so these reads need no sign-in.
/// </summary>
public sealed class GraphSourceTests(SharePointStandInFixture server) : IClassFixture<SharePointStandInFixture>
{
    /// <summary>
    /// Fixed ids of the demo site's lists, so tests can address a list directly instead of finding
    /// it by title first.
    /// </summary>
    private const string DepartmentsListId = "115d0000-0000-4000-8000-000000000001";
    private const string TasksListId = "115d0000-0000-4000-8000-000000000002";
    private const string DocumentsListId = "115d0000-0000-4000-8000-000000000003";

    private GraphSharePointSource Source() => Source(server.SiteUrl);

    private static GraphSharePointSource Source(string siteUrl) => new(new SourceConfig
    {
        Type = "graph",
        SiteUrl = siteUrl,
        TenantId = "demo",
        ClientId = "client",
        ClientSecret = "secret",
        GraphBaseUrl = siteUrl[..siteUrl.IndexOf("/sites/", StringComparison.Ordinal)] + "/v1.0"
    });

    /// <summary>
    /// Drains the sequence into a list in arrival order, since several assertions check that order
    /// and index into the result.
    /// </summary>
    private static async Task<List<T>> All<T>(IAsyncEnumerable<T> items)
    {
        var list = new List<T>();
        await foreach (var item in items)
            list.Add(item);
        return list;
    }

    [Fact]
    public async Task WebTreeListsSubwebUnderRoot()
    {
        await using var source = Source();

        var webs = await All(source.EnumerateWebsAsync());

        Assert.Equal(["Демо-сайт", "Проекты"], webs.Select(web => web.Title));
        // The subweb's ParentId must equal the root's Id, which also shows the root is yielded
        // before its subweb.
        Assert.Equal(webs[0].Id, webs[1].ParentId);
        Assert.EndsWith("/sites/demo/projects", webs[1].Url);
    }

    [Fact]
    public async Task ListsFollowNextLinkAndTellTheLibraryByItsDrive()
    {
        await using var source = Source();

        // Lists are enumerated per web, so the root web's id is fetched first.
        var lists = await All(source.EnumerateListsAsync((await source.GetRootWebAsync()).Id));

        // Seeing all three lists means the source followed the next link past the first page. The
        // library reports template 101 and the plain lists 100, the distinction being drawn from
        // the library's drive.
        Assert.Equal(["Отделы:100", "Задачи:100", "Документы:101"], lists.Select(list => $"{list.Title}:{list.BaseTemplate}"));
    }

    [Fact]
    public async Task ListsSurfaceACancelledDriveLookup()
    {
        await using var source = Source();
        using var cancel = new CancellationTokenSource();
        // The enumerator is driven by hand so the token can be cancelled between the first and the
        // second list.
        await using var lists = source.EnumerateListsAsync((await source.GetRootWebAsync()).Id, cancel.Token).GetAsyncEnumerator();
        Assert.True(await lists.MoveNextAsync());

        cancel.Cancel();

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException, whichever the
        // cancelled lookup raises.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await lists.MoveNextAsync());
    }

    [Fact]
    public async Task ListItemsFollowNextLinkAcrossPages()
    {
        await using var source = Source();

        var items = await All(source.EnumerateListItemsAsync(TasksListId));

        // Four items in id order prove pages were joined. The third item's Title shows field
        // values survive paging.
        Assert.Equal(["1", "2", "3", "4"], items.Select(item => item.Id));
        Assert.Equal("Закрыть квартал", items[2].FieldValues["Title"]);
    }

    [Fact]
    public async Task FileVersionsLeaveCurrentOutOfPriorOnes()
    {
        await using var source = Source();
        var file = (await All(source.EnumerateFilesAsync(DocumentsListId))).Single(f => f.Name == "Устав.txt");

        // The returned versions include the current one, so three come back.
        var versions = await source.ListFileVersionsAsync(file);
        // PriorOldestFirst drops the current version and orders the rest oldest first: of three
        // versions, 1.0 and 2.0 remain, and prior[0] downloads the first revision.
        var prior = FileVersionOrder.PriorOldestFirst(versions);

        Assert.Equal(3, versions.Count);
        Assert.Equal(["1.0", "2.0"], prior.Select(version => version.Label));
        using var reader = new StreamReader(await source.DownloadFileVersionAsync(file, prior[0]));
        Assert.Equal("Устав, редакция 1", await reader.ReadToEndAsync());
    }

    [Fact]
    public async Task DateOnlyColumnMapsToDate()
    {
        await using var source = Source();

        var dueDate = (await All(source.EnumerateFieldsAsync(TasksListId))).Single(field => field.InternalName == "DueDate");

        Assert.Equal("date", FieldTypeMapper.MapField(dueDate, 0)?.FieldType);
    }

    /// <summary>The demo site has no column without a facet, so a copy with «Код» as a currency column is served.</summary>
    [Fact]
    public async Task ColumnOfAnUncheckedTypeMapsToText()
    {
        // Edits the first list of the root web, the departments list, setting its «Code» field's
        // typeAsString to "Currency". The returned app is disposed when the test ends.
        await using var app = await SharePointStandInFixture.StartOnCopyAsync(site =>
            site["rootWeb"]!["lists"]![0]!["fields"]!.AsArray().Single(field => (string?)field!["internalName"] == "Code")!["typeAsString"] = "Currency");
        // This server is not the fixture's, so its site URL is built from the port it actually
        // bound.
        await using var source = Source(app.Urls.First().TrimEnd('/') + "/sites/demo");

        var code = (await All(source.EnumerateFieldsAsync(DepartmentsListId))).Single(field => field.InternalName == "Code");

        Assert.Equal("text", FieldTypeMapper.MapField(code, 0)?.FieldType);
    }

    [Fact]
    public async Task MultiValueLookupMapsEveryReference()
    {
        await using var source = Source();
        var field = (await All(source.EnumerateFieldsAsync(TasksListId))).Single(f => f.InternalName == "RelatedDepartments");
        var item = (await All(source.EnumerateListItemsAsync(TasksListId))).First();
        // Keys come from SharePointId.ItemKey with the target list id and the source item id. The
        // first task item refers to department items 1 and 3.
        var itemIdMap = new Dictionary<string, string>
        {
            [SharePointId.ItemKey(DepartmentsListId, "1")] = "portal-1",
            [SharePointId.ItemKey(DepartmentsListId, "3")] = "portal-3",
        };

        var mapped = FieldTypeMapper.MapFieldValue(field, item.FieldValues[field.InternalName], itemIdMap);

        // A multi-value lookup maps to a list with one dictionary per reference, each carrying the
        // portal id under "itemId", in reference order.
        var references = Assert.IsType<List<object>>(mapped);
        Assert.Equal(["portal-1", "portal-3"], references.Cast<Dictionary<string, object?>>().Select(reference => reference["itemId"]));
    }
}
