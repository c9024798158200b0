/*
 * Reads the list of registered databases and finds installed platform executables under the
 * program folders. Discover locates the list file, ReadList decodes it, and Parse turns each
 * bracketed section's connection string into an entry. Parse keeps only file, server or web
 * connections. Platforms returns qualifying executables, newest first. StartInfo combines one
 * entry, one platform, a bootstrap script and a family code into a launch command.
 */
using System.Text.RegularExpressions;

namespace Valdevel.Setup;

public record InfoBase(string Name, string File, string Server, string Reference, string Version, string Web = "", string Group = "")
{
    /// <summary>
    /// Uses the same priority as StartInfo: web address, then file path, then server and reference
    /// joined for display.
    /// </summary>
    public string Location => Web.Length > 0 ? Web : File.Length > 0 ? File : Server + " / " + Reference;
    public override string ToString() => Group.Length > 0 ? Group + " / " + Name : Name;
}

public record Platform(string Path, Version? Version)
{
    /// <summary>
    /// Bitness is judged only by an "(x86)" segment in the path; a null Version leaves just the
    /// bitness label.
    /// </summary>
    public override string ToString() =>
        Version?.ToString() + (Path.Contains("(x86)") ? " · 32 бит" : " · 64 бит");
}

public static class OneC
{
    public static List<InfoBase> Parse(string text)
    {
        var result = new List<InfoBase>();
        string name = "";
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Adds the current section's entry if it is valid. It runs at each new header and once
        // after the last line, so the final section is not lost.
        void Flush()
        {
            if (!values.TryGetValue("Connect", out string? connect)) return;
            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Extracts key="value" pairs separated by semicolons. A value that is unquoted or
            // contains a quote does not match and is dropped. Example: File="D:\Shop"; yields File
            // → D:\Shop.
            foreach (Match m in Regex.Matches(connect, "(?:^|;)\\s*([A-Za-z]+)\\s*=\\s*\"([^\"]*)\"\\s*(?=;|$)"))
                parts[m.Groups[1].Value] = m.Groups[2].Value;
            string Get(string key) => parts.GetValueOrDefault(key, "");
            string file = Get("File"), server = Get("Srvr"), reference = Get("Ref"), web = Get("ws");
            string folder = values.GetValueOrDefault("Folder", "").Trim('/', '\\');
            // Skips sections with no name, or whose name or connection parts contain control
            // characters.
            if (name.Length == 0 || new[] { name, file, server, reference }.Any(value => value.Any(char.IsControl))) return;
            // Accepts a file with no server or reference, or a server plus reference with no file.
            // Mixtures fall through to the web check, which also rejects them.
            if ((file.Length > 0 && server.Length == 0 && reference.Length == 0) ||
                (file.Length == 0 && server.Length > 0 && reference.Length > 0))
            {
                result.Add(new(name, file, server, reference, values.GetValueOrDefault("Version", ""), "", folder));
                return;
            }
            // A web entry must have no other parts and an absolute http or https address without
            // credentials, query or fragment; the normalized AbsoluteUri is stored.
            if (file.Length == 0 && server.Length == 0 && reference.Length == 0 &&
                Uri.TryCreate(web, UriKind.Absolute, out Uri? uri) &&
                uri.Scheme is "http" or "https" && uri.UserInfo.Length == 0 &&
                uri.Query.Length == 0 && uri.Fragment.Length == 0)
                result.Add(new(name, "", "", "", values.GetValueOrDefault("Version", ""), uri.AbsoluteUri, folder));
        }
        foreach (string item in text.Split('\n'))
        {
            // The byte-order mark is stripped because ReadList's decoding keeps it as a character
            // at the start of the first line.
            string line = item.Trim().TrimStart('\uFEFF');
            if (line.StartsWith('[') && line.EndsWith(']'))
            { Flush(); name = line[1..^1]; values.Clear(); }
            else if (line.IndexOf('=') is > 0 and var i)
                values[line[..i].Trim()] = line[(i + 1)..].Trim();
        }
        Flush(); return result;
    }
    public static string ReadList(string file)
    {
        byte[] bytes = File.ReadAllBytes(file);
        // A UTF-16LE byte-order mark selects UTF-16. Anything else is decoded as UTF-8, which
        // throws on invalid bytes instead of substituting characters.
        return bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE
            ? System.Text.Encoding.Unicode.GetString(bytes)
            : new System.Text.UTF8Encoding(false, true).GetString(bytes);
    }
    public static List<InfoBase> Discover()
    {
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "1C", "1CEStart", "ibases.v8i");
        return File.Exists(file) ? Parse(ReadList(file)) : [];
    }

    public static List<Platform> Platforms()
    {
        List<Platform> result = [];
        // Distinct prevents scanning one root twice when both special folders resolve to the same
        // path.
        foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }.Distinct())
            foreach (string bits in new[] { "1cv8", "1cv8_x86", "1cv8_x64" })
            {
                string directory = Path.Combine(root, bits);
                if (!Directory.Exists(directory)) continue;
                foreach (string child in Directory.EnumerateDirectories(directory))
                    if (Version.TryParse(Path.GetFileName(child), out Version? version))
                    {
                        string file = Path.Combine(child, "bin", "1cv8.exe");
                        if (File.Exists(file) && version >= new Version(8, 3, 16)) result.Add(new(file, version));
                    }
            }
        // Sorts newest first; DistinctBy keeps the first occurrence of each path.
        return result.OrderByDescending(x => x.Version).DistinctBy(x => x.Path).ToList();
    }

    public static System.Diagnostics.ProcessStartInfo StartInfo(
        InfoBase database, Platform platform, string bootstrap, string family)
    {
        // The family must be one of five fixed codes; it reaches the script through the /C
        // parameter.
        if (!new[] { "auto", "retail", "ut", "unf", "assets" }.Contains(family))
            throw new ArgumentException("Неизвестная конфигурация");
        if (!File.Exists(platform.Path) || !File.Exists(bootstrap))
            throw new IOException("Не найдены файлы установки");
        if (!Path.GetFileName(platform.Path).Equals("1cv8.exe", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Выберите 1cv8.exe");
        // ArgumentList passes each item as a separate argument, so the runtime quotes paths that
        // contain spaces. The mode follows Location's priority, so server srv with reference shop
        // becomes /S srv\shop.
        var info = new System.Diagnostics.ProcessStartInfo(platform.Path)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(platform.Path)!,
            ArgumentList =
            {
                "ENTERPRISE", database.Web.Length > 0 ? "/WS" : database.File.Length > 0 ? "/F" : "/S",
                database.Web.Length > 0 ? database.Web :
                    database.File.Length > 0 ? database.File : database.Server + "\\" + database.Reference,
                "/Execute", Path.GetFullPath(bootstrap), "/C", "VALDEVEL_SETUP|" + family,
            },
        };
        // On net48 the list only fills Arguments with Windows quoting; Mono on Unix splits Arguments
        // by shell rules, so there each item is single-quoted to reach the process whole.
        if (Environment.OSVersion.Platform == PlatformID.Unix)
            info.Arguments = string.Join(" ", info.ArgumentList.Select(x => "'" + x.Replace("'", "'\\''") + "'"));
        return info;
    }
}
