using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using EvraTec.Config;
using EvraTec.Services;

namespace EvraTec.Tests;

public sealed class UpdateServiceTests
{
    private static UpdateService Service(string url) => new(new LauncherConfig { UpdateCheckUrl = url }, new DownloadService());

    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public async Task CheckFindsNewerVersionAndSendsLocalVersion()
    {
        using TestServer server = new(new() { ["/version.php"] = Bytes("""{ "version": "99.0.0", "changelog": "Novidades" }""") });
        UpdateCheckResult result = await Service(server.BaseUrl + "version.php").CheckAsync(CancellationToken.None);
        Assert.True(result.UpdateAvailable);
        Assert.False(result.Mandatory);
        Assert.Equal("Novidades", result.Manifest!.Changelog);
        Assert.Equal("/version.php?current=" + UpdateService.GetLocalVersion(), Assert.Single(server.Requests));
    }

    [Fact]
    public async Task CheckMakesUpdateMandatoryBelowMinVersion()
    {
        using TestServer server = new(new() { ["/version.php"] = Bytes("""{ "version": "0.1.0", "minVersion": "99.0.0" }""") });
        UpdateCheckResult result = await Service(server.BaseUrl + "version.php").CheckAsync(CancellationToken.None);
        Assert.True(result.UpdateAvailable);
        Assert.True(result.Mandatory);
    }

    [Theory]
    [InlineData("versao-invalida.php")]
    [InlineData("inexistente.php")]
    public async Task CheckReportsInvalidVersionAndHttpErrors(string path)
    {
        using TestServer server = new(new() { ["/versao-invalida.php"] = Bytes("""{ "version": "abc" }""") });
        UpdateCheckResult result = await Service(server.BaseUrl + path).CheckAsync(CancellationToken.None);
        Assert.False(result.UpdateAvailable);
        Assert.NotNull(result.Error);
    }

    [Fact]
    public async Task CheckWithEmptyUrlIsDisabledWithoutError()
    {
        UpdateCheckResult result = await Service("").CheckAsync(CancellationToken.None);
        Assert.False(result.UpdateAvailable);
        Assert.Null(result.Error);
    }

    [Fact]
    public async Task ApplyDownloadsVerifiesAndStartsSetup()
    {
        (TestServer server, UpdateManifest manifest, string marker) = ServeSetup();
        using (server)
        {
            ConcurrentQueue<SetupProgress> reports = new();
            manifest.Sha256 = manifest.Sha256!.ToLowerInvariant();
            await Service("").ApplyAsync(manifest, new Progress<SetupProgress>(reports.Enqueue), CancellationToken.None);
            for (int i = 0; i < 100 && !File.Exists(marker); i++)
            {
                await Task.Delay(100);
            }

            Assert.True(File.Exists(marker));
            Assert.Contains(reports, r => r.Message.StartsWith("A descarregar update...") && r.Percent == 90);
            File.Delete(marker);
        }
    }

    [Fact]
    public async Task ApplyRefusesWrongHashAndMissingDownloadUrl()
    {
        (TestServer server, UpdateManifest manifest, string marker) = ServeSetup();
        using (server)
        {
            manifest.Sha256 = new string('0', 64);
            await Assert.ThrowsAsync<InvalidOperationException>(() => Service("").ApplyAsync(manifest, new Progress<SetupProgress>(), CancellationToken.None));
            await Task.Delay(1000);
            Assert.False(File.Exists(marker));
        }

        await Assert.ThrowsAsync<InvalidOperationException>(() => Service("").ApplyAsync(new UpdateManifest(), new Progress<SetupProgress>(), CancellationToken.None));
    }

    /// <summary>Serve um setup que cria um ficheiro marcador e põe stubs/ (com o xdg-open substituto) à frente no PATH.</summary>
    private static (TestServer Server, UpdateManifest Manifest, string Marker) ServeSetup()
    {
        string marker = Path.Combine(Path.GetTempPath(), $"evratec-setup-{Guid.NewGuid():N}");
        byte[] setup = Bytes($"echo executado > '{marker}'\n");
        string name = $"setup-{Guid.NewGuid():N}.sh";
        TestServer server = new(new() { ["/" + name] = setup });

        DirectoryInfo dir = new(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "xdg-open")))
        {
            dir = dir.Parent!;
        }

        string stubs = Path.Combine(dir.FullName, "stubs");
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(stubs + ":"))
        {
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
        }

        UpdateManifest manifest = new() { DownloadUrl = server.BaseUrl + name, Sha256 = Convert.ToHexString(SHA256.HashData(setup)) };
        return (server, manifest, marker);
    }
}
