/*
 * Reads and writes AppConfig as indented camelCase JSON in a single file, by default app.json in
 * an S3DriveConnector folder under the roaming application data directory. Load returns fresh
 * defaults when the file is missing and adjusts poll intervals on every read. Save recreates the
 * directory and then overwrites the whole file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DriveConnector.Core;

public sealed class ConfigStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string ConfigPath { get; }

    /// <summary>
    /// The application data folder is created even when a custom path is passed; Save separately
    /// creates the custom path's own directory.
    /// </summary>
    public ConfigStore(string? configPath = null)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "S3DriveConnector");
        Directory.CreateDirectory(dir);
        ConfigPath = configPath ?? Path.Combine(dir, "app.json");
    }

    public AppConfig Load()
    {
        if (!File.Exists(ConfigPath))
        {
            return new AppConfig();
        }

        var json = File.ReadAllText(ConfigPath);
        var config = JsonSerializer.Deserialize<AppConfig>(json, JsonOptions) ?? new AppConfig();
        foreach (var connection in config.Connections)
        {
            // A value of 0 or less, or exactly 60, becomes DefaultPollSeconds (20); the change
            // reaches disk only if the caller later saves.
            if (connection.PollIntervalSeconds <= 0 || connection.PollIntervalSeconds == 60)
            {
                connection.PollIntervalSeconds = AppConstants.DefaultPollSeconds; // migrate old default
            }
        }

        return config;
    }

    public void Save(AppConfig config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        var json = JsonSerializer.Serialize(config, JsonOptions);
        File.WriteAllText(ConfigPath, json);
    }
}
