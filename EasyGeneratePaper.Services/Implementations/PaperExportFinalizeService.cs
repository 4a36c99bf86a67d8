/*
 * Finishes a paper export by backing up the exported docx files into a per-paper folder, then
 * raising each distinct question's use count and saving one history row. Request checks run first
 * and throw before any file or row is touched. New use counts are worked out in memory from
 * audited rows read before the transaction. Both question tables and the history insert are then
 * written inside one SqlSugar transaction. The file backup runs outside that transaction, so
 * copied files stay in place even when the database step fails.
 */
using System.Linq.Expressions;
using System.Text.Json;
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;
using SqlSugar;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 导出收尾：备份 docx、`GeneratePaperHistory`、按题 `UseTimes`；单事务内完成。
/// </summary>
public sealed class PaperExportFinalizeService : IPaperExportFinalizeService
{
    private readonly ISqlSugarClient _db;
    private readonly ILogger<PaperExportFinalizeService> _logger;

    public PaperExportFinalizeService(ISqlSugarClient db, ILogger<PaperExportFinalizeService> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task FinalizeExportAsync(PaperExportFinalizeRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.PaperName))
        {
            throw new InvalidOperationException("试卷名称不能为空");
        }

        if (request.TestQuestionIds.Count == 0)
        {
            throw new InvalidOperationException("题目集合不能为空");
        }

        // Backup runs before any database write, so an exception thrown while copying stops the
        // export before usage counts change.
        BackupDocxFiles(request);
        await WriteUsageAndHistoryAsync(request, ct);
    }

    /// <summary>
    /// 将导出的 docx 复制到 <c>{BackupRoot}/{试卷名}/</c>，备份根默认 <c>{应用目录}/PaperDoc</c>。
    /// </summary>
    private void BackupDocxFiles(PaperExportFinalizeRequest request)
    {
        var rootDir = string.IsNullOrWhiteSpace(request.BackupRootDirectory)
            ? Path.Combine(AppContext.BaseDirectory, "PaperDoc")
            : request.BackupRootDirectory;
        // The trimmed paper name becomes a folder name, so two papers with the same name share one
        // folder; characters invalid in file names become underscores, as in the exported files.
        var paperBackupDir = Path.Combine(rootDir, string.Join("_", request.PaperName.Trim().Split(Path.GetInvalidFileNameChars())));
        Directory.CreateDirectory(paperBackupDir);

        CopyToBackup(request.PaperDocxPath, paperBackupDir);
        CopyToBackup(request.AnswerDocxPath, paperBackupDir);
        CopyToBackup(request.CommentDocxPath, paperBackupDir);
    }

    private void CopyToBackup(string sourcePath, string targetDir)
    {
        // A missing or blank path is only logged, so an export with, say, no comment file still
        // reaches the database step.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            _logger.LogWarning("备份文件缺失，跳过：{Source}", sourcePath);
            return;
        }

        // Files keep their source names, and overwrite lets a re-export of the same paper replace
        // earlier backups.
        var dest = Path.Combine(targetDir, Path.GetFileName(sourcePath));
        File.Copy(sourcePath, dest, overwrite: true);
    }

    private async Task WriteUsageAndHistoryAsync(PaperExportFinalizeRequest request, CancellationToken ct)
    {
        // Duplicates count once: ids [5, 5, 7] raise questions 5 and 7 by one each.
        var ids = request.TestQuestionIds.Distinct().ToList();
        // One query fetches every audited row; a question can have several rows, one per test
        // point, and ordering by Id makes rows[0] the lowest-Id row.
        var auditedRows = await _db.Queryable<TestQuestionAudited>()
            .Where(x => ids.Contains(x.TestQuestionId))
            .OrderBy(x => x.Id)
            .ToListAsync(ct);
        var auditedByQuestionId = auditedRows
            .GroupBy(x => x.TestQuestionId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var historyItems = new List<PaperExportHistoryItemDto>(ids.Count);
        var newUsageByQuestion = new Dictionary<long, int>(ids.Count);
        foreach (var questionId in ids)
        {
            if (!auditedByQuestionId.TryGetValue(questionId, out var rows) || rows.Count == 0)
            {
                _logger.LogWarning("题目 {Id} 在 TestQuestionAudited 中无记录，跳过使用次数与历史项", questionId);
                continue;
            }

            // The first row supplies the type, difficulty and current count, so a stored UseTimes
            // of 3 becomes 4, while TestPointIdList collects distinct test points from all of that
            // question's rows.
            var row = rows[0];
            var newUse = row.UseTimes + 1;
            newUsageByQuestion[questionId] = newUse;
            historyItems.Add(new PaperExportHistoryItemDto
            {
                TestQuestionId = row.TestQuestionId,
                TestPointIdList = rows.Select(x => x.TestPointId).Distinct().ToList(),
                TestQuestionType = row.TestQuestionType,
                DifficultyValue = row.DifficultyValue,
                UseTimes = newUse,
                TestQuestionOrgin = row.TestQuestionOrgin
            });
        }

        // With no matching rows, nothing is written to the database, but the backup files already
        // exist.
        if (historyItems.Count == 0)
        {
            _logger.LogWarning(
                "导出收尾：试卷「{PaperName}」所有题目均无审核记录，跳过使用次数与历史写入",
                request.PaperName);
            return;
        }

        // Serialized before the transaction, so the history JSON carries the incremented counts,
        // not the old ones.
        var paperDataJson = JsonSerializer.Serialize(historyItems);

        var tran = await _db.Ado.UseTranAsync(async () =>
        {
            foreach (var questionId in ids)
            {
                // Questions without audited rows are skipped here too, leaving their
                // content-source rows unchanged.
                if (!newUsageByQuestion.TryGetValue(questionId, out var newUseTimes))
                {
                    continue;
                }

                // Every audited row of the question gets the same value, so differing counts
                // across its rows are replaced by the first row's count plus one.
                await _db.Updateable<TestQuestionAudited>()
                    .SetColumns(x => new TestQuestionAudited { UseTimes = newUseTimes })
                    .Where(x => x.TestQuestionId == questionId)
                    .ExecuteCommandAsync();

                await _db.Updateable<TestQuestionContentSource>()
                    .SetColumns(x => new TestQuestionContentSource { UseTimes = newUseTimes })
                    .Where(x => x.TestQuestionId == questionId)
                    .ExecuteCommandAsync();
            }

            await _db.Insertable(new GeneratePaperHistory
            {
                PaperName = request.PaperName.Trim(),
                DifficultyValue = request.DifficultyValue,
                CreateTime = DateTime.Now,
                PaperData = paperDataJson,
                GeneratePaperWay = request.GeneratePaperWay
            }).ExecuteCommandAsync();
        });

        // UseTranAsync reports failure through its result instead of throwing, so the error is
        // rethrown here with the inner exception kept.
        if (!tran.IsSuccess)
        {
            var detail = tran.ErrorException?.Message;
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(detail) ? "导出收尾事务失败" : detail,
                tran.ErrorException);
        }
    }
}
