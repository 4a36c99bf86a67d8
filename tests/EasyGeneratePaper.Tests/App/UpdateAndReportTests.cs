/*
 * Runs the software update check, download, extraction and updater hand-off, plus the login, error
 * and paper-export reports, through the real services against a separately started remote server
 * process. StartServer points the static RemoteServiceConfig.ServerBaseUrl at that process, and
 * Dispose puts back the value captured when the test instance was built. The update test follows
 * the data from the server's zip into an extracted folder, then into the manifest that
 * LaunchUpdater writes, and finally through the updater run that copies the files over an install
 * folder. The report test drives the services and view models as the user would, then polls the
 * server's listings with Posted until the matching post appears, since nothing returned to the
 * test signals when a report has been sent.
 */
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.DependencyInjection;
using EasyGeneratePaper.App.Services;
using EasyGeneratePaper.App.ViewModels;
using EasyGeneratePaper.Common;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using EasyGeneratePaper.Tests.Ocr;
using EasyGeneratePaper.Tests.Updater;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace EasyGeneratePaper.Tests.App;

/// <summary>
/// The software update and the three reports against stubs/RemoteServer, with
/// RemoteServiceConfig.ServerBaseUrl (static) pointing at it: hence the one "App" collection.
/// </summary>
[Collection("App")]
public sealed class UpdateAndReportTests : IDisposable
{
    /// <summary>
    /// Sent to the server as its user guide URL; the same-version test checks that this exact value
    /// comes back in the update info.
    /// </summary>
    private const string Guide = "https://guide.example/egp";
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes with all its
    /// contents, including the package and install folders.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("egp-update-").FullName;
    /// <summary>
    /// Captured before any test changes the static URL, so Dispose can restore it for later tests.
    /// </summary>
    private readonly string _serverBaseUrl = RemoteServiceConfig.ServerBaseUrl;

    public void Dispose()
    {
        RemoteServiceConfig.ServerBaseUrl = _serverBaseUrl;
        Directory.Delete(_root, true);
    }

    private static RemoteServerProcess StartServer(string version, params string[] options)
    {
        // The fixed version, group and guide options come first, and each test's extra options are
        // spread after them.
        var server = new RemoteServerProcess(["--AppSoftwareVersion", version, "--QQGroup", "123456789", "--AppUserGuideUrl", Guide, .. options]);
        // Set before any service call, so every request the services make goes to this server
        // process.
        RemoteServiceConfig.ServerBaseUrl = server.BaseUrl;
        return server;
    }

    [Fact]
    public async Task NewerVersion_IsDownloadedExtractedAndTheUpdaterCopiesItIn()
    {
        // As App.OnStartup: the update's entry names are GBK.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Creating package/Assets in one call and taking its parent makes package the folder that
        // holds Assets.
        var package = Directory.CreateDirectory(Path.Combine(_root, "package", "Assets")).Parent!.FullName;
        File.WriteAllText(Path.Combine(package, "EasyGeneratePaper.App.dll"), "new app");
        File.WriteAllText(Path.Combine(package, "Assets", "使用说明.txt"), "新版说明");
        // The server advertises version 99.0, which the check treats as newer than the running
        // program, and it serves the package folder as the update.
        using var server = StartServer("99.0", "--UpdateFolder", package);
        using var host = new AppHost();
        var updates = host.Get<ISoftwareUpdateService>();

        // What MainWindowViewModel.CheckForUpdateAsync calls once the user confirms.
        var info = (await updates.CheckForUpdateAsync())!;
        Assert.True(info.HasUpdate);
        // The download URL is the server's base URL followed by /files/update.zip.
        Assert.Equal(server.BaseUrl + "/files/update.zip", info.DownloadUrl);
        var progress = new Recorder();
        var contentRoot = await updates.DownloadAndExtractAsync(info.DownloadUrl, info.LatestVersion, progress);
        // The last progress value reported is 1.0, meaning the download and extraction finished.
        Assert.Equal(1.0, progress.Values[^1]);
        // The non-ASCII entry name survives the round trip through the zip, which depends on the
        // code-page provider registered above.
        Assert.Equal("新版说明", File.ReadAllText(Path.Combine(contentRoot, "Assets", "使用说明.txt")));

        // The manifest is written, then the start of EasyGeneratePaper.Updater.exe (put beside the
        // program on Windows only) throws: CheckForUpdateAsync then shows "软件更新失败".
        Assert.Throws<Win32Exception>(() => updates.LaunchUpdater(contentRoot));
        // The manifest sits under Temp/Update in the program's base directory.
        var manifest = Path.Combine(AppContext.BaseDirectory, "Temp", "Update", "update.manifest");
        var lines = File.ReadAllLines(manifest);
        // The manifest has four lines in this order: the extracted content root, the install
        // folder, the program to restart and the current process id.
        Assert.Equal([contentRoot, AppContext.BaseDirectory, Environment.ProcessPath!, Environment.ProcessId.ToString()], lines);

        // The updater on that manifest, with this test's install folder, program and an ended pid.
        var install = Directory.CreateDirectory(Path.Combine(_root, "install")).FullName;
        File.WriteAllText(Path.Combine(install, "EasyGeneratePaper.App.dll"), "old app");
        // Rewrites the manifest so the updater copies into this test's install folder, restarts
        // /bin/true (which exits at once), and waits on a process id that has already ended
        // instead of the test process.
        File.WriteAllLines(manifest, [lines[0], install, "/bin/true", UpdaterTests.ExitedProcessId().ToString()]);
        Assert.Equal(0, UpdaterTests.RunUpdater("--manifest", manifest));
        Assert.Equal("new app", File.ReadAllText(Path.Combine(install, "EasyGeneratePaper.App.dll")));
        Assert.Equal("新版说明", File.ReadAllText(Path.Combine(install, "Assets", "使用说明.txt")));
        // After copying, the updater removes the folder that held the manifest.
        Assert.False(Directory.Exists(Path.GetDirectoryName(manifest)));
    }

    [Fact]
    public async Task SameVersion_DownloadsNothingAndReadsQQGroupAndGuide()
    {
        // With the server's version equal to the running one, the check finds no update.
        using var server = StartServer(SoftwareVersionInfo.Current);
        using var host = new AppHost();

        var info = (await host.Get<ISoftwareUpdateService>().CheckForUpdateAsync())!;

        Assert.False(info.HasUpdate);
        Assert.Equal("", info.DownloadUrl);
        Assert.Equal(("123456789", Guide), (info.QQGroup, info.AppUserGuideUrl));
    }

    [Fact]
    public async Task LoginLoggedErrorAndExport_ReachTheServerWithTheirFields()
    {
        using var server = StartServer(SoftwareVersionInfo.Current);
        // The export's folder dialog answers with a folder under this test's temporary root.
        using var host = new AppHost(new PickedFolder(Path.Combine(_root, "export")));
        // As App.OnStartup: Error and above go to UserExceptionSink, which finds the reporter through Ioc.
        Log.Logger = new LoggerConfiguration().MinimumLevel.Information().WriteTo.Sink(new UserExceptionSink()).CreateLogger();
        // UserExceptionSink resolves the reporter from Ioc.Default, so the host's provider must be
        // configured before any error is logged.
        Ioc.Default.ConfigureServices(host.Provider);
        // Everything below runs inside try, so the finally block closes the global logger even
        // when an assertion fails.
        try
        {
            // Registering first gives the login an account, and that account's fields are what the
            // later reports must carry.
            await host.Get<IUserService>().RegisterAsync(new RegisterRequest
            {
                UserName = "李老师", Phone = "13900000002", Email = "li@example.com", Subject = "物理", Password = "secret1"
            });
            var login = host.Get<LoginViewModel>();
            login.Username = "13900000002";
            login.Password = "secret1";
            await login.LoginCommand.ExecuteAsync(null);
            // The login log is found by its PhoneNumber field, and the same number is expected in
            // UserNumber.
            var loginLog = await Posted(RemoteServiceConfig.UserLoginLogUrl, "PhoneNumber", "13900000002");
            Assert.Equal(["13900000002", "li@example.com", "物理", "李老师", SoftwareVersionInfo.Current],
                new[] { "UserNumber", "Email", "Subject", "UserName", "SoftwareVersion" }.Select(n => loginLog.GetProperty(n).GetString()));
            // A freshly registered account has produced no questions, so QuestionCount is 0.
            Assert.Equal(0, loginLog.GetProperty("QuestionCount").GetInt32());
            Assert.True(loginLog.GetProperty("LoginTime").TryGetDateTime(out _));

            // Logging at Error goes through Serilog into the sink, which posts the exception
            // report.
            host.Get<ILogger<LoginViewModel>>().LogError(new InvalidOperationException("测试异常"), "出错了");
            // The extra predicate keeps only the report for this exception, because other error
            // posts can carry the same phone number.
            var error = await Posted(RemoteServiceConfig.SaveUserExceptionUrl, "PhoneNumber", "13900000002",
                e => e.GetProperty("ExceptionMessage").GetString()!.Contains("测试异常"));
            Assert.Equal(["13900000002", SoftwareVersionInfo.Current], new[] { "UserNumber", "SoftwareVersion" }.Select(n => error.GetProperty(n).GetString()));
            Assert.True(error.GetProperty("ExceptionTime").TryGetDateTime(out _));

            // As PreviewPaperWindow makes and prepares it; the export is finalized, then reported.
            var question = new ManualPaperQuestionDto { TestQuestionId = 1, TestQuestionTypeId = 1, QuestionTypeName = "选择题", DifficultyValue = 0.5 };
            // ActivatorUtilities takes the question list, false and "" as constructor arguments
            // and fills the remaining parameters from the provider.
            var preview = ActivatorUtilities.CreateInstance<PreviewPaperViewModel>(host.Provider, (IReadOnlyList<ManualPaperQuestionDto>)[question], false, "");
            await preview.InitializeAsync();
            preview.PaperName = "期中测试";
            await preview.ExportCommand.ExecuteAsync(null);
            preview.Cleanup();
            // The export also writes a folder named after the paper under PaperDoc in the
            // program's base directory, so the test removes it here.
            Directory.Delete(Path.Combine(AppContext.BaseDirectory, "PaperDoc", "期中测试"), true);
            Assert.Equal("导出成功", preview.MessageTitle);
            // The paper log is found by the paper name set above.
            var paperLog = await Posted(RemoteServiceConfig.SaveUserGeneratePaperLogUrl, "PaperName", "期中测试");
            Assert.Equal(["13900000002", "李老师", "物理", SoftwareVersionInfo.Current],
                new[] { "UserNumber", "UserName", "Subject", "SoftwareVersion" }.Select(n => paperLog.GetProperty(n).GetString()));
            Assert.True(paperLog.GetProperty("CreateTime").TryGetDateTime(out _));
        }
        finally
        {
            // Flushes the sink and releases the global logger so later tests do not log into this
            // host.
            Log.CloseAndFlush();
        }
    }

    /// <summary>Waits for the stand-in to list a post with <paramref name="field"/> = <paramref name="value"/>.</summary>
    private static async Task<JsonElement> Posted(string url, string field, string value, Func<JsonElement, bool>? also = null)
    {
        using var client = new HttpClient();
        // Tries up to 101 fetches: when i reaches 100 with still no match, the assertion fails,
        // after 100 waits of 100 ms, so about 10 seconds in all.
        for (var i = 0; ; i++)
        {
            var posts = JsonDocument.Parse(await client.GetStringAsync(url)).RootElement.EnumerateArray();
            // Each post is matched on the string field and on the optional extra predicate; a post
            // without the field is skipped.
            var match = posts.FirstOrDefault(p => p.TryGetProperty(field, out var v) && v.GetString() == value && (also?.Invoke(p) ?? true));
            // FirstOrDefault over JsonElement yields a default element whose ValueKind is
            // Undefined when nothing matched.
            if (match.ValueKind != JsonValueKind.Undefined) return match;
            Assert.True(i < 100, $"nothing posted to {url} with {field} = {value}");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Keeps every reported value in order, so the test can check the final one.
    /// </summary>
    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = [];

        public void Report(double value) => Values.Add(value);
    }

    /// <summary>The user picks <paramref name="folder"/> in the folder dialog.</summary>
    private sealed class PickedFolder(string folder) : IFileDialogService
    {
        /// <summary>
        /// Only the folder picker answers; every other picker returns null, as if the user had
        /// cancelled.
        /// </summary>
        public string? PickFolder() => folder;
        public string? PickOpenExcelFile() => null;
        public string? PickOpenWordFile() => null;
        public string? PickOpenDocxFile() => null;
        public string? PickSaveExcelFile(string suggestedFileName) => null;
        public string? PickOcrSourceFile() => null;
        public string? PickOcrExportFolder(string title = "选择导出文件夹") => null;
    }
}
