using System.Text.Json;
using EvraTec.Config;

namespace EvraTec.Tests;

[Collection("appsettings")]
public sealed class ProgramTests
{
    [Fact]
    public async Task NickCommandWritesCoreConfigAndRefusesInvalidNick()
    {
        string mtaDir = Directory.CreateTempSubdirectory("evratec-mta-").FullName;
        File.WriteAllText(LauncherConfig.ConfigFilePath, JsonSerializer.Serialize(new { MtaInstallPath = mtaDir, UpdateCheckUrl = "" }));
        try
        {
            Assert.Equal(0, await Program.Main(["nick", "Jogador"]));
            Assert.Contains("<nick>Jogador</nick>", File.ReadAllText(Path.Combine(mtaDir, "mta", "config", "coreconfig.xml")));
            Assert.Equal(1, await Program.Main(["nick", " Jogador"]));
        }
        finally
        {
            File.Delete(LauncherConfig.ConfigFilePath);
            Directory.Delete(mtaDir, true);
        }
    }
}
