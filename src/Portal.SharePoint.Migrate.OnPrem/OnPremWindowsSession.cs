using System.Net;

namespace Portal.SharePoint.Migrate.OnPrem;

/// <summary>
/// Windows (NTLM) sign-in for the on-premises server: the credential, a first request that
/// collects the session cookies, the per-request hook, and the explanation of a refusal.
/// </summary>
internal static class OnPremWindowsSession
{
    /// <summary>The account's credential, offered with NTLM for every address under the site.</summary>
    public static ICredentials Ntlm(string siteUrl, string account, string password, string? domain)
    {
        var credentials = new CredentialCache();
        credentials.Add(new Uri(siteUrl), "NTLM", new NetworkCredential(account, password, domain ?? string.Empty));
        return credentials;
    }

    /// <summary>
    /// Opens the site once with the credential, so the cookies the server sets land in
    /// <paramref name="cookies"/>. A refusal throws with an explanation.
    /// </summary>
    public static void SignIn(string siteUrl, ICredentials credentials, CookieContainer cookies)
    {
        using var handler = new HttpClientHandler
        {
            Credentials = credentials,
            CookieContainer = cookies,
            PreAuthenticate = true
        };
        using var client = new HttpClient(handler);
        using var response = client.GetAsync(siteUrl).GetAwaiter().GetResult();
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new InvalidOperationException(Explain(
                response.StatusCode,
                siteUrl,
                response.Headers.WwwAuthenticate.ToString(),
                response.Headers.TryGetValues("SPRequestGuid", out var guid) ? guid.FirstOrDefault() : null,
                null));
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Puts the credential and the shared cookies on a request the client library sends.</summary>
    public static void Apply(HttpWebRequest request, ICredentials credentials, CookieContainer cookies)
    {
        request.Credentials = credentials;
        request.PreAuthenticate = true;
        request.CookieContainer = cookies;
    }

    public static string ExplainWebException(WebException exception)
    {
        var response = (HttpWebResponse)exception.Response!;
        return Explain(
            response.StatusCode,
            response.ResponseUri?.ToString(),
            response.Headers["WWW-Authenticate"],
            response.Headers["SPRequestGuid"],
            exception.Message);
    }

    /// <summary>
    /// A message for the user about a refused request; the optional parts (address, the sign-in
    /// schemes the server offers, its correlation id, the original error) are added when known.
    /// </summary>
    public static string Explain(
        HttpStatusCode status,
        string? url,
        string? authenticate,
        string? correlationId,
        string? detail)
    {
        var message = status switch
        {
            HttpStatusCode.Unauthorized =>
                "SharePoint не принял учётные данные (401). Проверьте имя пользователя, пароль и домен.",
            HttpStatusCode.Forbidden =>
                "SharePoint отказал в доступе (403). У учётной записи нет прав на сайт, либо сервер не принял дайджест формы.",
            _ => $"SharePoint вернул ошибку {(int)status}."
        };
        if (!string.IsNullOrWhiteSpace(url))
            message += $" Адрес: {url}.";
        if (!string.IsNullOrWhiteSpace(authenticate))
            message += $" Сервер предлагает вход: {authenticate}.";
        if (!string.IsNullOrWhiteSpace(correlationId))
            message += $" Код корреляции: {correlationId}.";
        if (!string.IsNullOrWhiteSpace(detail))
            message += $" {detail}";
        return message;
    }
}
