/*
 * Pairs a portal id with a flag saying whether the target is a library.
 */
namespace Portal.SharePoint.Migrate.Core.Mapping;

public sealed class PortalLookupTarget
{
    public required string PortalId { get; init; }
    public required bool IsLibrary { get; init; }
}
