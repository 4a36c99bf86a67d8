using System.Runtime.CompilerServices;
using EasyGeneratePaper.App.Extensions;
using EasyGeneratePaper.App.Services;
using EasyGeneratePaper.App.ViewModels;
using EasyGeneratePaper.Services.Extensions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace EasyGeneratePaper.Tests.App;

/// <summary>
/// The App's object graph as the program builds it (AddAppServices), on a new temporary program
/// folder and database. A test may replace only what stands for the user: the file and message
/// dialogs. Tests using it join the "App" collection, as view models talk through the one
/// WeakReferenceMessenger.
/// </summary>
public sealed class AppHost : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("egp-app-").FullName;

    public ServiceProvider Provider { get; }

    public AppHost(IFileDialogService? fileDialogs = null, IMessageDialogService? messageDialogs = null)
    {
        var services = new ServiceCollection().AddAppServices(Root);
        if (fileDialogs is not null) services.AddSingleton(fileDialogs);
        if (messageDialogs is not null) services.AddSingleton(messageDialogs);
        Provider = services.BuildServiceProvider();
        Provider.EnsureDatabaseInitialized();
    }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    /// <summary>Opens a page as the main window's menu does; returns the view model it shows.</summary>
    public T Visit<T>(string pageKey)
    {
        var main = Get<MainWindowViewModel>();
        var navigation = Get<INavigationService>();
        navigation.RegisterPage(pageKey, MainWindowViewModel.GetPageViewModelType(pageKey));
        navigation.NavigateTo(pageKey);
        return (T)(object)main.CurrentPage!;
    }

    public void Dispose()
    {
        Provider.Dispose();
        SqliteConnection.ClearAllPools();
        // LoginViewModel's login log report runs unawaited and may still open the database here.
        for (var i = 0; ; i++)
        {
            try { Directory.Delete(Root, true); return; }
            catch (IOException) when (i < 20) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// LocalSettingsService keeps settings.json in the user's config folder (ApplicationData, on
    /// Linux $XDG_CONFIG_HOME): the test process points it at a temporary folder before any test runs.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporarySettingsFolder()
    {
        var folder = Directory.CreateTempSubdirectory("egp-settings-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, true);
    }
}
