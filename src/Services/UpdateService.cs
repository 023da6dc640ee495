/*
 * Checks for and installs newer versions of the launcher itself. CheckAsync sends the running
 * version to the configured endpoint, reads a JSON manifest and turns it into an
 * UpdateCheckResult, catching any failure into its Error text. The caller then passes the manifest
 * to ApplyAsync, which downloads the installer through DownloadService into a temp folder, checks
 * its SHA-256 when one is given and starts it. Progress for that step is reported as SetupProgress
 * percentages. A single HttpClient with a 20-second timeout serves every check.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvraTec.Config;

namespace EvraTec.Services;

/// <summary>
/// Shape of the endpoint's JSON; names match case-insensitively and absent fields keep the defaults
/// shown.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "0.0.0";

    /// <summary>
    /// When it parses and is above the running version, it makes the update both available and
    /// mandatory whatever Version says.
    /// </summary>
    [JsonPropertyName("minVersion")]
    public string? MinVersion { get; set; }

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = "";

    /// <summary>
    /// Hex digest compared after trimming and ignoring case; when blank, the download runs with no
    /// integrity check.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("changelog")]
    public string? Changelog { get; set; }

    [JsonPropertyName("publishedAt")]
    public string? PublishedAt { get; set; }

    // Campos extra fornecidos pelo endpoint (opcionais).
    [JsonPropertyName("updateAvailable")]
    public bool? UpdateAvailable { get; set; }

    [JsonPropertyName("belowMinVersion")]
    public bool? BelowMinVersion { get; set; }
}

/// <summary>
/// Error is null both on success and when checking is disabled by a blank URL; Manifest is set only
/// once a manifest was parsed, including when its version string is invalid.
/// </summary>
public sealed class UpdateCheckResult
{
    public required Version LocalVersion { get; init; }
    public UpdateManifest? Manifest { get; init; }
    public bool UpdateAvailable { get; init; }
    public bool Mandatory { get; init; }
    public string? Error { get; init; }
}

public sealed class UpdateService
{
    private readonly LauncherConfig _config;
    private readonly DownloadService _downloads;
    private readonly HttpClient _http;

    public UpdateService(LauncherConfig config, DownloadService downloads)
    {
        _config = config;
        _downloads = downloads;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // The user agent carries the running version, for example EvraTec/1.4.2.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"EvraTec/{GetLocalVersion()}");
    }

    /// <summary>
    /// Prefers the informational version with any +metadata cut off, so "1.4.2+abc123" gives 1.4.2.
    /// A value Version cannot parse, such as "1.4.2-beta", falls through to the assembly version,
    /// and 1.0.0 is the last resort.
    /// </summary>
    public static Version GetLocalVersion()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational)
            && Version.TryParse(informational.Split('+', StringSplitOptions.RemoveEmptyEntries)[0].Trim(), out Version? parsed))
        {
            return parsed;
        }

        return assembly.GetName().Version ?? new Version(1, 0, 0);
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        Version local = GetLocalVersion();
        // A blank UpdateCheckUrl turns checking off without an error and reports no update.
        if (string.IsNullOrWhiteSpace(_config.UpdateCheckUrl))
        {
            return new UpdateCheckResult
            {
                LocalVersion = local,
                UpdateAvailable = false,
                Mandatory = false,
                Error = null
            };
        }

        try
        {
            string requestUrl = BuildCheckUrl(_config.UpdateCheckUrl, local);
            using HttpResponseMessage response = await _http.GetAsync(requestUrl, cancellationToken);
            response.EnsureSuccessStatusCode();

            await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            UpdateManifest? manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(
                stream,
                JsonOptions(),
                cancellationToken);

            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
            {
                return new UpdateCheckResult
                {
                    LocalVersion = local,
                    UpdateAvailable = false,
                    Mandatory = false,
                    Error = "Resposta de update inválida."
                };
            }

            if (!Version.TryParse(NormalizeVersion(manifest.Version), out Version? remote))
            {
                return new UpdateCheckResult
                {
                    LocalVersion = local,
                    Manifest = manifest,
                    UpdateAvailable = false,
                    Mandatory = false,
                    Error = "Versão remota inválida: " + manifest.Version
                };
            }

            bool available = remote > local;
            bool mandatory = manifest.Mandatory;

            // An unparsable minVersion is ignored; a parsable one above the local version forces
            // the result even when the remote version is not newer.
            if (!string.IsNullOrWhiteSpace(manifest.MinVersion)
                && Version.TryParse(NormalizeVersion(manifest.MinVersion), out Version? minVersion)
                && local < minVersion)
            {
                available = true;
                mandatory = true;
            }

            return new UpdateCheckResult
            {
                LocalVersion = local,
                Manifest = manifest,
                UpdateAvailable = available,
                Mandatory = mandatory
            };
        }
        catch (Exception ex)
        {
            // This also catches timeouts, HTTP error statuses and cancellation, so CheckAsync
            // reports them as Error text instead of throwing.
            return new UpdateCheckResult
            {
                LocalVersion = local,
                UpdateAvailable = false,
                Mandatory = false,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Unlike CheckAsync it throws on failure: a missing URL, download errors and a hash mismatch
    /// all propagate. It returns once the installer process has started, without waiting for it.
    /// </summary>
    public async Task ApplyAsync(UpdateManifest manifest, IProgress<SetupProgress> progress, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(manifest.DownloadUrl))
        {
            throw new InvalidOperationException("downloadUrl em falta no manifest de update.");
        }

        string tempDir = Path.Combine(Path.GetTempPath(), "EvraTec", "updates");
        Directory.CreateDirectory(tempDir);
        string fileName = GuessFileName(manifest.DownloadUrl);
        // The file keeps the URL's own name so that its extension later decides how LaunchUpdater
        // starts it.
        string setupPath = Path.Combine(tempDir, fileName);

        progress.Report(new SetupProgress("A descarregar atualização do launcher...", 5));

        Progress<(long received, long? total)> downloadProgress = new(p =>
        {
            // The download fills the 5–90 range: with 30 MB of 60 received, 30*85/60 = 42, giving
            // 47; an unknown total holds the bar at 20.
            int pct = p.total is > 0
                ? 5 + (int)(p.received * 85 / p.total.Value)
                : 20;
            string msg = p.total is > 0
                ? $"A descarregar update... {FormatBytes(p.received)} / {FormatBytes(p.total.Value)}"
                : $"A descarregar update... {FormatBytes(p.received)}";
            progress.Report(new SetupProgress(msg, Math.Min(pct, 90)));
        });

        await _downloads.DownloadFileAsync(manifest.DownloadUrl, setupPath, downloadProgress, cancellationToken);

        if (!string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            progress.Report(new SetupProgress("A verificar integridade do update...", 92));
            string actualSha256 = await ComputeSha256Async(setupPath, cancellationToken);
            // ToHexString produces uppercase hex, hence the case-insensitive comparison; on a
            // mismatch the downloaded file stays in the temp folder.
            if (!actualSha256.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Hash SHA256 do update não coincide. Update cancelado.");
            }
        }

        progress.Report(new SetupProgress("A iniciar o instalador da nova versão...", 98));
        LaunchUpdater(setupPath);
    }

    private static void LaunchUpdater(string setupPath)
    {
        // Only .exe files get the silent-install switches; any other file is opened by the shell
        // with its associated program, which UseShellExecute makes possible.
        ProcessStartInfo startInfo = new()
        {
            FileName = setupPath,
            Arguments = Path.GetExtension(setupPath).Equals(".exe", StringComparison.OrdinalIgnoreCase)
                ? "/SILENT /CLOSEAPPLICATIONS /NORESTART"
                : "",
            UseShellExecute = true
        };

        Process? process = Process.Start(startInfo);
        if (process is null)
        {
            throw new InvalidOperationException("Não foi possível iniciar o instalador de update.");
        }
    }

    /// <summary>
    /// Adds the version as a current query parameter, using &amp; when the URL already has a query:
    /// a base ending in version.php becomes version.php?current=1.4.2.
    /// </summary>
    private static string BuildCheckUrl(string baseUrl, Version local)
    {
        string separator = baseUrl.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        return baseUrl + separator + "current=" + Uri.EscapeDataString(local.ToString());
    }

    /// <summary>
    /// Cuts build metadata before the prerelease tag: "2.1.0-beta+build5" loses "+build5" and then
    /// "-beta", leaving "2.1.0".
    /// </summary>
    private static string NormalizeVersion(string version)
    {
        string normalized = version.Trim();
        int buildMetadata = normalized.IndexOf('+');
        if (buildMetadata >= 0)
        {
            normalized = normalized[..buildMetadata];
        }

        int prerelease = normalized.IndexOf('-');
        if (prerelease >= 0)
        {
            normalized = normalized[..prerelease];
        }

        return normalized;
    }

    /// <summary>
    /// Takes the last segment of the URL path, which excludes any query string, so a path ending in
    /// /dl/Setup.exe?x=1 gives Setup.exe; relative or malformed URLs and paths ending in a slash
    /// fall back to EvraTecSetup.exe.
    /// </summary>
    private static string GuessFileName(string url)
    {
        try
        {
            string name = Path.GetFileName(new Uri(url).AbsolutePath);
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
        }
        catch
        {
            // Ignorado: usar fallback seguro.
        }

        return "EvraTecSetup.exe";
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using FileStream stream = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    private static JsonSerializerOptions JsonOptions() => new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches GB, then prints up to two
    /// decimals in the current culture: 1536 gives 1.5 KB and 5,000,000 gives 4.77 MB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] sizes = ["B", "KB", "MB", "GB"];
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }

        return $"{len:0.##} {sizes[order]}";
    }
}
