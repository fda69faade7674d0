using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Configuration;
using Portal.SharePoint.Migrate.Graph;
using Portal.SharePoint.Migrate.OnPrem;

namespace Portal.SharePoint.Migrate.Factories;

public static class SharePointSourceFactory
{
    public static ISharePointSource Create(SourceConfig config)
    {
        // Type is trimmed and lowercased first, so " Graph " selects the Graph source; any other
        // value, even empty, throws.
        return config.Type.Trim().ToLowerInvariant() switch
        {
            "graph" => new GraphSharePointSource(config),
            "onprem" => new OnPremSharePointSource(config),
            _ => throw new InvalidOperationException($"Unsupported source type: {config.Type}")
        };
    }
}
