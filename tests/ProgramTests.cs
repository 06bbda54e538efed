/*
 * Runs the built program as a separate process and checks its exit code, output files and log for
 * the find, install and remove commands. Static fields find the repository root and read the
 * resource manifest once. Each test builds a small layout of games, user folders and an emulator
 * data folder inside its own temporary folder, then calls the program through Find or Cli. The
 * constructor creates the home folder and Dispose deletes the whole temporary tree, so no test
 * sees another's files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// Each test starts the built Program.exe under mono with HOME and USERPROFILE in a temporary
// folder, so the emulator's data folder is HOME/PCSX2 and nothing of the machine's is touched.
public class ProgramTests : IDisposable
{
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    static readonly string Sample = Path.Combine(Root, "sample", "sample.iso");
    /// <summary>
    /// Keeps only lines that contain '=' and do not start with '#'. The key is the text before the
    /// first '=' and the value is everything after it, so "out=a=b.iso" gives key "out" and value
    /// "a=b.iso". When a key repeats, the first line wins.
    /// </summary>
    static readonly Dictionary<string, string> Manifest = File.ReadAllLines(Path.Combine(Root, "src", "res", "manifest.txt"))
        .Where(l => l.Contains('=') && !l.StartsWith("#")).GroupBy(l => l.Split('=')[0])
        .ToDictionary(g => g.Key, g => g.First().Substring(g.Key.Length + 1));
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh folder.
    /// </summary>
    readonly string tmp = Directory.CreateTempSubdirectory("ps2test").FullName;
    string Home => Path.Combine(tmp, "home");
    string User => Path.Combine(tmp, "user");
    string Data => Path.Combine(Home, "PCSX2");
    /// <summary>
    /// With serial S and crc C, GameFile("cheats", ".pnach") gives Data/cheats/S_C.pnach.
    /// </summary>
    string GameFile(string dir, string ext) => Path.Combine(Data, dir, Manifest["serial"] + "_" + Manifest["crc"] + ext);

    public ProgramTests() { Directory.CreateDirectory(Home); }
    public void Dispose() { Directory.Delete(tmp, true); }

    /// <summary>
    /// Climbs from the test binary folder until it reaches the folder holding src/Program.csproj.
    /// If no parent has it, GetDirectoryName returns null at the filesystem root and Path.Combine
    /// throws.
    /// </summary>
    static string FindRoot(string d) => File.Exists(Path.Combine(d, "src", "Program.csproj")) ? d : FindRoot(Path.GetDirectoryName(d));
    /// <summary>
    /// Produces lowercase hex so it can be compared with hex taken from the patch bytes.
    /// </summary>
    static string Md5(byte[] b) => Convert.ToHexString(MD5.HashData(b)).ToLowerInvariant();

    string CopySample(string dir, string name = "game.iso")
    {
        Directory.CreateDirectory(dir);
        string f = Path.Combine(dir, name);
        File.Copy(Sample, f);
        return f;
    }

    int Run(params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(Root, "src", "bin", "Debug", "net48", "Program.exe"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = Home;
        psi.Environment["USERPROFILE"] = User;
        psi.Environment["MONO_IOMAP"] = "all";
        using var p = Process.Start(psi);
        // Fails the test after two minutes instead of hanging. The exit code is only read once the
        // process has exited.
        Assert.True(p.WaitForExit(120000), "Program.exe did not finish");
        return p.ExitCode;
    }

    string[] Find()
    {
        string outFile = Path.Combine(tmp, "found.txt");
        // The output file is read only after a zero exit, and each found path is on its own line.
        Assert.Equal(0, Run("--find", outFile));
        return File.ReadAllText(outFile).Split('\n');
    }

    (int code, string log) Cli(string verb, string iso)
    {
        string logFile = Path.Combine(tmp, verb + ".log");
        // The log path is the last argument. The log is read whatever the exit code, so failure
        // tests can check its text.
        int code = Run("--cli", verb, iso, logFile);
        return (code, File.ReadAllText(logFile).Trim());
    }

    [Fact]
    public void FindSearchesTheEmulatorsGameFoldersFirst()
    {
        string games = Path.Combine(tmp, "games");
        string copy = CopySample(Path.Combine(games, "a", "b", "c"));
        // A zero-filled file with an .iso name sits in the same searched tree, but the test
        // expects the real copy, which is deeper, to be reported first.
        File.WriteAllBytes(Path.Combine(games, "a", "decoy.iso"), new byte[4096]);
        // This Downloads copy must lose to the copy in the folder listed by RecursivePaths.
        CopySample(Path.Combine(User, "Downloads"));
        Directory.CreateDirectory(Path.Combine(Data, "inis"));
        File.WriteAllText(Path.Combine(Data, "inis", "PCSX2.ini"), "[GameList]\nRecursivePaths = " + games + "\n");

        var lines = Find();
        Assert.Equal(copy, lines[0]);
        // The second line of the output is the emulator data folder.
        Assert.Equal(Data, lines[1]);
    }

    [Fact]
    public void FindFallsBackToTheUserFoldersAndSkipsTheTranslatedCopy()
    {
        // A file carrying the translated output's name must be skipped, so the Desktop copy is
        // expected.
        CopySample(Path.Combine(User, "Downloads"), Manifest["out"]);
        string copy = CopySample(Path.Combine(User, "Desktop"));

        Assert.Equal(copy, Find()[0]);
    }

    [Fact]
    public void InstallThenRemoveKeepsTheUsersOwnFiles()
    {
        string iso = CopySample(Path.Combine(tmp, "games"));
        string outIso = Path.Combine(tmp, "games", Manifest["out"]);
        string ini = GameFile("gamesettings", ".ini"), pnach = GameFile("cheats", ".pnach");
        Directory.CreateDirectory(Path.GetDirectoryName(ini));
        Directory.CreateDirectory(Path.GetDirectoryName(pnach));
        string userIni = "[EmuCore]\nEnableCheats = false\n", userPnach = "// my own codes\n";
        File.WriteAllText(ini, userIni);
        File.WriteAllText(pnach, userPnach);
        byte[] patch = File.ReadAllBytes(Path.Combine(Root, "src", "res", "game.patch"));
        string unlock = File.ReadAllText(Path.Combine(Root, "src", "res", "unlock.pnach"));

        // The second install finds the translated copy ready and must not back up the pack's files.
        for (int i = 0; i < 2; i++)
        {
            var (code, log) = Cli("install", iso);
            Assert.Equal(0, code);
            Assert.EndsWith("OK", log);
        }
        // The expected MD5 of the output is the 16 bytes at offset 24 of the patch file, written
        // as hex.
        Assert.Equal(Convert.ToHexString(patch, 24, 16).ToLowerInvariant(), Md5(File.ReadAllBytes(outIso)));
        Assert.Equal(Md5(File.ReadAllBytes(Sample)), Md5(File.ReadAllBytes(iso)));
        Assert.False(File.Exists(outIso + ".tmp"));
        string written = File.ReadAllText(ini);
        Assert.Contains("; Salim Rawi Arabic pack", written);
        Assert.Contains("upscale_multiplier = " + Manifest["upscale"], written);
        // The Enable value is the first bracketed header in unlock.pnach with its brackets
        // removed. Carriage returns are stripped so that line endings do not matter.
        Assert.Contains("[Cheats]\nEnable = " + unlock.Split('\n').First(l => l.StartsWith("[")).Trim('[', ']'), written.Replace("\r", ""));
        Assert.Equal(unlock, File.ReadAllText(pnach));
        // The user's own files are kept under the same name with an .arabic_orig suffix.
        Assert.Equal(userIni, File.ReadAllText(ini + ".arabic_orig"));
        Assert.Equal(userPnach, File.ReadAllText(pnach + ".arabic_orig"));

        var (rcode, rlog) = Cli("remove", iso);
        Assert.Equal(0, rcode);
        Assert.EndsWith("OK", rlog);
        Assert.False(File.Exists(outIso));
        Assert.Equal(userIni, File.ReadAllText(ini));
        Assert.Equal(userPnach, File.ReadAllText(pnach));
        // Removal restores the originals and deletes the backups.
        Assert.False(File.Exists(ini + ".arabic_orig") || File.Exists(pnach + ".arabic_orig"));
    }

    [Fact]
    public void InstallRefusesAnImageThatIsNotTheOriginal()
    {
        // Same size and serial as the sample, but one byte of its text changed.
        string iso = CopySample(Path.Combine(tmp, "games"));
        byte[] b = File.ReadAllBytes(iso);
        int at = Encoding.ASCII.GetString(b).IndexOf("Welcome");
        b[at] = (byte)'w';
        File.WriteAllBytes(iso, b);
        string outIso = Path.Combine(tmp, "games", Manifest["out"]);

        var (code, log) = Cli("install", iso);
        Assert.Equal(1, code);
        Assert.Contains("\nERR ", log);
        Assert.EndsWith("FAILED", log);
        // A failed install must leave neither the output nor its .tmp file.
        Assert.False(File.Exists(outIso) || File.Exists(outIso + ".tmp"));

        // A path that does not exist also gives exit code 1, and its log starts directly with ERR.
        var (missing, mlog) = Cli("install", Path.Combine(tmp, "nothing.iso"));
        Assert.Equal(1, missing);
        Assert.StartsWith("ERR ", mlog);
    }
}
