using Portal.SharePoint.Migrate.Core.State;

namespace Portal.SharePoint.Migrate.Ui;

public sealed partial class MigrationJobService
{
    /// <summary>
    /// The phase's position in the pipeline (MigrationPhase order); an unknown name ranks lowest.
    /// </summary>
    private static int PhaseRank(string? phase) =>
        Enum.TryParse<MigrationPhase>(phase, true, out var parsed) ? (int)parsed : -1;
}
