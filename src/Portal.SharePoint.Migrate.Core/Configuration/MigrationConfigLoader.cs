using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Portal.SharePoint.Migrate.Core.Configuration;

/// <summary>
/// Reads and writes migration.yaml with camelCase keys. Secrets are saved as they are.
/// </summary>
public static class MigrationConfigLoader
{
    private static readonly IDeserializer Reader = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    private static readonly ISerializer Writer = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .Build();

    public static MigrationConfig Load(string path)
    {
        var config = Reader.Deserialize<MigrationConfig>(File.ReadAllText(path)) ?? new MigrationConfig();
        // A section or list written empty in YAML comes back null.
        config.Source ??= new();
        config.Target ??= new();
        config.Scope ??= new();
        config.Options ??= new();
        config.Source.Type ??= "";
        config.Source.SiteUrl ??= "";
        config.Target.PortalUrl ??= "";
        config.Scope.IncludeLists ??= new();
        config.Scope.ExcludeLists ??= new();
        config.Scope.ExcludeLibraries ??= new();
        config.Scope.PrincipalMap ??= new();
        config.Options.StateFile = string.IsNullOrWhiteSpace(config.Options.StateFile) ? "migration-state.db" : config.Options.StateFile;
        config.Options.LogFile = string.IsNullOrWhiteSpace(config.Options.LogFile) ? "migration.log" : config.Options.LogFile;
        return config;
    }

    public static void Save(string path, MigrationConfig config) =>
        File.WriteAllText(path, Writer.Serialize(config));

    /// <summary>
    /// Throws InvalidOperationException with a message for the user. The job's file paths are
    /// not checked: the UI sets them after this.
    /// </summary>
    public static void Validate(MigrationConfig config)
    {
        var type = config.Source.Type?.Trim().ToLowerInvariant();
        if (type is not ("graph" or "onprem"))
        {
            throw new InvalidOperationException("Тип источника должен быть graph или onprem.");
        }

        if (string.IsNullOrWhiteSpace(config.Source.SiteUrl))
        {
            throw new InvalidOperationException("Укажите адрес сайта SharePoint.");
        }

        if (string.IsNullOrWhiteSpace(config.Target.PortalUrl))
        {
            throw new InvalidOperationException("Укажите адрес Портала.");
        }

        if (config.Options.BatchSize < 1 || config.Options.UploadConcurrency < 1)
        {
            throw new InvalidOperationException("Размер пакета и число параллельных загрузок должны быть не меньше 1.");
        }
    }

    /// <summary>
    /// Fills each blank secret of <paramref name="incoming"/> from <paramref name="stored"/>.
    /// </summary>
    public static void KeepStoredSecrets(MigrationConfig stored, MigrationConfig incoming)
    {
        incoming.Source.Password = Keep(stored.Source.Password, incoming.Source.Password);
        incoming.Source.ClientSecret = Keep(stored.Source.ClientSecret, incoming.Source.ClientSecret);
        incoming.Target.Password = Keep(stored.Target.Password, incoming.Target.Password);
    }

    /// <summary>
    /// A copy with every secret blank; the given config is left as it is.
    /// </summary>
    public static MigrationConfig MaskSecrets(MigrationConfig config)
    {
        var copy = Reader.Deserialize<MigrationConfig>(Writer.Serialize(config));
        copy.Source.Password = null;
        copy.Source.ClientSecret = null;
        copy.Target.Password = null;
        return copy;
    }

    private static string? Keep(string? stored, string? incoming) =>
        string.IsNullOrWhiteSpace(incoming) ? stored : incoming;
}
