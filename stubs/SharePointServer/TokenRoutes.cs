// Stand-in, not a sign-in service: the token endpoints that Azure.Identity calls when
// AZURE_AUTHORITY_HOST points at this app, and the self-signed HTTPS certificate they need (the
// sign-in library refuses plain http). Sign-in is not rebuilt: any client id and secret, and any
// device code, get a token at once.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Portal.SharePoint.Migrate.Stubs.SharePointServer;

public static class TokenRoutes
{
    /// <summary>Where the certificate (PEM) is written when SHAREPOINT_STANDIN_CERT is not set.</summary>
    public static readonly string DefaultCertificatePath = Path.Combine(Path.GetTempPath(), "sharepoint-standin-cert.pem");

    private static readonly Lazy<X509Certificate2> Certificate = new(CreateCertificate);

    /// <summary>
    /// When an https:// URL is among the app's URLs: serves it with a self-signed certificate for
    /// 127.0.0.1 and localhost, made once per process and written as PEM to the path in
    /// SHAREPOINT_STANDIN_CERT (default DefaultCertificatePath) so SSL_CERT_FILE can point at it.
    /// </summary>
    public static void UseHttps(WebApplicationBuilder builder)
    {
        var urls = builder.WebHost.GetSetting(WebHostDefaults.ServerUrlsKey) ?? "";
        if (!urls.Contains("https://", StringComparison.OrdinalIgnoreCase))
            return;

        var path = Environment.GetEnvironmentVariable("SHAREPOINT_STANDIN_CERT") is { Length: > 0 } set ? set : DefaultCertificatePath;
        File.WriteAllText(path, Certificate.Value.ExportCertificatePem());
        Console.WriteLine("SharePoint stand-in certificate: " + path);
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = Certificate.Value));
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/{tenant}/oauth2/v2.0/devicecode", async (HttpContext http, string tenant) =>
        {
            var form = await http.Request.ReadFormAsync();
            var userCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 9);
            return Results.Json(new Dictionary<string, object?>
            {
                ["user_code"] = userCode,
                ["device_code"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
                ["verification_uri"] = $"{http.Request.Scheme}://{http.Request.Host}/{tenant}/oauth2/v2.0/devicecode",
                ["expires_in"] = 900,
                ["interval"] = 1,
                ["message"] = $"Стенд входа: код {userCode} для {form["client_id"]} принят без ввода, вход выполнится сам.",
            });
        });

        app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpContext http, string tenant) =>
        {
            var form = await http.Request.ReadFormAsync();
            var token = new Dictionary<string, object?>
            {
                ["token_type"] = "Bearer",
                ["scope"] = form["scope"].ToString(),
                ["expires_in"] = 3600,
                ["ext_expires_in"] = 3600,
                ["access_token"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            };
            // An app token (client secret) must carry no account; a user's sign-in carries one.
            if (form["grant_type"] != "client_credentials")
            {
                var tenantId = Guid.TryParse(tenant, out var parsed) ? parsed : TenantGuid(tenant);
                var userId = Guid.Parse("0a0a0a0a-0000-4000-8000-000000000001");
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                token["id_token"] = Base64Url("""{"alg":"none","typ":"JWT"}""") + "." + Base64Url(JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["aud"] = form["client_id"].ToString(),
                    ["iss"] = $"{http.Request.Scheme}://{http.Request.Host}/{tenantId}/v2.0",
                    ["iat"] = now,
                    ["nbf"] = now,
                    ["exp"] = now + 3600,
                    ["name"] = "Администратор",
                    ["oid"] = userId.ToString(),
                    ["sub"] = userId.ToString("N"),
                    ["tid"] = tenantId.ToString(),
                    ["preferred_username"] = "admin@example.local",
                    ["ver"] = "2.0",
                })) + ".";
                token["client_info"] = Base64Url(JsonSerializer.Serialize(new Dictionary<string, string> { ["uid"] = userId.ToString(), ["utid"] = tenantId.ToString() }));
                token["refresh_token"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            }
            return Results.Json(token);
        });
    }

    private static Guid TenantGuid(string tenant)
        => new(MD5.HashData(Encoding.UTF8.GetBytes(tenant.ToLowerInvariant())));

    private static string Base64Url(string text)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Reloaded from PFX so Kestrel gets a certificate whose private key it can use.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }
}
