using Valdevel.Setup;
using Xunit;

namespace Valdevel.Tests;

public class SetupJobs
{
    [Fact]
    public void VerifySelfCheckWritesItsPicturesAndResult()
    {
        var dir = Repo.Temp();
        Assert.Equal(0, Repo.Run("VALDEVEL.Setup.exe", "--verify", dir));
        Assert.Contains("OK", File.ReadAllText(Path.Combine(dir, "result.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "installer-960.png")));
    }

    [Fact]
    public void FindsTheStandInPlatformAndSampleBasesAndLaunchesWithEachArgumentWhole()
    {
        // Laid out as stubs/with-1c.sh does: Mono maps ProgramFiles to "" (the current folder)
        // and ApplicationData to XDG_CONFIG_HOME.
        var dir = Repo.Temp();
        var bin = Directory.CreateDirectory(Path.Combine(dir, "1cv8", "8.3.24.1000", "bin")).FullName;
        File.Copy(Path.Combine(Repo.Stubs, "1cv8.exe"), Path.Combine(bin, "1cv8.exe"));
        Directory.CreateDirectory(Path.Combine(dir, "1cv8", "8.3.10.1"));
        var lists = Directory.CreateDirectory(Path.Combine(dir, "config", "1C", "1CEStart")).FullName;
        File.Copy(Path.Combine(Repo.Stubs, "ibases.v8i"), Path.Combine(lists, "ibases.v8i"));
        var argsFile = Path.Combine(dir, "args.txt");
        var previous = Environment.CurrentDirectory;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "config"));
        Environment.SetEnvironmentVariable("ONEC_ARGS", argsFile);
        Environment.CurrentDirectory = dir;
        try
        {
            var platform = Assert.Single(OneC.Platforms());
            Assert.Equal(new Version(8, 3, 24, 1000), platform.Version);
            var bases = OneC.Discover();
            Assert.Equal(new[] { "Магазин (пример)", "Склад на сервере", "Облако" }, bases.Select(b => b.Name));
            var epf = Path.Combine(Repo.Build, "Integration", "VALDEVEL_Install.epf");
            using (var process = System.Diagnostics.Process.Start(OneC.StartInfo(bases[1], platform, epf, "ut"))!) process.WaitForExit();
            Assert.Equal(new[] { "ENTERPRISE", "/S", "localhost\\shop", "/Execute", epf, "/C", "VALDEVEL_SETUP|ut" }, File.ReadAllLines(argsFile));
        }
        finally { Environment.CurrentDirectory = previous; }
    }
}

public class SetupRules
{
    [Fact]
    public void BaseListKeepsValidEntriesWithoutCredentials()
    {
        var list = OneC.Parse("[Смешанная]\nConnect=File=\"C:\\Base\";Srvr=\"srv\";\n[Сервер без базы]\nConnect=Srvr=\"srv\";\n" +
            "[Пароль в адресе]\nConnect=ws=\"https://user:pwd@example.test/\";\n[Файл]\nConnect=File=\"D:\\Shop\";Usr=\"admin\";Pwd=\"secret\";\n");
        var file = Assert.Single(list);
        Assert.Equal("D:\\Shop", file.File);
        Assert.DoesNotContain("secret", file.ToString());
    }

    [Fact]
    public void ListFileIsReadAsUtf16WithItsMarkAndAsStrictUtf8Otherwise()
    {
        var dir = Repo.Temp();
        var utf16 = Path.Combine(dir, "16.v8i");
        File.WriteAllText(utf16, "[База]\nConnect=File=\"/tmp/База\";\n", System.Text.Encoding.Unicode);
        Assert.Equal("/tmp/База", Assert.Single(OneC.Parse(OneC.ReadList(utf16))).File);
        var broken = Path.Combine(dir, "bad.v8i");
        File.WriteAllBytes(broken, new byte[] { 0x5B, 0xC3, 0x28, 0x5D });
        Assert.ThrowsAny<ArgumentException>(() => OneC.ReadList(broken));
    }

    [Fact]
    public void LaunchRefusesAnUnknownFamilyMissingFilesAndAnotherProgram()
    {
        var dir = Repo.Temp();
        var epf = Path.Combine(dir, "x.epf");
        var other = Path.Combine(dir, "1cv8c.exe");
        File.WriteAllText(epf, "");
        File.WriteAllText(other, "");
        var info = new InfoBase("База", "/tmp/База", "", "", "");
        Assert.Throws<ArgumentException>(() => OneC.StartInfo(info, new(Path.Combine(dir, "1cv8.exe"), null), epf, "auto /P x"));
        Assert.Throws<IOException>(() => OneC.StartInfo(info, new(Path.Combine(dir, "1cv8.exe"), null), epf, "auto"));
        Assert.Throws<ArgumentException>(() => OneC.StartInfo(info, new(other, null), epf, "auto"));
    }
}
