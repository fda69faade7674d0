/*
 * Result of principal resolution; IsActive defaults to true when not given.
 */
namespace Portal.SharePoint.Migrate.Core.Services;

public sealed record ResolvedPrincipal(string PrincipalType, string Id, string Display, bool IsActive = true);
