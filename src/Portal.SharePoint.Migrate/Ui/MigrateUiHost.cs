/*
 * Serves a local web UI for migration jobs over HTTP, and every /api endpoint hands its work to
 * one MigrationJobService that all requests share. RunAsync builds the app, passes the log buffer
 * to the service, starts listening, can open a browser, then waits for shutdown. Build refuses a
 * non-loopback address unless a token is set. It then registers, in order, an exception-to-JSON
 * middleware, an optional token check for /api paths and the endpoints, so the first middleware
 * wraps everything after it.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Portal.SharePoint.Migrate.Core.Configuration;
using Serilog;

namespace Portal.SharePoint.Migrate.Ui;

/// <summary>
/// The local web UI: the page at / and one /api endpoint per public MigrationJobService method.
/// Long operations are awaited inside their request, so closing the page cancels them.
/// </summary>
public static class MigrateUiHost
{
    /// <summary>
    /// The same LogRingBuffer goes to Build, which gives it to the service behind the endpoints,
    /// and to MigrationJobService.UseIdleLogger.
    /// </summary>
    public static async Task RunAsync(UiHostOptions options)
    {
        var logs = new LogRingBuffer();
        // The app is disposed only when the method ends, after shutdown and the log flush.
        await using var app = Build(options, logs);
        MigrationJobService.UseIdleLogger(logs);

        await app.StartAsync();
        var url = $"http://{options.Host}:{options.Port}/";
        Log.Information("Migration UI is running at {Url}; jobs folder {JobsDirectory}", url, MigrationJobService.ResolveJobsRoot(options.JobsDirectory));
        if (options.OpenBrowser)
        {
            // The token is URL-escaped into a token query parameter, which the /api check below
            // accepts as well as the X-Api-Token header.
            OpenBrowser(string.IsNullOrWhiteSpace(options.Token) ? url : $"{url}?token={Uri.EscapeDataString(options.Token)}");
        }

        // Returns only once the host is asked to stop, so the Serilog flush after it writes
        // buffered events before exit.
        await app.WaitForShutdownAsync();
        await Log.CloseAndFlushAsync();
    }

    /// <summary>
    /// Builds the app bound to options.Host:options.Port (port 0 picks a free one) without starting it.
    /// Throws InvalidOperationException when the host is not a loopback address and no token is set.
    /// </summary>
    public static WebApplication Build(UiHostOptions options, LogRingBuffer logs)
    {
        if (!IsLoopback(options.Host) && string.IsNullOrWhiteSpace(options.Token))
        {
            throw new InvalidOperationException($"Адрес {options.Host} доступен не только с этого компьютера. Задайте ключ доступа: --token <ключ>.");
        }

        var service = new MigrationJobService(options.JobsDirectory, logs);
        // The content root is the executable's folder, not the current working directory.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://{options.Host}:{options.Port}");
        var app = builder.Build();

        // Catches only while no response bytes have been sent; after that the exception propagates
        // unchanged.
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (Exception ex) when (!context.Response.HasStarted)
            {
                // Nobody is left to read the answer of a request the page dropped.
                if (context.RequestAborted.IsCancellationRequested)
                {
                    return;
                }

                // Arms are tried in order and subclasses follow their base type.
                // ObjectDisposedException is an InvalidOperationException and gives 400.
                // TaskCanceledException, or a cancel that did not come from the client
                // disconnecting, gives 409.
                var (status, message) = ex switch
                {
                    FileNotFoundException => (StatusCodes.Status404NotFound, ex.Message),
                    InvalidOperationException => (StatusCodes.Status400BadRequest, ex.Message),
                    OperationCanceledException => (StatusCodes.Status409Conflict, "Операция отменена."),
                    _ => (StatusCodes.Status500InternalServerError, ex.Message)
                };
                context.Response.StatusCode = status;
                await context.Response.WriteAsJsonAsync(new { error = message });
            }
        });

        // Without a token this middleware is never added, so on loopback the API is open.
        if (!string.IsNullOrWhiteSpace(options.Token))
        {
            var expected = Encoding.UTF8.GetBytes(options.Token);
            app.Use(async (context, next) =>
            {
                if (context.Request.Path.StartsWithSegments("/api"))
                {
                    // The header wins over the query. If both are missing, the empty string never
                    // matches the non-blank token, so the request gets 401. Paths outside /api,
                    // such as the page at /, skip the check.
                    var given = context.Request.Headers["X-Api-Token"].FirstOrDefault() ?? context.Request.Query["token"].FirstOrDefault() ?? "";
                    if (!CryptographicOperations.FixedTimeEquals(expected, Encoding.UTF8.GetBytes(given)))
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        await context.Response.WriteAsJsonAsync(new { error = "Нужен ключ доступа (--token)." });
                        return;
                    }
                }

                await next(context);
            });
        }

        // Streams the manifest resource named index.html; it sits outside /api, so it loads
        // without a token.
        app.MapGet("/", () => Results.Stream(
            typeof(MigrateUiHost).Assembly.GetManifestResourceStream("index.html")!, "text/html; charset=utf-8"));

        // The CancellationToken parameter is bound to the request's abort token, so a dropped page
        // cancels the service call.
        app.MapGet("/api/sessions", (CancellationToken ct) => service.ListOpenSessionsAsync(ct));
        app.MapPost("/api/sessions", (MigrationConfig config) => new { id = service.CreateSession(config).Id });
        app.MapPut("/api/sessions/{id}", (string id, MigrationConfig config) => new { id = service.UpdateSession(id, config).Id });
        app.MapDelete("/api/sessions/{id}", (string id) =>
        {
            service.DeleteSession(id);
            return new { ok = true };
        });
        app.MapGet("/api/sessions/{id}/status", (string id, CancellationToken ct) => service.GetStatusAsync(id, ct));
        // SourceConfig binds from the JSON body and sessionId from the query string; sessionId is
        // null when absent.
        app.MapPost("/api/check-source", (SourceConfig source, string? sessionId, CancellationToken ct) =>
            service.CheckSourceAsync(source, sessionId, ct));
        app.MapPost("/api/sessions/{id}/discover", (string id, CancellationToken ct) => service.DiscoverAsync(id, ct));
        app.MapPost("/api/sessions/{id}/plan", async (string id, CancellationToken ct) =>
        {
            await service.PlanAsync(id, ct);
            return new { ok = true };
        });
        // phase is an optional query parameter, passed as null when omitted.
        app.MapPost("/api/sessions/{id}/run", async (string id, string? phase, CancellationToken ct) =>
        {
            await service.RunAsync(id, phase, ct);
            return new { ok = true };
        });
        app.MapPost("/api/sessions/{id}/resume", async (string id, CancellationToken ct) =>
        {
            await service.ResumeAsync(id, ct);
            return new { ok = true };
        });
        app.MapPost("/api/sessions/{id}/align-fields", async (string id, CancellationToken ct) =>
        {
            await service.AlignFieldsAsync(id, ct);
            return new { ok = true };
        });
        // Takes no session id; returns whatever boolean Cancel reports.
        app.MapPost("/api/cancel", () => new { cancelled = service.Cancel() });
        // The body is optional: with no body, request is null and the answer sent is Create =
        // false.
        app.MapPost("/api/sessions/{id}/group-decision", (string id, [FromBody] GroupDecisionRequest? request) =>
            new { answered = service.TryAnswerGroupPrompt(id, request?.Create ?? false) });
        app.MapGet("/api/logs", (int? after) => service.GetLogs(after));
        return app;
    }

    private static bool IsLoopback(string host)
    {
        // Brackets are stripped so "[::1]" parses as IPv6 loopback. No DNS lookup is done, so a
        // machine name other than "localhost" counts as non-loopback.
        var name = host.Trim().Trim('[', ']');
        return string.Equals(name, "localhost", StringComparison.OrdinalIgnoreCase)
            || (IPAddress.TryParse(name, out var address) && IPAddress.IsLoopback(address));
    }

    private static void OpenBrowser(string url)
    {
        try
        {
            // UseShellExecute lets the operating system open the URL in its default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Failure is only logged; the server keeps running.
            Log.Warning("Could not open the browser ({Message}); open {Url} yourself", ex.Message, url);
        }
    }
}
