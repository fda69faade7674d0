/*
 * Reads lists, list items, attachments, group members and file versions from the on-premises site
 * through the SharePoint client object model, and finds subwebs by id. Each read follows the same
 * order: pick the client object, queue a Context.Load naming the properties to fetch, call
 * Query(), then map the loaded objects into the migration's models. EnumerateListsAsync records
 * each list's web in _listWebMap. ReadItems is lazy, so no page is requested until the caller
 * enumerates it.
 */
using Microsoft.SharePoint.Client;
using Portal.SharePoint.Migrate.Core.Mapping;
using Portal.SharePoint.Migrate.Core.Models;
using Portal.SharePoint.Migrate.Core.Services;

namespace Portal.SharePoint.Migrate.OnPrem;

public sealed partial class OnPremSharePointSource
{
    /// <summary>
    /// Lists of one web. Each list is recorded in _listWebMap under its web, so later calls find it
    /// in that web rather than in the root web.
    /// </summary>
    public async IAsyncEnumerable<SpList> EnumerateListsAsync(
        string webId,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var lists = ResolveWeb(webId).Lists;
        // Only the properties named in Include are fetched, and reading any other property of
        // these lists afterwards throws in the client library. A new SpList value therefore needs
        // its property added here as well.
        Context.Load(
            lists,
            collection => collection.Include(
                list => list.Id,
                list => list.Title,
                list => list.BaseTemplate,
                list => list.Description,
                list => list.RootFolder.Name));
        Query();
        foreach (var list in lists)
        {
            // All lists are already loaded by the single Query() above, so this check only stops
            // the mapping between yields.
            cancellationToken.ThrowIfCancellationRequested();
            var listId = list.Id.ToString();
            // The map is written before the yield, so a caller that stops early still has every
            // list it received recorded.
            _listWebMap[listId] = webId;
            yield return new SpList
            {
                Id = listId,
                WebId = webId,
                Title = list.Title,
                InternalName = list.RootFolder.Name,
                BaseTemplate = list.BaseTemplate,
                Description = list.Description
            };
        }
    }

    public Task<IReadOnlyList<SpAttachmentInfo>> ListAttachmentsAsync(
        string listId,
        string itemId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // itemId must be an integer string, or int.Parse throws FormatException. Nothing is
        // awaited, so the result is returned as an already completed task.
        var attachments = ResolveList(listId).GetItemById(int.Parse(itemId)).AttachmentFiles;
        Context.Load(attachments);
        Query();
        IReadOnlyList<SpAttachmentInfo> result = attachments
            .Select(attachment => new SpAttachmentInfo
            {
                FileName = attachment.FileName,
                Url = attachment.ServerRelativeUrl
            })
            .ToList();
        return Task.FromResult(result);
    }

    public Task<IReadOnlyList<SpGroupMember>> ListSharePointGroupMembersAsync(
        string groupName,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The group is looked up on Context.Web, not on a web resolved by id.
        var users = Context.Web.SiteGroups.GetByName(groupName).Users;
        Context.Load(users);
        Query();
        IReadOnlyList<SpGroupMember> result = users
            .Select(user => new SpGroupMember
            {
                Login = user.LoginName,
                Email = user.Email,
                DisplayName = user.Title,
                Kind = PrincipalName.FromPrincipalType((int)user.PrincipalType)
            })
            .ToList();
        return Task.FromResult(result);
    }

    /// <summary>
    /// The file's stored versions. Their ids are the integer version ids that
    /// DownloadFileVersionAsync passes to Versions.GetById.
    /// </summary>
    public Task<IReadOnlyList<SpFileVersion>> ListFileVersionsAsync(
        SpFile file,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The file is found by its server-relative URL; FileId in each result is copied from the
        // argument, not read from the server.
        var versions = Context.Web.GetFileByServerRelativeUrl(file.ServerRelativeUrl).Versions;
        Context.Load(
            versions,
            collection => collection.Include(
                version => version.ID,
                version => version.VersionLabel,
                version => version.Created,
                version => version.CreatedBy,
                version => version.CheckInComment,
                version => version.IsCurrentVersion,
                version => version.Size));
        Query();
        // Blank or whitespace check-in comments become null. CreatedBy goes through ?. so a
        // missing author leaves CreatedBy null instead of throwing.
        IReadOnlyList<SpFileVersion> result = versions
            .Select(version => new SpFileVersion
            {
                Id = version.ID.ToString(),
                FileId = file.Id,
                Label = version.VersionLabel,
                CreatedAt = ToUtcOffset(version.Created),
                Comment = string.IsNullOrWhiteSpace(version.CheckInComment) ? null : version.CheckInComment,
                CreatedBy = version.CreatedBy?.Title,
                IsCurrent = version.IsCurrentVersion,
                Size = version.Size
            })
            .ToList();
        return Task.FromResult(result);
    }

    /// <summary>
    /// Searches the subwebs below <paramref name="parent"/> depth-first; every web seen on the way
    /// is remembered, so later look-ups need no search.
    /// </summary>
    private Web? FindWeb(Web parent, string normalizedId)
    {
        // Every level costs one Load and Query round trip. RememberWeb runs for each child before
        // the comparison, so webs passed over on the way are remembered too.
        var webs = parent.Webs;
        Context.Load(webs, collection => collection.Include(web => web.Id));
        Query();
        foreach (var child in webs)
        {
            RememberWeb(child);
            // normalizedId must already be in SharePointId.Normalize form. The first match in
            // depth-first order wins; null means no web below parent has that id.
            if (SharePointId.Normalize(child.Id.ToString()) == normalizedId)
                return child;
            if (FindWeb(child, normalizedId) is { } found)
                return found;
        }
        return null;
    }

    /// <summary>Folders and files of a library; ObjectId is the UniqueId, as SpFolder.Id and SpFile.Id.</summary>
    private IEnumerable<OnPremListItem> ReadLibraryItems(List list, CancellationToken cancellationToken)
        => ReadItems(list, item => FormatUniqueId(item["UniqueId"]), cancellationToken);

    /// <summary>Items of a list; ObjectId is the item id, as SpListItem.Id.</summary>
    private IEnumerable<OnPremListItem> ReadListItems(List list, CancellationToken cancellationToken)
        => ReadItems(list, item => item.Id.ToString(), cancellationToken);

    private IEnumerable<OnPremListItem> ReadItems(
        List list,
        Func<ListItem, string> objectId,
        CancellationToken cancellationToken)
    {
        var query = CamlQuery.CreateAllItemsQuery();
        // RecursiveAll returns folders and the items inside them at every depth, and RowLimit 200
        // is the page size. For 450 items the loop runs three times, yielding 200, 200 and 50
        // rows, then stops because the last page's ListItemCollectionPosition is null.
        query.ViewXml = "<View Scope='RecursiveAll'><RowLimit>200</RowLimit></View>";
        ListItemCollectionPosition? position = null;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            query.ListItemCollectionPosition = position;
            var page = list.GetItems(query);
            // ListItemCollectionPosition is loaded with the page so it can be read at the end of
            // the loop. UniqueId is fetched as a field value because ReadLibraryItems builds
            // ObjectId from it.
            Context.Load(
                page,
                collection => collection.ListItemCollectionPosition,
                collection => collection.Include(
                    item => item.Id,
                    item => item.FileSystemObjectType,
                    item => item.HasUniqueRoleAssignments,
                    item => item["UniqueId"]));
            Query();
            foreach (var item in page)
                yield return new OnPremListItem(
                    item.Id,
                    objectId(item),
                    item.FileSystemObjectType == FileSystemObjectType.Folder,
                    item.HasUniqueRoleAssignments);
            position = page.ListItemCollectionPosition;
        }
        while (position is not null);
    }
}
