/*
 * Round-trips migration settings through the loader's YAML file handling and checks defaults,
 * secret merging, masking and validation. Sample builds a config with secrets on both source and
 * target and non-empty scope collections. It serves as both the stored and the incoming config.
 * Each temp file is deleted right after it is loaded.
 */
using Portal.SharePoint.Migrate.Core.Configuration;

namespace Portal.SharePoint.Migrate.Tests;

public sealed class MigrationConfigLoaderTests
{
    private static MigrationConfig Sample() => new()
    {
        Source = new SourceConfig { Type = "onprem", SiteUrl = "http://sp/sites/demo", Password = "sp-secret", ClientSecret = "app-secret" },
        Target = new TargetConfig { PortalUrl = "http://portal", Username = "admin", Password = "portal-secret" },
        Scope = new ScopeConfig { ExcludeLists = ["Tasks"], PrincipalMap = new() { ["DEMO\\old"] = "u1" } },
    };

    [Fact]
    public void SaveThenLoadKeepsSecretsAndScope()
    {
        // GetTempFileName creates an empty file, so Save writes over an existing file.
        var path = Path.GetTempFileName();
        MigrationConfigLoader.Save(path, Sample());

        var loaded = MigrationConfigLoader.Load(path);
        File.Delete(path);

        Assert.Equal("sp-secret", loaded.Source.Password);
        Assert.Equal("portal-secret", loaded.Target.Password);
        Assert.Equal(["Tasks"], loaded.Scope.ExcludeLists);
        Assert.Equal("u1", loaded.Scope.PrincipalMap["DEMO\\old"]);
    }

    [Fact]
    public void LoadFillsDefaultsForAMinimalFile()
    {
        var path = Path.GetTempFileName();
        // The bare "includeLists:" key has no value, and options are absent. Load must turn them
        // into an empty list and defaults such as the state file name.
        File.WriteAllText(path, "source:\n  type: graph\n  siteUrl: https://t/sites/a\nscope:\n  includeLists:\n");

        var loaded = MigrationConfigLoader.Load(path);
        File.Delete(path);

        Assert.Equal("migration-state.db", loaded.Options.StateFile);
        Assert.Empty(loaded.Scope.IncludeLists);
        Assert.Empty(loaded.Scope.PrincipalMap);
    }

    [Fact]
    public void KeepStoredSecretsFillsOnlyBlankOnes()
    {
        var incoming = Sample();
        // A whitespace-only password counts as blank just like null, so both are filled from the
        // stored config. The non-blank "new" client secret is kept.
        incoming.Source.Password = " ";
        incoming.Target.Password = null;
        incoming.Source.ClientSecret = "new";

        MigrationConfigLoader.KeepStoredSecrets(Sample(), incoming);

        Assert.Equal(("sp-secret", "portal-secret", "new"), (incoming.Source.Password, incoming.Target.Password, incoming.Source.ClientSecret));
    }

    [Fact]
    public void MaskSecretsBlanksACopyAndLeavesTheOriginal()
    {
        var config = Sample();

        var masked = MigrationConfigLoader.MaskSecrets(config);

        // The ?? chain gives null only when all three secrets are null.
        Assert.Null(masked.Source.Password ?? masked.Source.ClientSecret ?? masked.Target.Password);
        Assert.Equal("http://sp/sites/demo", masked.Source.SiteUrl);
        // The original keeps its secrets, so MaskSecrets must work on a copy.
        Assert.Equal(("sp-secret", "portal-secret"), (config.Source.Password, config.Target.Password));
    }

    /// <summary>
    /// Each row breaks one rule: an unknown source type, a blank site URL, an empty portal URL, or
    /// a batch size below 1. The last argument is a fragment of the expected Russian message.
    /// </summary>
    [Theory]
    [InlineData("sharepoint", "http://sp", "http://portal", 50, "Тип источника")]
    [InlineData("graph", " ", "http://portal", 50, "адрес сайта")]
    [InlineData("onprem", "http://sp", "", 50, "адрес Портала")]
    [InlineData("onprem", "http://sp", "http://portal", 0, "не меньше 1")]
    public void ValidateRefusesWithARussianMessage(string type, string siteUrl, string portalUrl, int batchSize, string expected)
    {
        var config = new MigrationConfig
        {
            Source = new SourceConfig { Type = type, SiteUrl = siteUrl },
            Target = new TargetConfig { PortalUrl = portalUrl },
            Options = new MigrationOptions { BatchSize = batchSize },
        };

        var error = Assert.Throws<InvalidOperationException>(() => MigrationConfigLoader.Validate(config));
        Assert.Contains(expected, error.Message);
    }
}
