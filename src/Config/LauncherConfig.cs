/*
 * Holds the launcher's settings as a JSON-bound object: server details, download sources and
 * install folders, plus paths derived from the install folder. Load reads appsettings.json from
 * the executable's directory and falls back to the built-in defaults. Save writes the current
 * values back to that same file. Other services read the derived paths from the instance they are
 * given.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvraTec.Config;

/// <summary>
/// Configuração do launcher. Lida de/grava em appsettings.json ao lado do executável.
/// </summary>
public sealed class LauncherConfig
{
    /// <summary>URL do ficheiro update manifest JSON. Se vazio, update check fica desativado de forma controlada.</summary>
    [JsonPropertyName("UpdateCheckUrl")] public string UpdateCheckUrl { get; set; } = "https://www.rpservers.example/api/launcher/version.php";

    [JsonPropertyName("ServerName")] public string ServerName { get; set; } = "Cidade Nova RP";
    [JsonPropertyName("ConnectUri")] public string ConnectUri { get; set; } = "mtasa://203.0.113.10:22003";
    [JsonPropertyName("WebPageUrl")] public string WebPageUrl { get; set; } = "https://www.rpservers.example";

    // GTA San Andreas
    [JsonPropertyName("GtaDownloadUrl")] public string GtaDownloadUrl { get; set; } = "https://www.rpservers.example/downloads/gtasa.zip";
    [JsonPropertyName("GtaInstallPath")] public string GtaInstallPath { get; set; } = @"C:\Program Files (x86)\GTA San Andreas";

    // MTA San Andreas 1.6 official loader
    [JsonPropertyName("MtaDownloadUrl")] public string MtaDownloadUrl { get; set; } = "https://mirror-cdn.multitheftauto.com/mtasa/main/mtasa-1.6.exe";
    [JsonPropertyName("MtaInstallPath")] public string MtaInstallPath { get; set; } = @"C:\Program Files (x86)\MTA San Andreas 1.6";
    [JsonPropertyName("MtaExeName")] public string MtaExeName { get; set; } = "Multi Theft Auto.exe";

    /// <summary>
    /// Computed on every access from the current MtaInstallPath and excluded from JSON, so changing
    /// the install folder moves both derived paths and neither is ever persisted.
    /// </summary>
    [JsonIgnore] public string MtaExePath => Path.Combine(MtaInstallPath, MtaExeName);
    [JsonIgnore] public string CoreConfigPath => Path.Combine(MtaInstallPath, "mta", "config", "coreconfig.xml");

    public static string ConfigFilePath => Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    public static LauncherConfig Load()
    {
        string path = ConfigFilePath;
        // A missing file is not an error; the defaults in the property initializers are used and
        // nothing is written until Save is called.
        if (!File.Exists(path))
        {
            return new LauncherConfig();
        }

        string json = File.ReadAllText(path);
        // The serializer sets only the properties present in the file, so missing keys keep their
        // initializer defaults and names match case-insensitively; a literal null document yields
        // a default instance, while malformed JSON throws instead of falling back.
        return JsonSerializer.Deserialize<LauncherConfig>(json, JsonOptions()) ?? new LauncherConfig();
    }

    public void Save()
    {
        string json = JsonSerializer.Serialize(this, JsonOptions());
        // Overwrites the whole file with indented JSON of every property not marked JsonIgnore.
        File.WriteAllText(ConfigFilePath, json);
    }

    private static JsonSerializerOptions JsonOptions() => new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
}
