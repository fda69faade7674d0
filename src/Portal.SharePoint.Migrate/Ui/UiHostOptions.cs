namespace Portal.SharePoint.Migrate.Ui;

public sealed class UiHostOptions
{
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 5088;
    /// <summary>When set, every /api call must carry it (header X-Api-Token or ?token=).</summary>
    public string? Token { get; set; }
    public string JobsDirectory { get; set; } = "./migration-jobs";
    public bool OpenBrowser { get; set; } = true;
}
