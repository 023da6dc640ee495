using EvraTec.Config;

namespace EvraTec.Tests;

[Collection("appsettings")]
public sealed class LauncherConfigTests : IDisposable
{
    [Fact]
    public void SaveThenLoadGivesBackValuesAndNamesAreCaseInsensitive()
    {
        new LauncherConfig { ServerName = "Teste RP", MtaInstallPath = "/jogos/mta" }.Save();
        LauncherConfig loaded = LauncherConfig.Load();
        Assert.Equal("Teste RP", loaded.ServerName);
        Assert.Equal("/jogos/mta", loaded.MtaInstallPath);

        File.WriteAllText(LauncherConfig.ConfigFilePath, """{ "updatecheckurl": "" }""");
        Assert.Equal("", LauncherConfig.Load().UpdateCheckUrl);
    }

    [Fact]
    public void LoadWithoutFileGivesDefaults()
    {
        File.Delete(LauncherConfig.ConfigFilePath);
        Assert.Equal(new LauncherConfig().UpdateCheckUrl, LauncherConfig.Load().UpdateCheckUrl);
    }

    public void Dispose() => File.Delete(LauncherConfig.ConfigFilePath);
}
