/*
 * Registers the services layer in dependency injection. AddSqliteBusinessServices and
 * AddSqlServerBusinessServices build DatabaseOptions and pass them to AddBusinessServices, which
 * registers data access, then each business service as a singleton, and finally calls AddOcrModule
 * with the same OCR callback. The OCR callback runs once during registration, and its values are
 * copied into option objects. AddDatabaseBackupService stands apart and must be called on its own.
 */
using EasyGeneratePaper.Data.Configuration;
using EasyGeneratePaper.Data.Extensions;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Common;
using EasyGeneratePaper.Services.Implementations;
using EasyGeneratePaper.Services.Implementations.Ocr;
using Microsoft.Extensions.DependencyInjection;

namespace EasyGeneratePaper.Services.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Every registration here is a singleton, so one instance of each service is shared by all
    /// consumers for the provider's lifetime, along with any state it keeps.
    /// </summary>
    public static IServiceCollection AddBusinessServices(
        this IServiceCollection services,
        DatabaseOptions options,
        Action<OcrModuleOptions>? configureOcr = null)
    {
        // 注册数据访问层
        services.AddDataAccess(options);

        // 注册AuthService
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<IUserService, UserService>();

        // 注册测试点树服务
        services.AddSingleton<ITestPointTreeService, TestPointTreeService>();

        // 注册题目参数管理服务
        services.AddSingleton<IQuestionParameterService, QuestionParameterService>();

        // 注册 Docx 解析与切分基础设施（其他服务依赖）
        services.AddSingleton<QuestionDocxParser>();
        // The parser and the splitter are registered under their concrete types, so consumers must
        // request these classes directly rather than an interface.
        services.AddSingleton<QuestionDocxSplitter>();

        // 注册题目导入服务
        services.AddSingleton<IQuestionImportService, QuestionImportService>();

        // 注册题目HTML生成服务
        services.AddSingleton<IQuestionHtmlGenerationService, QuestionHtmlGenerationService>();

        // 注册题目重复检查服务
        services.AddSingleton<IQuestionDuplicateCheckService, QuestionDuplicateCheckService>();
        services.AddSingleton<IQuestionDuplicateCheckReviewService, QuestionDuplicateCheckReviewService>();

        // 注册题目校对服务
        services.AddSingleton<IQuestionAuditService, QuestionAuditService>();
        services.AddSingleton<IQuestionAuditHtmlService, QuestionAuditHtmlService>();

        // 注册题目HTML内容处理服务（含 EqField 预处理内部依赖）
        services.AddSingleton<IDocxPreprocessor, EqFieldToOmmlPreprocessor>();
        // Only one IDocxPreprocessor is registered here; adding another makes a single resolve
        // return the last one, while an IEnumerable<IDocxPreprocessor> request receives both.
        services.AddSingleton<IDocxPreprocessingPipeline, DocxPreprocessingPipeline>();
        services.AddSingleton<IQuestionHtmlService, QuestionHtmlService>();

        // 注册纠错与重切服务
        services.AddSingleton<IQuestionCorrectionService, QuestionCorrectionService>();

        // 注册手动组卷服务
        services.AddSingleton<IManualPaperService, ManualPaperService>();

        // 注册智能组卷（遗传算法 + 服务）
        services.AddSingleton<IGeneticAlgorithmEngine, GeneticAlgorithmEngine>();
        // The order of registrations among different service types does not matter to the
        // container, because dependencies are resolved when first requested.
        services.AddSingleton<IIntelligentPaperService, IntelligentPaperService>();

        // 注册 Doc 转换与迁移服务
        services.AddSingleton<IDocMigrationService, DocMigrationService>();

        // 注册题目元数据服务
        services.AddSingleton<IQuestionMetadataService, QuestionMetadataService>();

        // 注册导出阶段服务
        services.AddSingleton<IPaperAssemblyService, PaperAssemblyService>();
        services.AddSingleton<IPaperExportFinalizeService, PaperExportFinalizeService>();
        services.AddSingleton<IPaperHistoryService, PaperHistoryService>();

        // 注册首页统计服务
        services.AddSingleton<IHomePageStatisticsService, HomePageStatisticsService>();

        // 注册自动加标识服务
        services.AddSingleton<IAutoAddIdentifierService, AutoAddIdentifierService>();

        // 注册题目数量查询服务
        services.AddSingleton<IQuestionCountService, QuestionCountService>();

        // OCR registrations come with every AddBusinessServices call; calling AddOcrModule again
        // adds a second set of registrations, and single resolves then take the last one.
        AddOcrModule(services, configureOcr);

        return services;
    }

    /// <summary>
    /// 注册 OCR 模块：文件校验器、OCR 引擎（按配置选择）、额度服务、Markdown 转 DOCX 与识别服务。
    /// </summary>
    public static IServiceCollection AddOcrModule(
        this IServiceCollection services,
        Action<OcrModuleOptions>? configureOcr = null)
    {
        // Each call starts from fresh defaults; a null callback keeps them, which selects OwnApi
        // with empty tokens.
        var ocrOptions = new OcrModuleOptions();
        configureOcr?.Invoke(ocrOptions);

        // The three limits are positional, so their order must match the OcrFileValidationOptions
        // constructor.
        services.AddSingleton(new OcrFileValidationOptions(
            ocrOptions.MaxPdfPages,
            ocrOptions.MaxFileSizeBytes,
            ocrOptions.MaxPdfSizeBytes));
        services.AddSingleton<OcrFileValidator>();
        // AddHttpClient registers each engine as a typed client; because the IOcrEngine factory
        // below is a singleton, the engine it resolves, along with that engine's HttpClient, is
        // kept for the application's lifetime.
        services.AddHttpClient<PaddleOcrEngine>(client =>
        {
            // This per-request timeout is fixed and not taken from MaxWait, so raising MaxWait
            // does not lengthen a single HTTP request.
            client.Timeout = TimeSpan.FromMinutes(10);
        });
        services.AddHttpClient<OwnApiOcrEngine>(client =>
        {
            client.Timeout = TimeSpan.FromMinutes(10);
        });
        // The Paddle engine's job endpoint defaults to the cloud service unless PaddleJobsEndpoint
        // sets it. Only Paddle takes PollInterval and MaxWait.
        services.AddSingleton(new PaddleOcrEngineOptions(
            ocrOptions.Token,
            ocrOptions.Model,
            ocrOptions.PaddleJobsEndpoint ?? "https://paddleocr.aistudio-app.com/api/v2/ocr/jobs")
        {
            PollInterval = ocrOptions.PollInterval,
            MaxWait = ocrOptions.MaxWait,
            MaxSubmitRetries = ocrOptions.MaxSubmitRetries,
            RetryBaseDelay = ocrOptions.RetryBaseDelay
        });
        // The base URL, token and model are passed positionally; OwnApi gets the retry settings
        // but no polling interval or wait limit.
        services.AddSingleton(new OwnApiOcrEngineOptions(
            ocrOptions.OwnApiBaseUrl,
            ocrOptions.OwnApiToken,
            ocrOptions.Model)
        {
            MaxSubmitRetries = ocrOptions.MaxSubmitRetries,
            RetryBaseDelay = ocrOptions.RetryBaseDelay
        });
        // Model goes into each engine's own options and into this shared object as well, but
        // OptionalPayload goes only here.
        services.AddSingleton(new OcrEngineOptions(ocrOptions.Model, ocrOptions.OptionalPayload));
        // Engine is read when IOcrEngine is first resolved; as a singleton, that choice then
        // holds, for example OwnApi gives OwnApiOcrEngine and any other value gives
        // PaddleOcrEngine.
        services.AddSingleton<IOcrEngine>(serviceProvider =>
        {
            return ocrOptions.Engine switch
            {
                OcrEngineKind.OwnApi => serviceProvider.GetRequiredService<OwnApiOcrEngine>(),
                _ => serviceProvider.GetRequiredService<PaddleOcrEngine>()
            };
        });

        // 注册 OCR 额度服务
        services.AddSingleton<IOcrQuotaService, OcrQuotaService>();

        // 注册 Markdown → DOCX 转换服务
        services.AddSingleton<IMarkdownToDocxConverter, MarkdownToDocxConverter>();

        // 注册 OCR 识别服务
        services.AddSingleton<IOcrRecognitionService, OcrRecognitionService>();

        return services;
    }

    /// <summary>
    /// 便捷方法：使用SQLite数据库自动构建 DatabaseOptions 并注册全部三层服务。
    /// <para>适合单机客户端桌面工具场景：仅需传入 SQLite 文件路径即可完成依赖注入。</para>
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="dbFilePath">SQLite 数据库文件路径</param>
    /// <param name="password">SQLite 加密密码（可选）</param>
    /// <returns>服务集合（支持链式调用）</returns>
    public static IServiceCollection AddSqliteBusinessServices(
        this IServiceCollection services,
        string dbFilePath,
        string? password = null,
        Action<OcrModuleOptions>? configureOcr = null)
    {
        // The connection string comes from the helper using the file path and the optional
        // password, which is passed on even when null.
        var options = new DatabaseOptions
        {
            DatabaseType = DatabaseType.Sqlite,
            ConnectionString = DatabaseOptions.CreateSqliteConnectionString(dbFilePath, password)
        };
        return services.AddBusinessServices(options, configureOcr);
    }

    /// <summary>
    /// 注册数据库备份服务：将 <see cref="DatabaseBackupOptions"/> 注册为单例，并注册备份服务。
    /// </summary>
    public static IServiceCollection AddDatabaseBackupService(
        this IServiceCollection services,
        DatabaseBackupOptions options)
    {
        // A null options object throws before anything is registered, so nothing is left half
        // added.
        ArgumentNullException.ThrowIfNull(options);
        // This exact instance is what every consumer of DatabaseBackupOptions receives.
        services.AddSingleton(options);
        services.AddSingleton<IDatabaseBackupService, DatabaseBackupService>();
        return services;
    }

    /// <summary>
    /// 便捷方法：使用SQL Server数据库构建 DatabaseOptions 并注册全部三层服务。
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="connectionString">SQL Server 连接字符串</param>
    /// <returns>服务集合（支持链式调用）</returns>
    public static IServiceCollection AddSqlServerBusinessServices(
        this IServiceCollection services,
        string connectionString,
        Action<OcrModuleOptions>? configureOcr = null)
    {
        // The connection string is used as given, with no parsing or checks here.
        var options = new DatabaseOptions
        {
            DatabaseType = DatabaseType.SqlServer,
            ConnectionString = connectionString
        };
        return services.AddBusinessServices(options, configureOcr);
    }
}
