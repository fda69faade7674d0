namespace Portal.SharePoint.Migrate.Core.Configuration;

/// <summary>
/// One migration job, as stored in migration.yaml (camelCase keys).
/// </summary>
public sealed class MigrationConfig
{
    public SourceConfig Source { get; set; } = new();
    public TargetConfig Target { get; set; } = new();
    public ScopeConfig Scope { get; set; } = new();
    public MigrationOptions Options { get; set; } = new();
}

public sealed class SourceConfig
{
    /// <summary>"graph" (SharePoint Online through Microsoft Graph) or "onprem" (CSOM).</summary>
    public string Type { get; set; } = "";
    public string SiteUrl { get; set; } = "";
    public string? TenantId { get; set; }
    public string? ClientId { get; set; }
    /// <summary>Secret: blank in masked copies.</summary>
    public string? ClientSecret { get; set; }
    public bool DeviceCode { get; set; }
    /// <summary>Graph base URL, e.g. https://graph.microsoft.com/v1.0; blank keeps the real Graph.</summary>
    public string? GraphBaseUrl { get; set; }
    public string? Username { get; set; }
    /// <summary>Secret: blank in masked copies.</summary>
    public string? Password { get; set; }
    public string? Domain { get; set; }
}

public sealed class TargetConfig
{
    public string PortalUrl { get; set; } = "";
    /// <summary>Blank means the Portal's top node.</summary>
    public string? ParentNodeId { get; set; }
    public string? Username { get; set; }
    /// <summary>Secret: blank in masked copies.</summary>
    public string? Password { get; set; }
}

public sealed class ScopeConfig
{
    public bool IncludeSubsites { get; set; } = true;
    /// <summary>Empty means every list.</summary>
    public List<string> IncludeLists { get; set; } = new();
    public List<string> ExcludeLists { get; set; } = new();
    public List<string> ExcludeLibraries { get; set; } = new();
    public bool MigratePermissions { get; set; } = true;
    /// <summary>Null asks the group prompt; without a prompt the answer is no.</summary>
    public bool? CreateLocalGroups { get; set; }
    /// <summary>Source login alias → Portal principal id.</summary>
    public Dictionary<string, string> PrincipalMap { get; set; } = new();
}

public sealed class MigrationOptions
{
    public string StateFile { get; set; } = "migration-state.db";
    public string LogFile { get; set; } = "migration.log";
    public string? DiscoverOutput { get; set; } = "discover-report.json";
    public int BatchSize { get; set; } = 50;
    public int UploadConcurrency { get; set; } = 4;
}
