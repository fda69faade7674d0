/*
 * Parses the command line into six subcommands. The five engine commands each load the YAML config
 * and configure logging. They open the SharePoint source, the state store and the Portal client,
 * then hand a MigrationEngine to a single engine call. The ui command instead starts the web host
 * with its bind address, port, token and jobs-directory options. The process exit code is whatever
 * System.CommandLine's invocation returns.
 */
using System.CommandLine;
using Portal.SharePoint.Migrate.Core.Configuration;
using Portal.SharePoint.Migrate.Core.Engine;
using Portal.SharePoint.Migrate.Core.Mapping;
using Portal.SharePoint.Migrate.Core.State;
using Portal.SharePoint.Migrate.Factories;
using Portal.SharePoint.Migrate.Portal;
using Portal.SharePoint.Migrate.Ui;
using Serilog;

namespace Portal.SharePoint.Migrate;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Required, so a command that takes it fails parsing with an error before its handler runs
        // when the option is absent.
        var configOption = new Option<FileInfo>(
            aliases: ["--config", "-c"],
            description: "Path to migration YAML config")
        {
            IsRequired = true,
        };

        // Kept as free text and parsed in the run handler. Only the run command accepts it.
        var phaseOption = new Option<string?>(
            "--phase",
            "Run a single phase (nodes, schemas, items, attachments, folders, files, lookups, permissions, verify)");

        // Defaults are given as factories, which System.CommandLine calls when the option is not
        // supplied.
        var hostOption = new Option<string>(
            "--host",
            () => "127.0.0.1",
            "UI bind address (default 127.0.0.1)");

        var portOption = new Option<int>(
            "--port",
            () => 5088,
            "UI port");

        var tokenOption = new Option<string?>(
            "--token",
            "Shared API token (required when --host is not localhost)");

        var jobsOption = new Option<string>(
            "--jobs-dir",
            () => "./migration-jobs",
            "Directory for UI job configs and state");

        var noBrowserOption = new Option<bool>(
            "--no-browser",
            () => false,
            "Do not open the browser automatically");

        var discoverCommand = new Command("discover", "Inventory SharePoint source and write JSON report");
        discoverCommand.AddOption(configOption);

        var planCommand = new Command("plan", "Dry-run migration plan");
        planCommand.AddOption(configOption);

        var runCommand = new Command("run", "Execute migration");
        runCommand.AddOption(configOption);
        runCommand.AddOption(phaseOption);

        var resumeCommand = new Command("resume", "Resume migration from state file");
        resumeCommand.AddOption(configOption);

        var statusCommand = new Command("status", "Show migration progress and recent errors");
        statusCommand.AddOption(configOption);

        var uiCommand = new Command("ui", "Start local web UI for guided migration");
        uiCommand.AddOption(hostOption);
        uiCommand.AddOption(portOption);
        uiCommand.AddOption(tokenOption);
        uiCommand.AddOption(jobsOption);
        uiCommand.AddOption(noBrowserOption);

        // Only the FileInfo's full path is passed on, so a relative config path resolves against
        // the current directory.
        discoverCommand.SetHandler(async (configFile) =>
        {
            await RunWithEngine(configFile.FullName, async engine =>
            {
                await engine.DiscoverAsync();
            });
        }, configOption);

        planCommand.SetHandler(async (configFile) =>
        {
            await RunWithEngine(configFile.FullName, async engine =>
            {
                await engine.PlanAsync();
            });
        }, configOption);

        runCommand.SetHandler(async (configFile, phase) =>
        {
            // Stays null when --phase is absent or blank.
            MigrationPhase? singlePhase = null;
            if (!string.IsNullOrWhiteSpace(phase))
            {
                // Matches enum names case-insensitively, so "Permissions" and "permissions" pick
                // the same phase. Enum.TryParse also accepts numeric strings. An unknown name
                // throws before any config is loaded or state opened.
                if (!Enum.TryParse<MigrationPhase>(phase, ignoreCase: true, out var parsed))
                {
                    throw new InvalidOperationException($"Unknown phase: {phase}");
                }

                singlePhase = parsed;
            }

            await RunWithEngine(configFile.FullName, async engine =>
            {
                await engine.RunAsync(singlePhase);
            });
        }, configOption, phaseOption);

        resumeCommand.SetHandler(async (configFile) =>
        {
            await RunWithEngine(configFile.FullName, async engine =>
            {
                await engine.ResumeAsync();
            });
        }, configOption);

        statusCommand.SetHandler(async (configFile) =>
        {
            await RunWithEngine(configFile.FullName, async engine =>
            {
                // Prints the mapped-object and error totals, then one line per checkpoint in the
                // form "  phase: status (N errors)".
                var status = await engine.GetStatusAsync();
                Console.WriteLine($"Mapped objects: {status.MappedObjects}");
                Console.WriteLine($"Total errors: {status.TotalErrors}");
                foreach (var checkpoint in status.Checkpoints)
                {
                    Console.WriteLine($"  {checkpoint.Phase}: {checkpoint.Status} ({checkpoint.ErrorCount} errors)");
                }
            });
        }, configOption);

        uiCommand.SetHandler(async (host, port, token, jobsDir, noBrowser) =>
        {
            // Inverts --no-browser, so the browser opens unless the flag is given.
            await MigrateUiHost.RunAsync(new UiHostOptions
            {
                Host = host,
                Port = port,
                Token = token,
                JobsDirectory = jobsDir,
                OpenBrowser = !noBrowser,
            });
        }, hostOption, portOption, tokenOption, jobsOption, noBrowserOption);

        var root = new RootCommand("portal-sp-migrate — import SharePoint lists and documents into Portal")
        {
            uiCommand,
            discoverCommand,
            planCommand,
            runCommand,
            resumeCommand,
            statusCommand,
        };

        // Returns the handler's exit code. An exception thrown in a handler, such as an unknown
        // phase, is handled by the default exception handling and produces a non-zero code.
        return await root.InvokeAsync(args);
    }

    /// <summary>
    /// Shared setup for discover, plan, run, resume and status. The resources are created per call
    /// and live only until the action completes.
    /// </summary>
    private static async Task RunWithEngine(string configPath, Func<MigrationEngine, Task> action)
    {
        // Logging is configured from the loaded config, so a failure while loading it happens
        // before the file sink exists.
        var config = MigrationConfigLoader.Load(configPath);
        ConfigureLogging(config);

        // The using declarations dispose in reverse order after the action finishes: the Portal
        // client first, then the state store, then the source.
        await using var source = SharePointSourceFactory.Create(config.Source);
        await using var state = await MigrationStateStore.OpenAsync(config.Options.StateFile);
        using var portal = new PortalApiClient(config.Target);

        // Every CLI command gets a console prompt, so any local-group question during these
        // commands is answered at the terminal.
        var engine = new MigrationEngine(
            config,
            source,
            portal,
            state,
            Log.Logger,
            new ConsoleGroupPrompt());

        await action(engine);
    }

    private static void ConfigureLogging(MigrationConfig config)
    {
        // Replaces the global Log.Logger, which is then handed to the engine. The file sink starts
        // a new file each day and caps a file at 1 GiB (1024 × 1024 × 1024 bytes). Because
        // rollOnFileSizeLimit is not set, Serilog stops writing to a day's file once it reaches
        // that cap.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                config.Options.LogFile,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                rollingInterval: RollingInterval.Day)
            .CreateLogger();
    }
}
