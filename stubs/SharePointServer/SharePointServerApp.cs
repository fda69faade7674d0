// Stand-in, not a SharePoint server: a small loopback web app that serves one demo site from
// site.json so the on-premises source (through the CSOM replacement in stubs/SharePointClient) and
// the Graph source can be run and tested on this machine. Sign-in is not rebuilt: any credential
// is accepted; the form digest that ProcessQuery requires is one this app issued.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Portal.SharePoint.Migrate.Stubs.SharePointServer;

public static partial class SharePointServerApp
{
    public const string DefaultUrl = "http://127.0.0.1:5091";

    /// <summary>Usage: SharePointServer [url [site.json]]; the default URL is http://127.0.0.1:5091.</summary>
    public static void Main(string[] args)
    {
        var app = Build([args.Length > 0 ? args[0] : DefaultUrl], args.Length > 1 ? args[1] : null);
        app.Run();
    }

    /// <summary>
    /// Builds the app listening on the given URLs (not started). dataFile defaults to site.json
    /// next to the assembly.
    /// </summary>
    public static WebApplication Build(IEnumerable<string> urls, string? dataFile = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(urls.ToArray());
        TokenRoutes.UseHttps(builder);
        var app = builder.Build();
        var site = SiteData.Load(dataFile ?? Path.Combine(AppContext.BaseDirectory, "site.json"));
        var digests = new ConcurrentDictionary<string, DateTime>();

        // CSOM replacement: the form digest, then ProcessQuery answered with the whole site.
        app.MapPost("/{**path}", (HttpContext http, string? path) =>
        {
            var url = "/" + (path ?? "");
            if (url.EndsWith("/_api/contextinfo", StringComparison.OrdinalIgnoreCase))
            {
                var digest = "0x" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) + "," + DateTime.UtcNow.ToString("R");
                digests[digest] = DateTime.UtcNow.AddMinutes(30);
                return Results.Json(new
                {
                    FormDigestValue = digest,
                    FormDigestTimeoutSeconds = 1800,
                    LibraryVersion = "16.0.0.0",
                    SupportedSchemaVersions = new[] { "14.0.0.0", "15.0.0.0" },
                    WebFullUrl = $"{http.Request.Scheme}://{http.Request.Host}{url[..^"/_api/contextinfo".Length]}"
                }, new System.Text.Json.JsonSerializerOptions());
            }
            if (url.EndsWith("/_vti_bin/client.svc/ProcessQuery", StringComparison.OrdinalIgnoreCase))
            {
                var sent = http.Request.Headers["X-RequestDigest"].ToString();
                if (!digests.TryGetValue(sent, out var expires) || expires < DateTime.UtcNow)
                    return Results.Text("The security validation for this page is invalid (403).", statusCode: 403);
                return Results.Json(site, SiteData.Json);
            }
            return Results.NotFound();
        });

        // File bytes by server-relative URL (current file, _vti_history version, attachment); a web
        // URL answers the sign-in request and sets a session cookie.
        app.MapGet("/{**path}", (HttpContext http, string? path) =>
        {
            var url = "/" + (path ?? "");
            if (site.FindContent(url) is { } content)
                return Results.Bytes(System.Text.Encoding.UTF8.GetBytes(content), "application/octet-stream");
            if (site.AllWebs().Any(web => string.Equals(web.ServerRelativeUrl, url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)))
            {
                http.Response.Cookies.Append("StandInSession", Guid.NewGuid().ToString("N"));
                return Results.Text("<html><body>SharePoint stand-in</body></html>", "text/html");
            }
            return Results.NotFound();
        });

        MapMore(app, site);
        return app;
    }

    /// <summary>Further routes over the same site (the Graph and /_api routes live in other files).</summary>
    static partial void MapMore(WebApplication app, SiteData site);
}
