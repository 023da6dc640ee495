using System.Xml.Linq;
using EvraTec.Config;
using EvraTec.Services;

namespace EvraTec.Tests;

public sealed class NickServiceTests : IDisposable
{
    private readonly string _mtaDir = Directory.CreateTempSubdirectory("evratec-mta-").FullName;

    private string CoreConfigPath => Path.Combine(_mtaDir, "mta", "config", "coreconfig.xml");

    private NickService Service() => new(new LauncherConfig { MtaInstallPath = _mtaDir });

    [Fact]
    public void SetNickCreatesCoreConfigAndReadNickReadsItBack()
    {
        Service().SetNick("Joao_Silva");
        Assert.True(File.Exists(CoreConfigPath));
        Assert.Equal("Joao_Silva", Service().ReadNick());
    }

    [Fact]
    public void SetNickKeepsOtherSettingsAndReplacesNick()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CoreConfigPath)!);
        File.WriteAllText(CoreConfigPath, "<mainconfig><settings><nick>Antigo</nick><fps_limit>60</fps_limit></settings></mainconfig>");
        Service().SetNick("Novo");
        XElement settings = XDocument.Load(CoreConfigPath).Root!.Element("settings")!;
        Assert.Equal("60", settings.Element("fps_limit")!.Value);
        Assert.Equal("Novo", settings.Element("nick")!.Value);
    }

    [Theory]
    [InlineData("", false)]
    [InlineData(" Nick", false)]
    [InlineData("Nick ", false)]
    [InlineData("A", true)]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaa", true)]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaa", false)]
    public void IsValidNickRulesAndSetNickRefusesInvalid(string nick, bool valid)
    {
        Assert.Equal(valid, NickService.IsValidNick(nick));
        if (!valid)
        {
            Assert.Throws<ArgumentException>(() => Service().SetNick(nick));
        }
    }

    [Fact]
    public void ReadNickGivesNullWhenMissingEmptyOrCorrupt()
    {
        Assert.Null(Service().ReadNick());
        Directory.CreateDirectory(Path.GetDirectoryName(CoreConfigPath)!);
        File.WriteAllText(CoreConfigPath, "<mainconfig><settings><nick></nick></settings></mainconfig>");
        Assert.Null(Service().ReadNick());
        File.WriteAllText(CoreConfigPath, "<mainconfig><settings><nick>");
        Assert.Null(Service().ReadNick());
    }

    public void Dispose() => Directory.Delete(_mtaDir, true);
}
