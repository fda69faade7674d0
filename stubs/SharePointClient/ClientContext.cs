// Stand-in, not the vendor's client library: a small replacement for the CSOM members that the
// on-premises source calls (the CSOM package is not on this machine's NuGet feed). ExecuteQuery
// posts to {site}/_vti_bin/client.svc/ProcessQuery of the SharePoint stand-in
// (stubs/SharePointServer), which answers with the whole site; the loaded objects then read their
// values from that answer. File bytes are fetched by server-relative URL. Every request raises
// ExecutingWebRequest, so the caller's own sign-in and form digest code runs.
using System.Linq.Expressions;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Microsoft.SharePoint.Client;

public class ClientRuntimeContext : IDisposable
{
    // Callers may share one context between tasks: a query runs alone, and it also serves what
    // other tasks registered before it started.
    private readonly Lock _gate = new();
    private readonly List<ClientObject> _pending = [];
    private readonly List<(ClientResult<Stream> Result, Func<SiteSnapshot, string> Url)> _downloads = [];

    public ClientRuntimeContext(string webFullUrl)
    {
        Url = webFullUrl.TrimEnd('/');
        BaseUri = new Uri(Url);
    }

    private string Url { get; }
    public Version RequestSchemaVersion { get; set; } = new(15, 0, 0, 0);
    public event EventHandler<WebRequestEventArgs>? ExecutingWebRequest;

    internal Uri BaseUri { get; }
    /// <summary>The site as the last ExecuteQuery received it.</summary>
    internal SiteSnapshot? Snapshot { get; private set; }

    /// <summary>The retrievals are not needed: the stand-in always returns whole objects.</summary>
    public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
    {
        lock (_gate)
            _pending.Add(clientObject);
    }

    internal void AddDownload(ClientResult<Stream> result, Func<SiteSnapshot, string> serverRelativeUrl)
    {
        lock (_gate)
            _downloads.Add((result, serverRelativeUrl));
    }

    public void ExecuteQuery()
    {
        lock (_gate)
            Execute();
    }

    private void Execute()
    {
        var body = $"<Request SchemaVersion=\"{RequestSchemaVersion}\" ObjectCount=\"{_pending.Count}\" />";
        using (var response = Send("POST", new Uri(Url + "/_vti_bin/client.svc/ProcessQuery"), Encoding.UTF8.GetBytes(body), "text/xml"))
        {
            var site = JsonSerializer.Deserialize<SiteData>(response.GetResponseStream(), SiteData.Json)
                ?? throw new ServerException("Empty ProcessQuery response.");
            Snapshot = new SiteSnapshot(site, BaseUri);
        }
        var pending = _pending.ToList();
        var downloads = _downloads.ToList();
        _pending.Clear();
        _downloads.Clear();
        // A loaded object that the site does not hold fails the query, as the server would.
        foreach (var clientObject in pending)
            clientObject.Validate();
        foreach (var (result, url) in downloads)
        {
            using var response = Send("GET", new UriBuilder(BaseUri) { Path = url(Snapshot) }.Uri, null, null);
            var buffer = new MemoryStream();
            response.GetResponseStream().CopyTo(buffer);
            buffer.Position = 0;
            result.Value = buffer;
        }
    }

    /// <summary>POSTs to {site}/_api/contextinfo and returns the digest it issued.</summary>
    public FormDigestInfo GetFormDigestDirect()
    {
        using var response = Send("POST", new Uri(Url + "/_api/contextinfo"), [], "application/json");
        using var json = JsonDocument.Parse(response.GetResponseStream());
        var root = json.RootElement;
        var versions = root.TryGetProperty("SupportedSchemaVersions", out var list)
            ? list.EnumerateArray().Select(item => Version.Parse(item.GetString()!)).ToList()
            : [];
        return new FormDigestInfo
        {
            DigestValue = root.GetProperty("FormDigestValue").GetString()!,
            Expiration = DateTime.UtcNow.AddSeconds(root.GetProperty("FormDigestTimeoutSeconds").GetInt32()),
            RequestSchemaVersion = versions.Count > 0 ? versions.Max()! : RequestSchemaVersion
        };
    }

    private HttpWebResponse Send(string method, Uri uri, byte[]? body, string? contentType)
    {
        var request = WebRequest.CreateHttp(uri);
        request.Method = method;
        request.Accept = "application/json";
        ExecutingWebRequest?.Invoke(this, new WebRequestEventArgs(new WebRequestExecutor(request)));
        if (body is not null)
        {
            request.ContentType = contentType;
            request.ContentLength = body.Length;
            using var stream = request.GetRequestStream();
            stream.Write(body);
        }
        return (HttpWebResponse)request.GetResponse();
    }

    public void Dispose() => GC.SuppressFinalize(this);
}

public sealed class ClientContext(string webFullUrl) : ClientRuntimeContext(webFullUrl)
{
    private Web? _web;

    /// <summary>The web at the context's URL; the same instance on every call.</summary>
    public Web Web => _web ??= new Web(this, site => site.WebAt(BaseUri.AbsolutePath));
}

public sealed class WebRequestEventArgs(WebRequestExecutor executor) : EventArgs
{
    public WebRequestExecutor WebRequestExecutor { get; } = executor;
}

public sealed class WebRequestExecutor(HttpWebRequest request)
{
    public HttpWebRequest WebRequest { get; } = request;
    public WebHeaderCollection RequestHeaders => WebRequest.Headers;
}

public sealed class FormDigestInfo
{
    public string DigestValue { get; internal set; } = "";
    public DateTime Expiration { get; internal set; }
    internal Version RequestSchemaVersion { get; set; } = new(15, 0, 0, 0);
}

public sealed class ClientResult<T>
{
    public T Value { get; internal set; } = default!;
}

/// <summary>The site or object a query asked for does not exist.</summary>
internal sealed class ServerException(string message) : Exception(message);

public static class ClientObjectQueryableExtension
{
    /// <summary>Names the members to load for each element; the stand-in loads them all anyway.</summary>
    public static IEnumerable<T> Include<T>(this IEnumerable<T> clientObjects, params Expression<Func<T, object>>[] retrievals)
        where T : ClientObject => clientObjects;
}
