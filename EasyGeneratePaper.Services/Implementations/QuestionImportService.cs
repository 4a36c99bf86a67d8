/*
 * Handles question document import: AnalyzeAsync parses a file and reports whether it is valid,
 * along with its question and answer counts, paper type and errors, while ImportAsync runs
 * ImportCore on the thread pool. This part also exposes cancellation of the most recent background
 * HTML conversion. That conversion is tracked by _htmlCts and _htmlConversionTask, both read under
 * _htmlSync. Callers can cancel it and await the returned task to know when it has stopped.
 */
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Data.Ids;
using EasyGeneratePaper.Data.Repositories;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// <c>QuestionImportService</c> 的实现。
/// </summary>
public sealed partial class QuestionImportService : IQuestionImportService
{
    private readonly QuestionDocxParser _parser;
    private readonly QuestionDocxSplitter _splitter;
    private readonly ISnowflakeIdGenerator _idGenerator;
    private readonly IRepository<TestQuestionDuplicateCheck> _repository;
    private readonly IQuestionHtmlGenerationService _questionHtmlService;
    private readonly IQuestionDuplicateCheckService _duplicateCheckService;
    private readonly ILogger<QuestionImportService> _logger;

    /// <summary>
    /// 最近一次自动转换任务对应的取消源；由外部调用 <see cref="CancelPendingHtmlConversionAsync"/> 取消。
    /// </summary>
    private CancellationTokenSource? _htmlCts;

    /// <summary>
    /// 最近一次自动转换任务，外部可以 await 它以确认取消已生效。
    /// </summary>
    private Task? _htmlConversionTask;

    /// <summary>
    /// 保护 <see cref="_htmlCts"/> 与 <see cref="_htmlConversionTask"/> 并发取消的同步锁。
    /// </summary>
    private readonly object _htmlSync = new();

    public QuestionImportService(
        QuestionDocxParser parser,
        QuestionDocxSplitter splitter,
        ISnowflakeIdGenerator idGenerator,
        IRepository<TestQuestionDuplicateCheck> repository,
        IQuestionHtmlGenerationService questionHtmlService,
        IQuestionDuplicateCheckService duplicateCheckService,
        ILogger<QuestionImportService> logger)
    {
        _parser = parser;
        _splitter = splitter;
        _idGenerator = idGenerator;
        _repository = repository;
        _questionHtmlService = questionHtmlService;
        _duplicateCheckService = duplicateCheckService;
        _logger = logger;
    }

    public Task<QuestionImportAnalyzeResultDto> AnalyzeAsync(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // Parsing runs on the thread pool, and an exception from the parser surfaces through the
        // returned task.
        return Task.Run(() =>
        {
            var parseResult = _parser.Parse(filePath);
            // A single error makes the file invalid; PaperType is reported only for valid files,
            // while Errors is returned in both cases.
            var isValid = parseResult.Errors.Count == 0;

            return new QuestionImportAnalyzeResultDto
            {
                IsValid = isValid,
                QuestionCount = parseResult.QuestionCount,
                AnswerCount = parseResult.AnswerCount,
                PaperType = isValid ? parseResult.PaperType : null,
                Errors = parseResult.Errors
            };
        });
    }

    public Task<QuestionImportResultDto> ImportAsync(
        string filePath,
        string? baseDirectory = null,
        IProgress<QuestionImportProgressDto>? progress = null)
    {
        // This check runs before Task.Run, so a blank path throws synchronously instead of
        // faulting the task.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // baseDirectory and progress are passed to ImportCore unchanged, null values included.
        return Task.Run(() => ImportCore(filePath, baseDirectory, progress));
    }

    public Task CancelPendingHtmlConversionAsync()
    {
        // The lock makes cancelling the source and reading the task a single step relative to
        // other code holding _htmlSync.
        lock (_htmlSync)
        {
            // The source is cancelled but neither cleared nor disposed, so a second call cancels
            // the same source again.
            _htmlCts?.Cancel();
            // With no conversion recorded, an already completed task is returned, so awaiting the
            // result is always valid.
            return _htmlConversionTask ?? Task.CompletedTask;
        }
    }
}
