using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// <c>QuestionImportService</c> 的导入流程：解析 → 按题切分 → 登记查重记录 → 查重 → 后台生成 HTML。
/// </summary>
public sealed partial class QuestionImportService
{
    private async Task<QuestionImportResultDto> ImportCore(
        string filePath,
        string? baseDirectory,
        IProgress<QuestionImportProgressDto>? progress)
    {
        // 1. 解析文档；有任何错误都不导入
        var parseResult = _parser.Parse(filePath);
        if (parseResult.Errors.Count > 0)
        {
            return new QuestionImportResultDto { Errors = parseResult.Errors };
        }

        // 2. 按题切分到 {根目录}\ExerciseBank，每题一个雪花 ID
        var root = string.IsNullOrWhiteSpace(baseDirectory) ? AppContext.BaseDirectory : baseDirectory;
        var pairs = _splitter.Split(
            filePath,
            parseResult.Segments,
            Path.Combine(root, "ExerciseBank"),
            _idGenerator.NextId,
            (completed, total) => progress?.Report(new QuestionImportProgressDto
            {
                Phase = QuestionProgressPhase.Importing,
                CompletedCount = completed,
                TotalCount = total
            }));

        // 3. 登记待查重记录（Split 按段顺序返回，pairs[i] 对应 Segments[i]）
        var now = DateTime.Now;
        var records = pairs.Select((pair, i) => new TestQuestionDuplicateCheck
        {
            TestQuestionId = pair.TestQuestionId,
            InputDateTime = now,
            TestQuestionContent = parseResult.Segments[i].QuestionText,
            IsDuplicateCheck = false
        }).ToList();
        await _repository.InsertRangeAsync(records).ConfigureAwait(false);

        // 4. 查重
        await _duplicateCheckService.CheckDuplicatesAsync(progress).ConfigureAwait(false);

        // 5. 后台转换 HTML，导入本身不等待；CancelPendingHtmlConversionAsync 可取消
        var ids = pairs.Select(p => p.TestQuestionId).ToList();
        lock (_htmlSync)
        {
            _htmlCts = new CancellationTokenSource();
            var token = _htmlCts.Token;
            _htmlConversionTask = Task.Run(() => _questionHtmlService.ConvertAsync(ids, root, token, progress));
        }

        _logger.LogInformation("题目导入完成：{FilePath}，共 {Count} 题", filePath, pairs.Count);
        return new QuestionImportResultDto { ImportedCount = pairs.Count };
    }
}
