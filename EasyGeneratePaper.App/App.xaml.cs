/*
 * Starts the app and wires its windows together. OnStartup runs a fixed sequence: logging, a VC++
 * runtime check that can end startup early, CefSharp, the service container, the database and its
 * backup, message handlers, and then the login window. Window changes are driven by messenger
 * messages handled here, not by the view models opening windows themselves. OnExit reverses the
 * setup: it waits for background HTML conversion, shuts down CefSharp, disposes the container and
 * flushes the log last.
 */
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using EasyGeneratePaper.App.Extensions;
using EasyGeneratePaper.App.Services;
using EasyGeneratePaper.App.Services.VcRuntime;
using EasyGeneratePaper.App.ViewModels;
using EasyGeneratePaper.App.Views;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace EasyGeneratePaper.App;

/// <summary>
/// App.xaml 的交互逻辑：启动时依次完成编码、日志、运行库检测、CefSharp、依赖注入、数据库初始化与备份，
/// 然后显示登录窗口；登录成功后切换到主窗口。
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Stays null if startup stops at the runtime check, because Shutdown still leads to OnExit;
    /// that is why OnExit uses null-conditional access.
    /// </summary>
    private ServiceProvider? _serviceProvider;
    /// <summary>
    /// Also serves as Owner for the register and forgot-password dialogs, and is cleared once the
    /// main window takes over.
    /// </summary>
    private LoginWindow? _loginWindow;
    private RegisterWindow? _registerWindow;
    private ForgotPasswordWindow? _forgotPasswordWindow;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var baseDirectory = AppContext.BaseDirectory;

        // 更新包按 GBK（代码页 936）解码文件名
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // Error 及以上的日志经 UserExceptionSink 回传
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(baseDirectory, "Logs", "log-.txt"), rollingInterval: RollingInterval.Day)
            .WriteTo.Sink(new UserExceptionSink())
            .CreateLogger();
        Log.Information("软件启动，版本 {Version}", EasyGeneratePaper.Common.SoftwareVersionInfo.Current);

        // The installer runs only when detection fails, so detail is read only after a failed
        // install.
        if (!VcRuntimeDetector.IsX64RuntimeInstalled()
            && VcRuntimeInstaller.Install(out var detail) != VcRuntimeInstallResult.Success)
        {
            StartupPrompt.ShowError("缺少 VC++ 运行库", detail);
            Shutdown();
            return;
        }

        CefSharpBootstrapper.Initialize();

        _serviceProvider = new ServiceCollection().AddAppServices(baseDirectory).BuildServiceProvider();
        // Must happen before any window opens, because MainWindow.OnLoaded resolves services
        // through Ioc.Default.
        Ioc.Default.ConfigureServices(_serviceProvider);
        // Initialization comes before the backup, and both finish before the login window is
        // built.
        _serviceProvider.EnsureDatabaseInitialized();
        _serviceProvider.GetRequiredService<IDatabaseBackupService>().Backup();

        // Handlers are registered before the login window is shown, so no message from it can be
        // sent before a handler exists.
        RegisterWindowMessages();
        _loginWindow = new LoginWindow(_serviceProvider.GetRequiredService<LoginViewModel>());
        _loginWindow.Show();
    }

    private void RegisterWindowMessages()
    {
        var messenger = WeakReferenceMessenger.Default;
        // Handlers use their app argument instead of capturing this, the form the weak messenger's
        // recipient-based overload is built for.
        messenger.Register<App, LoginSuccessMessage>(this, (app, _) => app.ShowMainWindow());
        messenger.Register<App, OpenRegisterWindowMessage>(this, (app, _) =>
        {
            // The field is overwritten on each open; Owner keeps the dialog tied to the login
            // window.
            app._registerWindow = new RegisterWindow(app._serviceProvider!.GetRequiredService<RegisterViewModel>()) { Owner = app._loginWindow };
            // ShowDialog blocks until the dialog closes, so a success or close message is what
            // ends this call.
            app._registerWindow.ShowDialog();
        });
        // The null-conditional call makes a message that arrives with no register window open
        // harmless.
        messenger.Register<App, RegisterSuccessMessage>(this, (app, _) => app._registerWindow?.Close());
        messenger.Register<App, CloseRegisterWindowMessage>(this, (app, _) => app._registerWindow?.Close());
        messenger.Register<App, OpenForgotPasswordWindowMessage>(this, (app, _) =>
        {
            app._forgotPasswordWindow = new ForgotPasswordWindow(app._serviceProvider!.GetRequiredService<ForgotPasswordViewModel>()) { Owner = app._loginWindow };
            app._forgotPasswordWindow.ShowDialog();
        });
        messenger.Register<App, ForgotPasswordSuccessMessage>(this, (app, _) => app._forgotPasswordWindow?.Close());
        messenger.Register<App, CloseForgotPasswordWindowMessage>(this, (app, _) => app._forgotPasswordWindow?.Close());
    }

    /// <summary>先显示主窗口再关闭登录窗口，应用不会因最后一个窗口关闭而退出。</summary>
    private void ShowMainWindow()
    {
        var mainWindow = new MainWindow(_serviceProvider!.GetRequiredService<MainWindowViewModel>());
        // Setting MainWindow lets MessageDialogService use this window as the owner of message
        // boxes once it is visible.
        MainWindow = mainWindow;
        mainWindow.Show();
        _loginWindow?.Close();
        // Cleared so the register and forgot-password dialogs no longer find a login window to use
        // as owner.
        _loginWindow = null;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // GetService returns null when nothing is registered. GetResult blocks exit until the
        // cancellation finishes, so the provider is not disposed under a running conversion.
        try
        {
            // 取消导入后的后台 HTML 转换，并等待其结束
            _serviceProvider?.GetService<IQuestionImportService>()?.CancelPendingHtmlConversionAsync().GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure is only logged, so the rest of the shutdown still runs.
            Log.Warning(ex, "退出时取消后台 HTML 转换失败");
        }

        CefSharpBootstrapper.Shutdown();
        _serviceProvider?.Dispose();
        // Flushed last so the warning above and anything written during disposal reach the log
        // file.
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
