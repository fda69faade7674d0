/*
 * Carries every Portal call through the non-generic SendAsync, which signs in, adds the bearer
 * token and turns a non-success answer into an HttpRequestException. The generic overload parses a
 * successful body with the class's snake_case JSON options. Form helpers build multipart uploads,
 * and the private records are the shapes Portal's answers are read into.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Portal.SharePoint.Migrate.Core.Abstractions;

namespace Portal.SharePoint.Migrate.Portal;

public sealed partial class PortalApiClient
{
    private async Task<T> SendAsync<T>(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken, bool signIn = true)
    {
        // The response is disposed once the body is parsed, so T must hold everything the caller
        // needs.
        using var response = await SendAsync(method, path, content, cancellationToken, signIn);
        return (await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken))!;
    }

    /// <summary>Sends one call with the bearer token; a non-success answer throws with its status and Portal's message.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken, bool signIn = true)
    {
        // The login call passes signIn false, because it would otherwise call AuthenticateAsync
        // again and send a header with no token yet.
        if (signIn)
            await AuthenticateAsync(cancellationToken);
        using var request = new HttpRequestMessage(method, path) { Content = content };
        if (signIn)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        // On success the response is returned undisposed and the caller owns it, which is why
        // callers of this overload dispose it.
        var response = await _http.SendAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode)
            return response;

        using (response)
        {
            // Example: a 404 with body {"error":"not found"} gives "Portal GET nodes/x: 404 Not
            // Found. not found". For an empty body, Parse throws JsonException, and TrimEnd
            // removes the trailing space.
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            try
            {
                using var error = JsonDocument.Parse(text);
                if (error.RootElement.TryGetProperty("error", out var message))
                    text = message.GetString() ?? text;
            }
            catch (JsonException)
            {
                // Not Portal's JSON error: the raw text is kept.
            }
            throw new HttpRequestException(
                $"Portal {method} {path}: {(int)response.StatusCode} {response.ReasonPhrase}. {text}".TrimEnd(),
                null, response.StatusCode);
        }
    }

    private static JsonContent Body(object body) => JsonContent.Create(body, options: Json);

    private static MultipartFormDataContent UploadForm(Stream content, string fileName, string? contentType)
    {
        var file = new StreamContent(content);
        file.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType);
        // Disposing the form disposes the StreamContent and with it the caller's stream, as the
        // using in each upload method does after sending.
        var form = new MultipartFormDataContent { { file, "file", fileName } };
        // The name is sent as plain text too, so non-Latin names arrive unchanged.
        AddText(form, "file_name", fileName);
        return form;
    }

    private static void AddText(MultipartFormDataContent form, string name, string? value)
    {
        // A null value adds no part at all, so the field is absent rather than empty.
        if (value is not null)
            form.Add(new StringContent(value), name);
    }

    /// <summary>
    /// Each path or query segment is percent-encoded, so "a/b" becomes "a%2Fb" and cannot add a
    /// segment.
    /// </summary>
    private static string Escape(string value) => Uri.EscapeDataString(value);

    private static string Kind(bool isLibrary) => isLibrary ? "libraries" : "lists";

    private sealed record TokenAnswer(string Token);

    private sealed record IdAnswer(string Id);

    private sealed record CountAnswer(int Count);

    /// <summary>
    /// These records are filled through the snake_case options: parent_id goes into ParentId, and
    /// side_menu_inherits into SideMenuInherits.
    /// </summary>
    private sealed record NodeWire(string Id, string Title, string? ParentId, bool SideMenuInherits);

    private sealed record ViewWire(string Id, string Title, string? Slug, bool IsDefault);

    private sealed record VersionWire(bool IsCurrent);

    private sealed record FieldWire(string Id, string? InternalName, string? FieldType)
    {
        public PortalFieldInfo ToInfo() => new() { Id = Id, InternalName = InternalName, FieldType = FieldType };
    }

    private sealed record PrincipalWire(string Id, string Display, string? Login, string? Email, bool IsActive)
    {
        public PortalPrincipalOption ToOption() => new() { Id = Id, Display = Display, Login = Login, Email = Email, IsActive = IsActive };
    }
}
