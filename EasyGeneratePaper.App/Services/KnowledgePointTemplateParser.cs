/*
 * Turns the first worksheet of a knowledge-point template into one level path per data row, plus
 * per-row error messages. Row 1 holds one header per level. Each later row writes only the levels
 * that change, and blank cells inherit the value from the rows above, so each parent needs to
 * appear only once. Rows with problems are reported in Errors and skipped, and parsing carries on.
 */
using EasyGeneratePaper.Services.Dtos;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace EasyGeneratePaper.App.Services;

public class KnowledgePointTemplateParseResult
{
    public int LevelCount { get; set; }
    public List<KnowledgePointImportPathDto> Paths { get; set; } = [];
    public List<string> Errors { get; set; } = [];
}

public sealed class KnowledgePointTemplateParser
{
    public const string TemplateFileName = "考点模板.xlsx";

    /// <summary>
    /// 解析考点模板，返回层级列表结构。
    /// </summary>
    public KnowledgePointTemplateParseResult Parse(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath, nameof(filePath));

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("找不到模板文件", filePath);
        }

        using var wb = new XLWorkbook(filePath);
        if (wb.Worksheets.Count == 0)
        {
            throw new InvalidOperationException("Excel 文件中没有工作表");
        }

        var ws = wb.Worksheets.First();
        var levelCount = 0;
        // Counts consecutive non-blank header cells from column A and stops at the first gap:
        // headers Root, L1, blank, L3 give 2, and column D is then ignored.
        while (!string.IsNullOrWhiteSpace(ws.Cell(1, levelCount + 1).GetString()?.Trim()))
        {
            levelCount++;
        }

        if (levelCount < 2)
        {
            throw new InvalidOperationException("模板表头至少需要 2 列（根节点 + 至少一级子考点），请使用正确的考点模板");
        }

        var result = new KnowledgePointTemplateParseResult { LevelCount = levelCount };
        // currentRow carries values across rows, and writing column c clears the deeper levels.
        // For example, row A,B,C gives [A,B,C]; a next row with only D in column 3 gives [A,B,D];
        // a next row with only E in column 2 gives [A,E].
        var currentRow = new string?[levelCount];
        var lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;

        // Rows whose first levelCount cells are all blank are skipped without an error.
        for (var row = 2; row <= lastRow; row++)
        {
            var hasValue = false;
            for (var col = 1; col <= levelCount; col++)
            {
                var val = ws.Cell(row, col).GetString()?.Trim();
                if (string.IsNullOrWhiteSpace(val))
                {
                    continue;
                }

                hasValue = true;
                var levelIndex = col - 1;
                currentRow[levelIndex] = val;

                for (var clear = levelIndex + 1; clear < levelCount; clear++)
                {
                    currentRow[clear] = null;
                }
            }

            if (!hasValue)
            {
                continue;
            }

            // The root slot is never cleared once set, so this error can only hit rows that come
            // before the first root value.
            if (string.IsNullOrEmpty(currentRow[0]))
            {
                result.Errors.Add($"第 {row} 行：缺少根节点（第 1 列）");
                continue;
            }

            // 只保留到最后一个非空层级，允许叶子节点少填（例如第3列空表示在第2层就结束）
            var effectiveLevels = levelCount;
            while (effectiveLevels > 0 && string.IsNullOrEmpty(currentRow[effectiveLevels - 1]))
            {
                effectiveLevels--;
            }

            var levels = new List<string>(effectiveLevels);
            for (var i = 0; i < effectiveLevels; i++)
            {
                levels.Add(currentRow[i]!);
            }

            result.Paths.Add(new KnowledgePointImportPathDto
            {
                RowNumber = row,
                Levels = levels,
            });
        }

        return result;
    }
}
