using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using EasyGeneratePaper.App.Services;
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Data.Repositories;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Tests.App;

/// <summary>
/// The question bank the paper tests share, filled as the program fills it: two types, an origin
/// and the points 函数 / 一次函数, 二次函数 set up, one Word file imported, each question audited
/// (选择题 on 一次函数, 填空题 on 二次函数). The import splits the questions into the program folder
/// (AppContext.BaseDirectory), where the export reads them; Dispose removes those files.
/// </summary>
internal sealed class PaperBank(AppHost host, long choice, long blank, Dictionary<string, long> ids) : IDisposable
{
    public static readonly (string Question, string Answer, bool Blank, double Difficulty)[] Questions =
    [
        ("一次函数y=2x+1的图像经过哪几个象限？", "一、二、三象限", false, 3),
        ("直线y=-x+4与x轴的交点坐标是多少？", "(4,0)", false, 5),
        ("若一次函数y=kx+b中y随x增大而减小，求k的取值范围。", "k<0", false, 7),
        ("二次函数y=x²-4x+3的顶点坐标是____。", "(2,-1)", true, 5),
        ("抛物线y=2x²的对称轴是____。", "y轴", true, 8),
    ];

    public long Choice => choice;

    public long Blank => blank;

    public long Id(int question) => ids[Questions[question].Question];

    public static async Task<PaperBank> FillAsync(AppHost host)
    {
        var parameters = host.Get<IQuestionParameterService>();
        var choice = (await parameters.AddTypeAsync("选择题")).Id;
        var blank = (await parameters.AddTypeAsync("填空题")).Id;
        var origin = (await parameters.AddOriginAsync("期末卷")).Id;
        var tree = host.Get<ITestPointTreeService>();
        var root = (await tree.AddAsync(null, "函数")).Id;
        long[] points = [(await tree.AddAsync(root, "一次函数")).Id, (await tree.AddAsync(root, "二次函数")).Id];

        var file = WriteDocx(Path.Combine(host.Root, "题库.docx"),
            [.. Questions.SelectMany(q => new[] { "【题目】" + q.Question, "【答案】" + q.Answer })]);
        Assert.Equal(Questions.Length, (await host.Get<IQuestionImportService>().ImportAsync(file)).ImportedCount);

        // The audit page shows each pending question; its content tells which one it is.
        var ids = new Dictionary<string, long>();
        foreach (var pending in await host.Get<IRepository<TestQuestionDuplicateCheck>>().GetListAsync())
        {
            var question = Questions.Single(q => q.Question == pending.TestQuestionContent);
            ids[question.Question] = pending.TestQuestionId;
            await host.Get<IQuestionAuditService>().AuditAsync(new AuditSubmissionDto
            {
                TestQuestionId = pending.TestQuestionId,
                TestQuestionTypeId = question.Blank ? blank : choice,
                TestQuestionOrginId = origin,
                DifficultyValue = question.Difficulty,
                SelectedTestPointIds = [points[question.Blank ? 1 : 0]]
            });
        }
        return new PaperBank(host, choice, blank, ids);
    }

    /// <summary>Records an exported paper as the export does, its backups under the test folder.</summary>
    public Task StorePaperAsync(string name, params long[] questionIds) =>
        host.Get<IPaperExportFinalizeService>().FinalizeExportAsync(new PaperExportFinalizeRequest
        {
            PaperName = name,
            TestQuestionIds = questionIds,
            BackupRootDirectory = host.Root
        });

    public static string WriteDocx(string path, params string[] lines)
    {
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        document.AddMainDocumentPart().Document = new Document(new Body(lines.Select(line => new Paragraph(new Run(new Text(line))))));
        return path;
    }

    public static string ReadDocx(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        return document.MainDocumentPart!.Document.Body!.InnerText;
    }

    public void Dispose()
    {
        foreach (var id in ids.Values)
            foreach (var file in Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "ExerciseBank"), $"{id}*"))
                File.Delete(file);
    }
}

/// <summary>What the user picks in the file dialogs.</summary>
internal sealed class PickedPaths : IFileDialogService
{
    public string? File { get; set; }

    public string? Folder { get; set; }

    public int FolderPicks { get; private set; }

    public string? PickOpenDocxFile() => File;

    public string? PickFolder()
    {
        FolderPicks++;
        return Folder;
    }

    public string? PickOpenExcelFile() => null;

    public string? PickOpenWordFile() => null;

    public string? PickSaveExcelFile(string suggestedFileName) => null;

    public string? PickOcrSourceFile() => null;

    public string? PickOcrExportFolder(string title = "选择导出文件夹") => null;
}
