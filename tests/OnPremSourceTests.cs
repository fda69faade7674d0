/*
 * Hosts the SharePoint server app in-process as a class fixture and checks the on-premises source
 * against it. The tests cover the web tree, fields, items and attachments, folders, files with
 * versions, and permissions. The fixture binds port 0 so the system picks a free port, then reads
 * the real address back once the app has started. StartOnCopyAsync runs a separate app on an
 * edited copy of site.json for cases the shared data lacks. Each test builds its own source from
 * the fixture's site URL or from a copy's and disposes it asynchronously.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Portal.SharePoint.Migrate.Core.Configuration;
using Portal.SharePoint.Migrate.Core.Mapping;
using Portal.SharePoint.Migrate.Core.Models;
using Portal.SharePoint.Migrate.OnPrem;
using Portal.SharePoint.Migrate.Stubs.SharePointServer;

namespace Portal.SharePoint.Migrate.Tests;

/// <summary>The SharePoint stand-in hosted in-process on a free loopback port.</summary>
public sealed class SharePointStandInFixture : IAsyncLifetime
{
    private WebApplication? _app;

    /// <summary>
    /// Empty until InitializeAsync has started the app.
    /// </summary>
    public string SiteUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free port, and Urls reports the bound one after
        // StartAsync.
        _app = SharePointServerApp.Build(["http://127.0.0.1:0"]);
        await _app.StartAsync();
        // TrimEnd avoids a double slash before "/sites/demo".
        SiteUrl = _app.Urls.First().TrimEnd('/') + "/sites/demo";
    }

    public async Task DisposeAsync()
    {
        // _app stays null if InitializeAsync failed before Build returned.
        if (_app is not null)
            await _app.DisposeAsync();
    }

    /// <summary>Starts another stand-in on a copy of site.json that edit changes; its site is at Urls[0] + "/sites/demo".</summary>
    public static async Task<WebApplication> StartOnCopyAsync(Action<JsonNode> edit)
    {
        // site.json is read from the test output directory and parsed into a mutable tree that
        // edit changes in place.
        var site = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "site.json")))!;
        edit(site);
        var dataFile = Path.GetTempFileName();
        await File.WriteAllTextAsync(dataFile, site.ToJsonString());
        var app = SharePointServerApp.Build(["http://127.0.0.1:0"], dataFile);
        // The temp data file is removed once Build returns, before the app starts, so the test
        // depends on Build having read it already.
        File.Delete(dataFile);
        await app.StartAsync();
        return app;
    }
}

public sealed class OnPremSourceTests(SharePointStandInFixture server) : IClassFixture<SharePointStandInFixture>
{
    /// <summary>
    /// Each call builds a new source. siteUrl is passed only for a server started on a copy.
    /// </summary>
    private OnPremSharePointSource Source(string? siteUrl = null) => new(new SourceConfig
    {
        Type = "onprem",
        SiteUrl = siteUrl ?? server.SiteUrl,
        Username = "DEMO\\admin",
        Password = "any"
    });

    private static async Task<List<T>> All<T>(IAsyncEnumerable<T> items)
    {
        var list = new List<T>();
        await foreach (var item in items)
            list.Add(item);
        return list;
    }

    /// <summary>
    /// Awaits the download and reads it as text, and the reader disposes the stream.
    /// </summary>
    private static async Task<string> Text(Task<Stream> stream)
    {
        using var reader = new StreamReader(await stream);
        return await reader.ReadToEndAsync();
    }

    [Fact]
    public async Task SubwebComesAfterItsParentWithParentId()
    {
        await using var source = Source();

        var webs = await All(source.EnumerateWebsAsync());

        Assert.Equal(["Демо-сайт", "Проекты"], webs.Select(web => web.Title));
        // Only the root web has no parent.
        Assert.Null(webs[0].ParentId);
        Assert.Equal(webs[0].Id, webs[1].ParentId);
        // The subweb reports that its side menu comes from its parent.
        Assert.True(webs[1].SideMenuInheritsFromParent);
        Assert.EndsWith("/sites/demo/projects", webs[1].Url);
    }

    [Fact]
    public async Task FieldsCarryCoreNamesAndTheCalculatedOutputType()
    {
        await using var source = Source();
        var root = await source.GetRootWebAsync();
        var lists = await All(source.EnumerateListsAsync(root.Id));
        var tasks = lists.Single(list => list.Title == "Задачи");
        var departments = lists.Single(list => list.Title == "Отделы");
        Assert.True(lists.Single(list => list.Title == "Документы").IsDocumentLibrary);

        var fields = await All(source.EnumerateFieldsAsync(tasks.Id));

        var cost = fields.Single(field => field.InternalName == "Cost");
        // The calculated column keeps its output type in Settings, and the mapper uses it to give
        // the column a number type.
        Assert.Equal("Number", cost.Settings["outputType"]);
        Assert.Equal("number", FieldTypeMapper.MapField(cost, 1)?.FieldType);
        var status = fields.Single(field => field.InternalName == "Status");
        Assert.True(status.IsRequired);
        Assert.Equal(tasks.Id, status.ListId);
        Assert.True(FieldTypeMapper.TryGetLookupListId(fields.Single(field => field.InternalName == "Department"), out var target));
        // The lookup target is compared in normalized form because the list id as the source
        // reports it may be formatted differently.
        Assert.Equal(SharePointId.Normalize(departments.Id), target);
    }

    [Fact]
    public async Task ItemsOfBothListsAndOfTheSubwebList()
    {
        await using var source = Source();
        var webs = await All(source.EnumerateWebsAsync());
        var lists = await All(source.EnumerateListsAsync(webs[0].Id));
        // The subweb holds exactly one list.
        var risks = (await All(source.EnumerateListsAsync(webs[1].Id))).Single();
        var tasks = lists.Single(list => list.Title == "Задачи");

        var taskItems = await All(source.EnumerateListItemsAsync(tasks.Id));
        var departmentItems = await All(source.EnumerateListItemsAsync(lists.Single(list => list.Title == "Отделы").Id));
        var riskItems = await All(source.EnumerateListItemsAsync(risks.Id));

        Assert.Equal(["1", "2", "3"], departmentItems.Select(item => item.Id));
        Assert.Equal(["1", "2", "3", "4"], taskItems.Select(item => item.Id));
        // Lookup values come as dictionaries holding the integer LookupId and the display
        // LookupValue. Person values come as dictionaries with an Email entry.
        var department = Assert.IsType<Dictionary<string, object?>>(taskItems[0].FieldValues["Department"]);
        Assert.Equal(3, department["LookupId"]);
        Assert.Equal("ИТ-отдел", department["LookupValue"]);
        var person = Assert.IsType<Dictionary<string, object?>>(taskItems[0].FieldValues["AssignedTo"]);
        Assert.Equal("ivanov@example.local", person["Email"]);
        Assert.Equal(2, riskItems.Count);

        // Attachments of item 3 come back ordered by file name, and the first downloads as text.
        var attachments = await source.ListAttachmentsAsync(tasks.Id, "3");
        Assert.Equal(["акт.txt", "расчёт.txt"], attachments.Select(attachment => attachment.FileName));
        Assert.Equal("Акт сверки", await Text(source.DownloadAttachmentAsync(tasks.Id, "3", attachments[0])));
    }

    [Fact]
    public async Task FileVersionsListPriorVersionsAndDownloadTheirBytes()
    {
        await using var source = Source();
        var root = await source.GetRootWebAsync();
        var library = (await All(source.EnumerateListsAsync(root.Id))).Single(list => list.IsDocumentLibrary);
        var folders = await All(source.EnumerateFoldersAsync(library.Id));
        var files = await All(source.EnumerateFilesAsync(library.Id));
        var charter = files.Single(file => file.Name == "Устав.txt");

        // Only prior versions remain, oldest first. versions[1] is 2.0, while DownloadFileAsync
        // returns the current third revision.
        var versions = FileVersionOrder.PriorOldestFirst(await source.ListFileVersionsAsync(charter));

        Assert.Equal(["1.0", "2.0"], versions.Select(version => version.Label));
        Assert.Equal("Устав, редакция 2", await Text(source.DownloadFileVersionAsync(charter, versions[1])));
        Assert.Equal("Устав, редакция 3", await Text(source.DownloadFileAsync(charter)));
        // CountFilesAsync must agree with the number of files enumerated.
        Assert.Equal(files.Count, await source.CountFilesAsync(library.Id));
        var contracts = folders.Single(folder => folder.Name == "Договоры");
        // Folders nest by ParentId, and a file in a subfolder carries that folder's id as its
        // ParentId.
        Assert.Equal(contracts.Id, folders.Single(folder => folder.Name == "2024").ParentId);
        Assert.Equal(contracts.Id, files.Single(file => file.Name == "Договор-001.txt").ParentId);
    }

    [Fact]
    public async Task FilesLeaveOutTheLibrarysFormsFolder()
    {
        // The demo site with the library's "Forms" folder and a form page in it, as on a server.
        await using var app = await SharePointStandInFixture.StartOnCopyAsync(site =>
        {
            var items = site["rootWeb"]!["lists"]!.AsArray().Single(list => (string?)list!["title"] == "Документы")!["items"]!.AsArray();
            // Adds a «Forms» folder and a page inside it with one version. Neither may appear
            // among the enumerated files.
            items.Add(new JsonObject { ["id"] = 90, ["uniqueId"] = Guid.NewGuid(), ["name"] = "Forms", ["isFolder"] = true });
            items.Add(new JsonObject { ["id"] = 91, ["uniqueId"] = Guid.NewGuid(), ["name"] = "AllItems.aspx", ["folder"] = "Forms", ["versions"] = new JsonArray(new JsonObject { ["id"] = 512, ["label"] = "1.0" }) });
        });
        await using var source = Source(app.Urls.First() + "/sites/demo");
        var library = (await All(source.EnumerateListsAsync((await source.GetRootWebAsync()).Id))).Single(list => list.IsDocumentLibrary);

        var files = await All(source.EnumerateFilesAsync(library.Id));

        // The four ordinary files keep their usual order with the «Forms» entries left out.
        Assert.Equal(["Устав.txt", "Договор-001.txt", "Договор-002.txt", "Отчёт-Q1.txt"], files.Select(file => file.Name));
    }

    [Fact]
    public async Task PermissionsKeepTheStrongestRoleAndSkipLimitedAccess()
    {
        await using var source = Source();
        var root = await source.GetRootWebAsync();
        var lists = await All(source.EnumerateListsAsync(root.Id));
        var tasks = lists.Single(list => list.Title == "Задачи");
        var library = lists.Single(list => list.IsDocumentLibrary);

        var webPermissions = await All(source.EnumerateWebPermissionsAsync(root.Id));
        var listPermissions = await All(source.EnumerateListPermissionsAsync(tasks.Id));
        var itemAcls = await All(source.EnumerateListItemPermissionsAsync(tasks.Id));
        var libraryAcls = await All(source.EnumerateLibraryObjectPermissionsAsync(library.Id));
        var folders = await All(source.EnumerateFoldersAsync(library.Id));

        Assert.All(webPermissions, permission => Assert.Equal(SpPermissionResourceKind.Site, permission.ResourceKind));
        // A SharePoint group is reported with principal type "group" and level "full".
        var owners = webPermissions.Single(permission => permission.PrincipalLogin == "Владельцы демо-сайта");
        Assert.Equal(("group", SpPrincipalKind.SharePointGroup, "full"), (owners.PrincipalType, owners.PrincipalKind, owners.PermissionLevel));
        var ivanov = listPermissions.Single(permission => permission.PrincipalLogin.EndsWith("ivanov"));
        Assert.Equal(("user", "edit"), (ivanov.PrincipalType, ivanov.PermissionLevel));
        // Per the test's name, limited-access grants produce no entry, so this user must be absent
        // from the list's permissions.
        Assert.DoesNotContain(listPermissions, permission => permission.PrincipalLogin.EndsWith("sidorov"));
        // Exactly one task item breaks inheritance, item 2, and it grants one user edit.
        var unique = Assert.Single(itemAcls, acl => !acl.InheritsFromParent);
        Assert.Equal("2", unique.ObjectId);
        Assert.Contains(unique.Permissions, permission => permission.PrincipalLogin.EndsWith("petrova") && permission.PermissionLevel == "edit");
        // Only one library folder breaks inheritance, and its ObjectId is that folder's id as the
        // folder enumeration reports it.
        var folderAcl = Assert.Single(libraryAcls, acl => acl.IsFolder && !acl.InheritsFromParent);
        Assert.Equal(folders.Single(folder => folder.Name == "Договоры").Id, folderAcl.ObjectId);

        // Group members are resolved by group name and come back as users ordered by display name.
        var members = await source.ListSharePointGroupMembersAsync("Группа согласования");
        Assert.Equal(["Мария Петрова", "Пётр Сидоров"], members.Select(member => member.DisplayName));
        Assert.All(members, member => Assert.Equal(SpPrincipalKind.User, member.Kind));
    }
}
