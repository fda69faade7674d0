/*
 * Carries one portal node as a selectable choice; records compare equal when all four values
 * match.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Web;
using Portal.SharePoint.Migrate.Core;

namespace Portal.SharePoint.Migrate.Portal;

public sealed record PortalNodeChoice(
    string Id,
    string Title,
    int Depth,
    string Slug);
