/*
 * These xUnit tests run the built updater under mono in a fresh temporary folder that holds the
 * app, its config and the registry. Run points the config and registry environment variables into
 * that folder, puts the stubs folder first on PATH, and requires exit code 0 and the app's start
 * message in the output. The tests then check the files, registry values and processes the updater
 * leaves behind.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Xunit;

// Each test runs the built updater under mono, as its own process, in a temporary app folder.
// All in one class, so that they never run at once: the updater kills by process name.
public class UpdaterTests
{
    /// <summary>
    /// Goes four folders up from the test output folder to reach the repository root.
    /// </summary>
    static readonly string repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// Takes the name of the folder above the test output folder and uses it under src/bin, so the
    /// tests pick the updater build that matches it.
    /// </summary>
    static readonly string built = Path.Combine(repo, "src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48");
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty root.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory().FullName;
    string App => Path.Combine(root, "app");
    string Tmp => Path.Combine(root, "config/Sample Author/MicVolumeLock/tmp");
    /// <summary>
    /// Mono keeps each registry key as a folder with a values.xml file, which is read at the end of
    /// the first test.
    /// </summary>
    string Key => Path.Combine(root, "registry/LocalMachine/software/microsoft/windows/currentversion/uninstall/{9042f0fc-6083-482e-ab5c-00e536d53389}_is1");

    public UpdaterTests()
    {
        Directory.CreateDirectory(App);
        foreach (string exe in new[] { "MicVolumeLock_Updater.exe", "MicVolumeLock.exe" })
            File.Copy(Path.Combine(built, exe), Path.Combine(App, exe));
    }

    static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    string Run()
    {
        var start = new ProcessStartInfo("mono", Path.Combine(App, "MicVolumeLock_Updater.exe")) { RedirectStandardOutput = true };
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(root, "config");
        start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
        // Puts the stubs folder ahead of the inherited PATH, so programs found by name are looked
        // up there first.
        start.Environment["PATH"] = Path.Combine(repo, "stubs") + ":" + start.Environment["PATH"];
        using var updater = Process.Start(start);
        string output = updater.StandardOutput.ReadToEnd();
        updater.WaitForExit();
        Assert.Equal(0, updater.ExitCode);
        Assert.Contains("MicVolumeLock started", output);
        return output;
    }

    [Fact]
    public void UpdateMovesFilesDeletesListedOnesAndRecordsIt()
    {
        Write(Path.Combine(App, "a.txt"), "old a");
        Write(Path.Combine(Tmp, "a.txt"), "new a");
        Write(Path.Combine(Tmp, "sub/b.txt"), "new b");
        // Paths in the list are relative to the app folder and end in CRLF; both the listed file's
        // folder and the list itself must be gone afterwards.
        Write(Path.Combine(Tmp, "todelete"), "old/x.txt\r\n");
        Write(Path.Combine(App, "old/x.txt"), "old");
        // The key has to exist already; the last test shows that none is created when it is
        // missing.
        Directory.CreateDirectory(Key);

        string output = Run();

        Assert.Equal("new a", File.ReadAllText(Path.Combine(App, "a.txt")));
        Assert.Equal("new b", File.ReadAllText(Path.Combine(App, "sub/b.txt")));
        Assert.False(Directory.Exists(Path.Combine(App, "old")));
        Assert.False(File.Exists(Path.Combine(App, "todelete")));
        Assert.False(Directory.Exists(Tmp));
        var values = XDocument.Load(Path.Combine(Key, "values.xml")).Root.Elements().ToDictionary(v => v.Attribute("name").Value);
        long size = Directory.GetFiles(App, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        Assert.Equal("2.1.0", values["DisplayVersion"].Value);
        Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), values["InstallDate"].Value);
        // Size is whole KiB, rounded down by integer division: 5000 bytes of app files give 4.
        Assert.Equal((size / 1024).ToString(), values["EstimatedSize"].Value);
        Assert.Equal("int", values["EstimatedSize"].Attribute("type").Value);
        Assert.Contains("ie4uinit.exe -show", output);
    }

    [Fact]
    public void WithoutUpdateClosesTheAppAndOnlyRelaunchesIt()
    {
        var running = new[] { "MicVolumeLock", "nircmdc" }.Select(name =>
        {
            // Copies of sleep get the names that the updater kills by, so each must end within
            // five seconds.
            File.Copy("/bin/sleep", Path.Combine(root, name));
            return Process.Start(Path.Combine(root, name), "60");
        }).ToList();

        string output = Run();

        Assert.All(running, p => Assert.True(p.WaitForExit(5000)));
        Assert.DoesNotContain("ie4uinit", output);
    }

    [Fact]
    public void MissingOrOutsideListedFilesAreSkippedAndNoKeyIsMade()
    {
        Write(Path.Combine(root, "outside.txt"), "kept");
        Write(Path.Combine(Tmp, "a.txt"), "new a");
        // The list holds an absolute path outside the app, a path climbing out of it, a missing
        // file and a missing folder; the updater must skip each one and still exit 0.
        Write(Path.Combine(Tmp, "todelete"), Path.Combine(root, "outside.txt") + "\n../outside.txt\nnope.txt\ngone/nope.txt\n");

        Run();

        Assert.True(File.Exists(Path.Combine(root, "outside.txt")));
        Assert.True(File.Exists(Path.Combine(App, "a.txt")));
        Assert.False(Directory.Exists(Key));
    }
}
