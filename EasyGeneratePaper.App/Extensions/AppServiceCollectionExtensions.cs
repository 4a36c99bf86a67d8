/*
 * Builds the app's whole dependency graph from one program directory. The database file and the
 * Backup folder both sit under that directory. A single local-settings instance is created here,
 * before the container exists, so the OCR options can read saved values at registration time; the
 * same instance is then shared through DI. After that come the business services, backup, dialogs,
 * HTTP reporters, Office converters and view models, with lifetimes that decide whether page state
 * survives navigation.
 */
using EasyGeneratePaper.App.Services;
using EasyGeneratePaper.App.Services.OfficeConversion;
using EasyGeneratePaper.App.ViewModels;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Common;
using EasyGeneratePaper.Services.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;

namespace EasyGeneratePaper.App.Extensions;

/// <summary>
/// 应用程序的服务注册。启动代码与测试都经由 <see cref="AddAppServices"/> 构建同一套对象图。
/// </summary>
public static class AppServiceCollectionExtensions
{
    /// <summary>数据库文件名（位于程序目录下，与备份文件名前缀一致）。</summary>
    public const string DatabaseFileName = "SoftwareDataBase.db";

    /// <summary>
    /// 注册业务服务、数据库备份、日志、App 自有服务与全部 ViewModel。
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="baseDirectory">程序目录：数据库文件与 Backup 备份目录都在此目录下</param>
    public static IServiceCollection AddAppServices(this IServiceCollection services, string baseDirectory)
    {
        // For example, a baseDirectory of D:\App gives D:\App\SoftwareDataBase.db, and backups go
        // to D:\App\Backup.
        var dbFilePath = Path.Combine(baseDirectory, DatabaseFileName);

        // 日志统一写入 Serilog（Log.Logger 由启动代码配置）
        services.AddLogging(builder => builder.AddSerilog());

        // OCR 选项只在注册时读取一次本地设置，所以本地设置服务在此处先行创建
        var localSettings = new LocalSettingsService(new SerilogLoggerFactory().CreateLogger<LocalSettingsService>());
        // Registering the existing instance means the container and the OCR delegate below use the
        // same object.
        services.AddSingleton<ILocalSettingsService>(localSettings);

        // Only OwnApiBaseUrl gets a fallback, the options' current value, so a missing saved URL
        // keeps the default. The two tokens come back as GetValue returns them when unset.
        services.AddSqliteBusinessServices(dbFilePath, configureOcr: ocr =>
        {
            ocr.Token = localSettings.GetValue(OcrSettingKeys.PaddleToken);
            ocr.OwnApiToken = localSettings.GetValue(OcrSettingKeys.OwnApiToken);
            ocr.OwnApiBaseUrl = localSettings.GetValue(OcrSettingKeys.OwnApiBaseUrl, ocr.OwnApiBaseUrl);
        });
        services.AddDatabaseBackupService(new DatabaseBackupOptions
        {
            SourceDbFilePath = dbFilePath,
            BackupDirectoryPath = Path.Combine(baseDirectory, "Backup")
        });

        // App 自有服务
        services.AddSingleton<ICurrentUserProvider, CurrentUserProvider>();
        // Dialog, template parser and navigation services are singletons, so the page map in
        // NavigationService persists for the app's lifetime.
        services.AddSingleton<IFileDialogService, FileDialogService>();
        services.AddSingleton<KnowledgePointTemplateParser>();
        services.AddSingleton<IMessageDialogService, MessageDialogService>();
        services.AddSingleton<INavigationService, NavigationService>();
        // Each AddHttpClient call registers a typed client that receives an HttpClient from the
        // HTTP client factory.
        services.AddHttpClient<ISoftwareUpdateService, SoftwareUpdateService>();
        services.AddHttpClient<IUserExceptionReporter, UserExceptionReporter>();
        services.AddHttpClient<IUserLoginLogReporter, UserLoginLogReporter>();
        services.AddHttpClient<IGeneratePaperLogReporter, GeneratePaperLogReporter>();

        // Office 转换（Word / WPS）
        services.AddSingleton<OfficeEngineFactory>();
        // All four converters are singletons that share one OfficeEngineFactory.
        services.AddSingleton<IDocxToHtmlConverter, DocxToHtmlConverter>();
        services.AddSingleton<IDocToDocxConverter, DocToDocxConverter>();
        services.AddSingleton<IDocMigrationConverter, DocMigrationConverter>();
        services.AddSingleton<IDocxToPdfConverter, DocxToPdfConverter>();

        // 首页与题目审核每次进入都重新加载当前数据；其余页面 ViewModel 保存页面状态，为单例
        services.AddTransient<HomePageViewModel>();
        services.AddSingleton<IntelligentPaperViewModel>();
        services.AddSingleton<ManualPaperViewModel>();
        services.AddSingleton<PaperHistoryViewModel>();
        services.AddSingleton<QuestionImportViewModel>();
        services.AddSingleton<QuestionDuplicateCheckViewModel>();
        services.AddTransient<QuestionAuditViewModel>();
        services.AddSingleton<QuestionCorrectionViewModel>();
        services.AddSingleton<OcrRecognitionViewModel>();
        services.AddSingleton<AutoAddIdentifierViewModel>();
        services.AddSingleton<KnowledgePointManagementViewModel>();
        services.AddSingleton<QuestionParameterSettingsViewModel>();

        // 登录、注册、找回密码窗口每次打开都是新的表单
        services.AddTransient<LoginViewModel>();
        services.AddTransient<RegisterViewModel>();
        services.AddTransient<ForgotPasswordViewModel>();
        // A singleton, so the instance App hands to MainWindow is the same one later resolved
        // through Ioc.Default.
        services.AddSingleton<MainWindowViewModel>();

        // Returns the same collection so calls can be chained.
        return services;
    }
}
