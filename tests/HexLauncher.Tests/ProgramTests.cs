/*
 * Tests the parts of Program and Dependency that run without WPF: version parsing, the update
 * check, reading the installed version from version.txt and zip extraction. xUnit builds a new
 * instance for each test, so each test gets its own random temporary directory, created in the
 * constructor and deleted recursively in Dispose. The Flash dependency installs into a "flash"
 * subdirectory that tests create only when they need it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;

namespace HexLauncher.Tests;

/// <summary>
/// The logic of a program's page that runs without WPF: versions, the installed version and extraction.
/// </summary>
public class ProgramTests : IDisposable {
    /// <summary>
    /// A random name under the temp path keeps runs and tests from sharing files.
    /// </summary>
    readonly string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly Dependency flash;

    public ProgramTests() {
        Directory.CreateDirectory(directory);
        // Made as MainWindow makes the Flash player, installed into a directory of the test's own.
        flash = new Dependency("Flashplayer", "flash", true, null, "flashplayer_27_sa.exe", null, "", Path.Combine(directory, "flash"));
    }

    public void Dispose() {
        Directory.Delete(directory, true);
    }

    [Fact]
    public void ParseVersionTakesFourNumbersOnly() {
        // Only exactly four dot-separated integers parse; three parts, five parts or a non-numeric
        // part each give null.
        Assert.Equal(new[] { 1, 2, 30, 4 }, Program.ParseVersion("1.2.30.4"));
        Assert.Null(Program.ParseVersion("1.2.3"));
        Assert.Null(Program.ParseVersion("1.2.3.4.5"));
        Assert.Null(Program.ParseVersion("1.2.beta.4"));
    }

    [Fact]
    public async Task UpdateAvailableComparesClientWithServerVersion() {
        Assert.False(await flash.UpdateAvailableAsync(false));
        flash.serverVersion = Program.ParseVersion("1.0.0.0");
        Assert.True(await flash.UpdateAvailableAsync(false));
        flash.clientVersion = Program.ParseVersion("1.0.0.0");
        Assert.False(await flash.UpdateAvailableAsync(false));
        flash.serverVersion = Program.ParseVersion("1.0.2.0");
        Assert.True(await flash.UpdateAvailableAsync(false));
        flash.serverVersion = null;
        Assert.False(await flash.UpdateAvailableAsync(false));
    }

    [Fact]
    public async Task ClientVersionIsReadFromVersionFile() {
        // The install directory does not exist yet, so there is no version.
        Assert.Null(await flash.GetClientVersionAsync());
        Directory.CreateDirectory(flash.directory);
        // GetVersionString writes the form ParseVersion reads, so {27, 0, 0, 159} round-trips.
        File.WriteAllText(flash.directory + "/version.txt", Program.GetVersionString(new[] { 27, 0, 0, 159 }));
        Assert.Equal(new[] { 27, 0, 0, 159 }, await flash.GetClientVersionAsync());
        // An install without a server version writes "N/A", which counts as not installed.
        File.WriteAllText(flash.directory + "/version.txt", Program.GetVersionString(null));
        Assert.Null(await flash.GetClientVersionAsync());
    }

    [Fact]
    public void ExtractToDirectoryKeepsEntriesInsideDestination() {
        string zipFile = Path.Combine(directory, "flash.zip");
        using (ZipArchive archive = ZipFile.Open(zipFile, ZipArchiveMode.Create)) {
            archive.CreateEntry("data/");
            using (StreamWriter streamWriter = new(archive.CreateEntry("data/levels/level1.txt").Open())) {
                streamWriter.Write("level 1");
            }
        }
        Assert.True(flash.ExtractToDirectory(zipFile, flash.directory));
        Assert.True(flash.ExtractToDirectory(zipFile, flash.directory)); // an update overwrites the installed files
        Assert.Equal("level 1", File.ReadAllText(Path.Combine(flash.directory, "data", "levels", "level1.txt")));

        string escapingZipFile = Path.Combine(directory, "escaping.zip");
        using (ZipArchive archive = ZipFile.Open(escapingZipFile, ZipArchiveMode.Create)) {
            // "../outside.txt" resolves to the test directory, one level above flash.directory.
            archive.CreateEntry("../outside.txt");
        }
        Assert.False(flash.ExtractToDirectory(escapingZipFile, flash.directory));
        Assert.False(File.Exists(Path.Combine(directory, "outside.txt")));
    }
}
