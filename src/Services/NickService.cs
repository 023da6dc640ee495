/*
 * Reads and writes the player nickname kept in the client's XML core configuration, whose location
 * comes from the shared LauncherConfig. IsValidNick gates SetNick, which loads or recreates the
 * document, makes sure the mainconfig/settings/nick chain exists and rewrites the file. ReadNick
 * is lenient and reports every problem as null.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using EvraTec.Config;

namespace EvraTec.Services;

/// <summary>
/// Lê e grava o nick no coreconfig.xml do MTA (nó settings/nick).
/// </summary>
public sealed class NickService
{
    private readonly LauncherConfig _config;

    public NickService(LauncherConfig config)
    {
        _config = config;
    }

    public static bool IsValidNick(string nick)
    {
        if (string.IsNullOrWhiteSpace(nick)) return false;
        // Accepts 1 to 22 characters. The pattern's first branch covers lengths 2 to 22 with a
        // non-whitespace first and last character, and the second covers a single non-whitespace
        // character. So "a b" passes but " ab" fails, and because . does not match a newline, an
        // inner line break is rejected too.
        if (nick.Length < 1 || nick.Length > 22) return false;
        // filtro básico: sem espaços nas pontas
        return Regex.IsMatch(nick, @"^[^\s\r\n\t].{0,20}[^\s\r\n\t]$|^[^\s\r\n\t]$");
    }

    public string? ReadNick()
    {
        string path = _config.CoreConfigPath;
        if (!File.Exists(path)) return null;

        // A file that fails to load, an absent settings or nick node and a blank value all come
        // back as null; a non-blank value is returned untrimmed.
        try
        {
            XDocument doc = XDocument.Load(path);
            XElement? root = doc.Root;
            XElement? settings = root?.Element("settings");
            XElement? nick = settings?.Element("nick");
            return string.IsNullOrWhiteSpace(nick?.Value) ? null : nick!.Value;
        }
        catch
        {
            return null;
        }
    }

    public void SetNick(string nick)
    {
        if (!IsValidNick(nick))
        {
            throw new ArgumentException("Nickname inválido.");
        }

        string path = _config.CoreConfigPath;
        // The config folder is created first so the write at the end succeeds even when the client
        // has never produced this file.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        XDocument doc;
        if (File.Exists(path))
        {
            try
            {
                doc = XDocument.Load(path);
            }
            catch
            {
                // A file that cannot be parsed is replaced by a fresh mainconfig document, so any
                // other settings it held are lost when it is written back.
                doc = new XDocument(new XElement("mainconfig"));
            }
        }
        else
        {
            doc = new XDocument(new XElement("mainconfig"));
        }

        XElement root = doc.Root ?? new XElement("mainconfig");
        if (doc.Root is null)
        {
            doc.Add(root);
        }

        // Existing settings and nick nodes are reused so their sibling elements survive; only the
        // missing links of the chain are added.
        XElement settings = root.Element("settings") ?? new XElement("settings");
        if (root.Element("settings") is null)
        {
            root.Add(settings);
        }

        XElement? nickElement = settings.Element("nick");
        if (nickElement is null)
        {
            settings.Add(new XElement("nick", nick));
        }
        else
        {
            nickElement.Value = nick;
        }

        // Escreve juntando um cabeçalho de declaração UTF-8 (sem BOM).
        const string xmlDeclaration = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n";
        // XDocument.ToString leaves out the XML declaration, which is why it is prepended by hand.
        string xml = xmlDeclaration + doc.ToString();
        File.WriteAllText(path, xml, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }
}
