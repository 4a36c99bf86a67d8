/*
 * Runs the built updater dll in a child dotnet process and checks its effects and exit codes. In
 * the update test the manifest holds four lines: content folder, install folder, main program path
 * and the id of a process that has already exited. The test then checks that files were copied
 * over the install folder, that the manifest's folder was removed, and that the main program ran,
 * seen through a marker file its script writes. The other test expects exit codes 1, 2 and 3 for a
 * wrong argument, a missing manifest and a three-line manifest.
 */
using System.Diagnostics;

namespace EasyGeneratePaper.Tests.Updater;

/// <summary>
/// Runs the built updater the way SoftwareUpdateService starts it: <c>--manifest &lt;file&gt;</c>.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary folder,
    /// deleted in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("egp-updater-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    internal static int RunUpdater(params string[] args)
    {
        var updaterDll = Path.Combine(AppContext.BaseDirectory, "EasyGeneratePaper.Updater.dll");
        var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { UseShellExecute = false };
        startInfo.ArgumentList.Add(updaterDll);
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        using var process = Process.Start(startInfo)!;
        // The 60 s limit makes a hung updater fail the test instead of blocking it; the exit code
        // is returned for the caller to check.
        Assert.True(process.WaitForExit(60_000), "updater did not exit");
        return process.ExitCode;
    }

    /// <summary>A process id that no longer runs.</summary>
    internal static int ExitedProcessId()
    {
        // Starts the Unix "true" command and waits for it, so the id returned belongs to a process
        // that has finished.
        using var process = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        process.WaitForExit();
        return process.Id;
    }

    [Fact]
    public void Update_CopiesContentStartsMainProgramAndRemovesUpdateFolder()
    {
        // The content folder sits under Temp/Update, the manifest's own folder, so removing that
        // folder also removes the extracted files.
        var contentRoot = Path.Combine(_root, "Temp", "Update", "extract");
        var installDir = Path.Combine(_root, "install");
        var marker = Path.Combine(_root, "started.txt");
        Directory.CreateDirectory(Path.Combine(contentRoot, "Files", "pdfjs"));
        Directory.CreateDirectory(installDir);
        File.WriteAllText(Path.Combine(contentRoot, "Files", "pdfjs", "viewer.html"), "new viewer");
        File.WriteAllText(Path.Combine(contentRoot, "readme.txt"), "new version");
        // An older readme is placed in the install folder so the check below shows it was
        // overwritten, not just added.
        File.WriteAllText(Path.Combine(installDir, "readme.txt"), "old version");
        var mainProgram = Path.Combine(contentRoot, "app.sh");
        File.WriteAllText(mainProgram, $"#!/bin/sh\necho started > \"{marker}\"\n");
        // SetUnixFileMode works only on Unix-like systems; the execute bit lets the script run
        // once it is copied into the install folder.
        File.SetUnixFileMode(mainProgram, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var manifest = Path.Combine(_root, "Temp", "Update", "update.manifest");
        File.WriteAllLines(manifest, [contentRoot, installDir, Path.Combine(installDir, "app.sh"), ExitedProcessId().ToString()]);

        Assert.Equal(0, RunUpdater("--manifest", manifest));

        Assert.Equal("new version", File.ReadAllText(Path.Combine(installDir, "readme.txt")));
        Assert.Equal("new viewer", File.ReadAllText(Path.Combine(installDir, "Files", "pdfjs", "viewer.html")));
        Assert.False(Directory.Exists(Path.GetDirectoryName(manifest)));
        // The main program is started as its own process, so the marker may appear after the
        // updater exits; the loop polls every 100 ms for up to 30 s.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!File.Exists(marker) && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(100);
        }

        Assert.True(File.Exists(marker), "the main program was not started");
    }

    [Fact]
    public void BadArgumentsMissingAndShortManifest_ReturnTheirExitCodes()
    {
        Assert.Equal(1, RunUpdater("--wrong", "x"));
        Assert.Equal(2, RunUpdater("--manifest", Path.Combine(_root, "none.manifest")));
        var shortManifest = Path.Combine(_root, "short.manifest");
        // Three lines, one short of the four the update test writes, give exit code 3.
        File.WriteAllLines(shortManifest, [_root, _root, "app"]);
        Assert.Equal(3, RunUpdater("--manifest", shortManifest));
    }
}
