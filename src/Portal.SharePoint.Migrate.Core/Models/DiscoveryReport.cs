/*
 * Holds what a discovery pass found on one site: webs, lists, keyed item and file counts, a list
 * order and lookup notes. The creation time is stamped in UTC unless set.
 */
namespace Portal.SharePoint.Migrate.Core.Models;

public sealed class DiscoveryReport
{
    public required string SourceType { get; init; }
    public required string SiteUrl { get; init; }
    public DateTimeOffset GeneratedAt { get; init; } = DateTimeOffset.UtcNow;
    public List<SpWeb> Webs { get; init; } = new();
    public List<SpList> Lists { get; init; } = new();
    public Dictionary<string, int> ItemCounts { get; init; } = new();
    public Dictionary<string, int> FileCounts { get; init; } = new();
    public List<string> ListOrder { get; init; } = new();
    public List<string> LookupNotes { get; init; } = new();
}
