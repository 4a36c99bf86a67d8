/*
 * Builds the App's whole service graph over a fresh temporary root, then checks how the document
 * converters behave when no office suite is installed. The availability check reports false, and a
 * PDF conversion throws the factory's error. The .doc migration counts a file as failed and leaves
 * it on disk. Each test gets its own provider and folder, and Dispose tears both down.
 */
using EasyGeneratePaper.App.Extensions;
using EasyGeneratePaper.Services.Abstractions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace EasyGeneratePaper.Tests.App;

/// <summary>
/// The Office converters as the App registers them, on a machine without Word or WPS.
/// ValidateOnBuild checks that every service taking a converter resolves.
/// </summary>
public sealed class OfficeConversionTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own uniquely named root
    /// and never shares files or a database with another.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("egp-office-").FullName;
    private readonly ServiceProvider _provider;

    public OfficeConversionTests()
    {
        _provider = new ServiceCollection().AddAppServices(_root)
            .BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }

    [Fact]
    public async Task Without_office_the_check_fails_and_a_conversion_throws_the_factory_error()
    {
        Assert.False(await _provider.GetRequiredService<IDocxToHtmlConverter>().CheckAvailabilityAsync());

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _provider.GetRequiredService<IDocxToPdfConverter>().ConvertAsync(Path.Combine(_root, "a.docx"), Path.Combine(_root, "a.pdf")));
        Assert.Contains("未检测到 Office Word 或金山 WPS", ex.Message);
    }

    [Fact]
    public async Task Without_office_the_start_migration_reports_the_doc_as_failed_and_keeps_it()
    {
        var doc = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "ExerciseBank")).FullName, "1题目.doc");
        File.WriteAllText(doc, "doc");
        var migration = _provider.GetRequiredService<IDocMigrationService>();
        var progress = new LastProgress();

        // As MainWindowViewModel.RunMigrationAsync drives it, on this base directory.
        Assert.Equal(1, await migration.GetPendingDocCountAsync(_root));
        // Start returns before the work is done; WaitForCompletionAsync is what lets the
        // assertions see the final report.
        migration.Start(_root, progress);
        await migration.WaitForCompletionAsync();

        Assert.Equal(new DocMigrationProgress(1, 1, 0, 0, 1, 0), progress.Last);
        Assert.True(File.Exists(doc));
    }

    private sealed class LastProgress : IProgress<DocMigrationProgress>
    {
        public DocMigrationProgress? Last { get; private set; }

        /// <summary>
        /// Only the most recent report is kept, so after WaitForCompletionAsync the test sees the
        /// state at the end of the run.
        /// </summary>
        public void Report(DocMigrationProgress value) => Last = value;
    }

    public void Dispose()
    {
        _provider.Dispose();
        // Pooled Sqlite connections may still hold files under the root open after the provider is
        // gone; clearing the pools before the recursive delete keeps it from hitting a locked
        // file.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }
}
