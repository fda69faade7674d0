/*
 * Request body with one flag: whether to create the local groups.
 */
namespace Portal.SharePoint.Migrate.Ui;

public sealed class GroupDecisionRequest
{
    public bool Create { get; set; }
}
