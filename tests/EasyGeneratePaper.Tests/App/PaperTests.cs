/*
 * Drives the paper pages' view models against an AppHost whose file dialogs return what
 * PickedPaths holds. The pages covered are home counts, manual filtering and the basket,
 * intelligent generation, preview with Word export, history and the identifier tool, plus their
 * warnings. Most tests fill the question bank through BankAsync, which keeps it in a field so
 * Dispose can remove the split question files it wrote under the program folder. Exports also
 * write a PaperDoc folder under the program folder, and each export test deletes it by the paper
 * name as the file system sees it.
 */
using EasyGeneratePaper.App.ViewModels;
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Data.Repositories;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.DependencyInjection;

namespace EasyGeneratePaper.Tests.App;

/// <summary>
/// Jobs 4 and 11 to 15. Where a command's method names a WPF type (opening PreviewPaperWindow,
/// MessageBox, the Dispatcher), the test does what that method does, in its order.
/// </summary>
[Collection("App")]
public sealed class PaperTests : IDisposable
{
    private readonly PickedPaths _picked = new();
    private readonly AppHost _host;
    /// <summary>
    /// Null until a test calls BankAsync; tests that never fill a bank leave nothing for Dispose to
    /// clean.
    /// </summary>
    private PaperBank? _bank;

    public PaperTests() => _host = new AppHost(_picked);

    public void Dispose()
    {
        // The bank's question files sit in the program folder rather than the host root, so the
        // bank removes them itself.
        _bank?.Dispose();
        _host.Dispose();
    }

    private async Task<PaperBank> BankAsync() => _bank = await PaperBank.FillAsync(_host);

    /// <summary>As PreviewPaperWindow builds its view model and PrepareAsync loads it.</summary>
    private async Task<PreviewPaperViewModel> PreviewAsync(IReadOnlyList<ManualPaperQuestionDto> questions, bool skipFinalizeExport)
    {
        // The extra arguments fill the constructor parameters the container cannot supply: the
        // question list, whether recording the export is skipped, and an empty string for the last
        // one.
        var preview = ActivatorUtilities.CreateInstance<PreviewPaperViewModel>(_host.Provider, questions, skipFinalizeExport, string.Empty);
        await preview.InitializeAsync();
        return preview;
    }

    private async Task<ManualPaperViewModel> ManualAsync()
    {
        var manual = _host.Get<ManualPaperViewModel>();
        await manual.InitializeAsync();
        // Single checks that the tree has exactly one root and returns it; checking the root also
        // checks its two children, which is where the questions are audited.
        Assert.Single(manual.Nodes).IsChecked = true;
        return manual;
    }

    private static async Task SearchAsync(ManualPaperViewModel manual, long typeId)
    {
        // Single throws if the type was not loaded by InitializeAsync, so a missing type fails
        // here rather than as an empty search.
        manual.SelectedType = manual.Types.Single(t => t.Id == typeId);
        await manual.SearchCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task Home_ShowsCountsOfStoredQuestionsPointsAndPapers_CurrentOnEachVisit()
    {
        var bank = await BankAsync();
        await bank.StorePaperAsync("上周测验", bank.Id(0));
        await bank.StorePaperAsync("今日测验", bank.Id(1));
        var history = _host.Get<IRepository<GeneratePaperHistory>>();
        var lastWeek = (await history.GetListAsync()).Single(p => p.PaperName == "上周测验");
        // Backdating one paper by a week leaves two papers stored but only one made today.
        lastWeek.CreateTime = DateTime.Today.AddDays(-7);
        await history.UpdateAsync(lastWeek);

        var home = _host.Visit<HomePageViewModel>("Home");
        await home.InitializeAsync();
        // 5 imported questions, 3 points (the root 函数 and its two children), 2 papers, 1 of them
        // today.
        Assert.Equal((5, 3, 2, 1), (home.QuestionCount, home.KnowledgePointCount, home.PaperCount, home.TodayPaperCount));

        await bank.StorePaperAsync("课后练习", bank.Id(2));
        // A fresh visit is needed because the counts are read in InitializeAsync; the third paper
        // is today's, giving 3 papers and 2 today.
        home = _host.Visit<HomePageViewModel>("Home");
        await home.InitializeAsync();
        Assert.Equal((5, 3, 3, 2), (home.QuestionCount, home.KnowledgePointCount, home.PaperCount, home.TodayPaperCount));
    }

    [Fact]
    public async Task ManualPaper_FilterAndBasket_CountsPerType()
    {
        var bank = await BankAsync();
        var manual = await ManualAsync();

        // With minimum difficulty 4, the choice questions of difficulty 5 and 7 pass and the one
        // of 3 is dropped.
        manual.MinDifficulty = 4;
        await SearchAsync(manual, bank.Choice);
        Assert.Equal([bank.Id(1), bank.Id(2)], manual.Items.Select(q => q.TestQuestionId));
        Assert.Equal("1 / 1", manual.PageInfoText);
        // Both choice results go into the basket; after the blank search the first result,
        // difficulty 5, joins them.
        manual.ToggleBasketCommand.Execute(manual.PageSlots[0]);
        manual.ToggleBasketCommand.Execute(manual.PageSlots[1]);
        await SearchAsync(manual, bank.Blank);
        manual.ToggleBasketCommand.Execute(manual.Items[0]);

        Assert.Equal([("填空题", 1), ("选择题", 2)], manual.BasketTypeStats.Select(s => (s.TypeName, s.Count)));
        // The three basket difficulties are 5, 7 and 5: 17 / 3 = 5.67, shown to one decimal as
        // 5.7.
        Assert.Equal("5.7", manual.BasketAverageDifficultyText);

        // A new search brings the basket's questions back as new instances; removing one from the
        // basket panel also resets its button in the results.
        await SearchAsync(manual, bank.Choice);
        // This is the basket's own instance; after the new search the matching result row is a
        // different object, which the next asserts check separately.
        var removed = manual.BasketItems[0];
        manual.ToggleBasketCommand.Execute(removed);
        Assert.False(removed.IsInBasket);
        Assert.False(manual.Items.Single(q => q.TestQuestionId == removed.TestQuestionId).IsInBasket);
        Assert.Equal([("填空题", 1), ("选择题", 1)], manual.BasketTypeStats.Select(s => (s.TypeName, s.Count)));
        // Three questions were in the basket and one was removed, leaving two.
        Assert.Equal(2, manual.BasketTotalCount);
    }

    [Fact]
    public async Task IntelligentPaper_ComputesPaperFromStoredPool_ShowsFitness()
    {
        var bank = await BankAsync();
        var intelligent = _host.Get<IntelligentPaperViewModel>();
        await intelligent.InitializeAsync();
        // Checking the single root selects the whole tree, which the text reports as three points.
        Assert.Single(intelligent.Nodes).IsChecked = true;
        Assert.Equal("已选 3 个考点", intelligent.CheckedPointCountText);
        var choice = intelligent.QuestionTypes.Single(t => t.Id == bank.Choice);
        // Two choice questions and one blank question are requested.
        intelligent.IncreaseCountCommand.Execute(choice);
        intelligent.IncreaseCountCommand.Execute(choice);
        intelligent.IncreaseCountCommand.Execute(intelligent.QuestionTypes.Single(t => t.Id == bank.Blank));
        // The expected fitness below is 83.3, so a target of 83 is reachable with the only valid
        // mix.
        intelligent.TargetFitness = 83;

        await intelligent.GenerateCommand.ExecuteAsync(null);

        // Two of the three points are covered (the parent holds none); the only mix averaging 5
        // is 3 + 7 + 5, so the fitness is 100 × (0.5 × 2/3 + 0.5 × 1). (ProgressText is not read:
        // without a UI thread the engine's progress reports may land after the final text.)
        Assert.True(intelligent.IsConfirmMode);
        Assert.Equal("已生成符合要求的试卷，试卷难度值：5，试卷适应度：83.3，是否预览试卷？", intelligent.MessageText);
    }

    [Fact]
    public async Task PreviewAndExport_WritesBasketToWord_RecordsHistoryAndUseCounts()
    {
        var bank = await BankAsync();
        var manual = await ManualAsync();
        await SearchAsync(manual, bank.Blank);
        // A copy of the results is iterated, so the loop does not depend on whether toggling
        // changes Items.
        foreach (var question in manual.Items.ToList()) manual.ToggleBasketCommand.Execute(question);
        await SearchAsync(manual, bank.Choice);
        foreach (var question in manual.Items.ToList()) manual.ToggleBasketCommand.Execute(question);

        // The basket now holds all five questions.
        var preview = await PreviewAsync(manual.BasketItems.ToList(), skipFinalizeExport: false);
        // Types in their set order, easier first within a type; without Office the PDF preview fails.
        Assert.Equal(Enumerable.Range(0, 5).Select(bank.Id), preview.QuestionCards.Select(c => c.TestQuestionId));
        Assert.Null(preview.PreviewPdfPath);
        Assert.Equal("试卷预览生成失败，请重试。", preview.MessageText);
        // No card has HTML to render either, so nothing in the view would hide the cards' loading layer.
        Assert.All(preview.QuestionCards, c => Assert.Null(c.QuestionHtmlPath));
        Assert.False(preview.IsCardsLoading);
        // Moving the first card down swaps the first two choice questions, which is why the
        // exported order below starts 1, 0.
        await preview.MoveDownCommand.ExecuteAsync(preview.QuestionCards[0]);
        // The surrounding spaces are trimmed: the file names, the PaperDoc folder and the history
        // record all use 函数单元测验.
        preview.PaperName = " 函数单元测验 ";
        // Export asks for a folder through the dialog, which returns this one.
        _picked.Folder = Directory.CreateDirectory(Path.Combine(_host.Root, "导出")).FullName;

        await preview.ExportCommand.ExecuteAsync(null);
        preview.Cleanup();
        // This folder is outside the host root, so the host's cleanup does not cover it.
        Directory.Delete(Path.Combine(AppContext.BaseDirectory, "PaperDoc", "函数单元测验"), true);

        Assert.Equal("导出成功", preview.MessageTitle);
        int[] order = [1, 0, 2, 3, 4];
        var q = PaperBank.Questions;
        // The question paper holds the title, then each section heading with its count; numbering
        // runs on across sections, so the blank section starts at 4.
        Assert.Equal("函数单元测验一、选择题（本大题共 3 道小题）" + string.Concat(order[..3].Select((i, n) => $"{n + 1}. {q[i].Question}"))
            + "二、填空题（本大题共 2 道小题）" + string.Concat(order[3..].Select((i, n) => $"{n + 4}. {q[i].Question}")),
            PaperBank.ReadDocx(Path.Combine(_picked.Folder, "函数单元测验-试卷.docx")));
        // The answer paper numbers each choice answer in the exported order.
        Assert.Contains(string.Concat(order[..3].Select((i, n) => $"{n + 1}. 【答案】{q[i].Answer}")),
            PaperBank.ReadDocx(Path.Combine(_picked.Folder, "函数单元测验-答案.docx")));
        // The commented paper puts each question before its answer and a number marker.
        Assert.Contains($"4. {q[3].Question}【答案】{q[3].Answer}【题目编号】",
            PaperBank.ReadDocx(Path.Combine(_picked.Folder, "函数单元测验-讲评卷.docx")));

        var paper = Assert.Single((await _host.Get<IPaperHistoryService>().SearchAsync(new PaperHistorySearchRequest())).Items);
        // The difficulty is the mean of all five: (3 + 5 + 7 + 5 + 8) / 5 = 5.6; 手动组卷 marks a
        // manual paper.
        Assert.Equal(("函数单元测验", "手动组卷", 5.6), (paper.PaperName, paper.GeneratePaperWay, paper.DifficultyValue));
        // Each question went into one exported paper, so every use count is 1.
        Assert.All(await _host.Get<IRepository<TestQuestionContentSource>>().GetListAsync(), s => Assert.Equal(1, s.UseTimes));
    }

    [Fact]
    public async Task Export_NameWithASlash_WritesTheFilesIntoThePickedFolder()
    {
        var bank = await BankAsync();
        var manual = await ManualAsync();
        await SearchAsync(manual, bank.Blank);
        manual.ToggleBasketCommand.Execute(manual.Items[0]);
        var preview = await PreviewAsync(manual.BasketItems.ToList(), skipFinalizeExport: false);
        // A slash cannot appear in a file name, so the files and the PaperDoc folder use 高一_期中
        // while the document title keeps the slash.
        preview.PaperName = "高一/期中";
        _picked.Folder = _host.Root;

        await preview.ExportCommand.ExecuteAsync(null);
        preview.Cleanup();

        Assert.Equal("导出成功", preview.MessageTitle);
        Directory.Delete(Path.Combine(AppContext.BaseDirectory, "PaperDoc", "高一_期中"), true);
        Assert.StartsWith("高一/期中", PaperBank.ReadDocx(Path.Combine(_host.Root, "高一_期中-试卷.docx")));
    }

    [Fact]
    public async Task History_SearchesByName_Pages_ReopensPaperWithoutRecordingIt()
    {
        var bank = await BankAsync();
        await bank.StorePaperAsync("期末复习卷", [.. Enumerable.Range(0, 5).Select(bank.Id)]);
        // Ten more papers make eleven, one more than a page of ten holds.
        for (var i = 1; i <= 10; i++) await bank.StorePaperAsync($"周测{i}", bank.Id(0));
        var history = _host.Get<PaperHistoryViewModel>();

        await history.InitializeAsync();
        Assert.Equal((11, 10), (history.TotalCount, history.Items.Count));
        Assert.Equal([1, 2], history.PageNumbers.Select(p => p.Number));
        // Page two holds the eleventh item, the first paper stored, so the list puts newer papers
        // first.
        await history.GoToPageCommand.ExecuteAsync(2);
        Assert.Equal("期末复习卷", Assert.Single(history.Items).PaperName);
        Assert.True(history.PageNumbers[1].IsCurrent);

        // Typing a name searches once the typing pauses (350 ms).
        var searched = new TaskCompletionSource();
        // The keyword search runs after a delay rather than through an awaited command, so the
        // test waits for IsLoading to drop back to false; TrySetResult ignores any later loads.
        history.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(history.IsLoading) && !history.IsLoading) searched.TrySetResult();
        };
        history.Keyword = "周测1";
        // The timeout makes a search that never finishes fail the test instead of hanging it.
        await searched.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Only 周测1 and 周测10 contain the keyword; 周测10 was stored later, so it is listed first.
        Assert.Equal(["周测10", "周测1"], history.Items.Select(p => p.PaperName));
        Assert.Equal((1, false), (history.CurrentPage, history.HasNextPage));

        // View: restore the paper's questions, then preview them with recording skipped.
        var stored = (await _host.Get<IPaperHistoryService>().SearchAsync(new PaperHistorySearchRequest { Keyword = "期末" })).Items[0];
        // Skipping the finalize step makes exporting a stored paper add no new history record.
        var preview = await PreviewAsync(await _host.Get<IPaperHistoryService>().RestoreQuestionsAsync(stored.PaperData!), skipFinalizeExport: true);
        Assert.Equal(Enumerable.Range(0, 5).Select(bank.Id), preview.QuestionCards.Select(c => c.TestQuestionId));
        Assert.Equal("选择题 3 题  填空题 2 题", preview.TypeStatsText);
        preview.PaperName = "期末复习卷";
        _picked.Folder = _host.Root;
        await preview.ExportCommand.ExecuteAsync(null);
        preview.Cleanup();
        Assert.Equal("导出成功", preview.MessageTitle);
        // Still eleven records: the re-export was not recorded.
        Assert.Equal(11, (await _host.Get<IPaperHistoryService>().SearchAsync(new PaperHistorySearchRequest())).TotalCount);
    }

    [Fact]
    public async Task AutoAddIdentifier_WritesMarkedCopyBesideTheFile()
    {
        // Two numbered questions, each followed by an answer line; the tool replaces the numbering
        // and the 答案： prefix with markers.
        _picked.File = PaperBank.WriteDocx(Path.Combine(_host.Root, "月考.docx"), "1、1+1=?", "答案：2", "2.计算2+2=?", "答案：4");
        _picked.Folder = _host.Root;
        var identifiers = _host.Get<AutoAddIdentifierViewModel>();
        // A folder alone leaves Process disabled; it also needs a file.
        identifiers.SelectFolderCommand.Execute(null);
        Assert.False(identifiers.ProcessCommand.CanExecute(null));
        // SelectFile: the picked .docx becomes the selection (SetSelectedFile names MessageBox).
        identifiers.SelectedFilePath = _picked.PickOpenDocxFile()!;
        Assert.True(identifiers.ProcessCommand.CanExecute(null));

        // Process: the output path is built first; none exists, so it runs with overwriting on.
        var service = _host.Get<IAutoAddIdentifierService>();
        var output = service.BuildOutputPath(identifiers.SelectedFilePath, identifiers.SelectedFolderPath);
        Assert.False(File.Exists(output));
        // True turns overwriting on, as the page does when the output path does not exist yet.
        var result = await service.ProcessAsync(identifiers.SelectedFilePath, identifiers.SelectedFolderPath, true);

        Assert.Equal((2, 2), (result.QuestionMarkerCount, result.AnswerMarkerCount));
        // The marked copy goes into the chosen folder, named after the source with [已加标识符]
        // appended.
        Assert.Equal(Path.Combine(_host.Root, "月考[已加标识符].docx"), output);
        Assert.Equal("【题目】1+1=?【答案】2【题目】计算2+2=?【答案】4", PaperBank.ReadDocx(output));
    }

    [Fact]
    public async Task ErrorPaths_BlankNameEmptyBasketMissingConditions_ShowWarnings()
    {
        // With an empty list and no name, the name check comes first; the empty-basket check only
        // shows once a name is set.
        var preview = await PreviewAsync([], skipFinalizeExport: false);
        await preview.ExportCommand.ExecuteAsync(null);
        Assert.Equal("请输入试卷名称。", preview.MessageText);
        preview.PaperName = "空卷";
        await preview.ExportCommand.ExecuteAsync(null);
        Assert.Equal("试题篮为空，无法导出试卷。", preview.MessageText);
        // Neither warning reached the folder dialog.
        Assert.Equal(0, _picked.FolderPicks);

        var bank = await BankAsync();
        var manual = _host.Get<ManualPaperViewModel>();
        await manual.InitializeAsync();
        // No point is checked yet, so the search stops at the first condition.
        await manual.SearchCommand.ExecuteAsync(null);
        Assert.Equal("请至少选择一个考点。", manual.MessageText);
        manual.Nodes[0].IsChecked = true;
        // A point is now checked, but no type is selected.
        await manual.SearchCommand.ExecuteAsync(null);
        Assert.Equal("请选择题目题型。", manual.MessageText);

        var intelligent = _host.Get<IntelligentPaperViewModel>();
        await intelligent.InitializeAsync();
        intelligent.Nodes[0].IsChecked = true;
        // A point is checked but every type count is still zero.
        await intelligent.GenerateCommand.ExecuteAsync(null);
        Assert.Equal("请至少为一种题型设置题量。", intelligent.MessageText);
        // Three blank questions are asked for, but the bank holds only two.
        intelligent.QuestionTypes.Single(t => t.Id == bank.Blank).Count = 3;
        await intelligent.GenerateCommand.ExecuteAsync(null);
        Assert.Equal(("生成失败：约束条件不满足", "符合条件的题目不足：有题型需要 3 道，候选题仅 2 道，请减少题量或放宽筛选条件。"),
            (intelligent.ProgressText, intelligent.MessageText));
        intelligent.QuestionTypes.Single(t => t.Id == bank.Blank).Count = 1;
        // One blank question covers one of the three points, so by the weighting above the fitness
        // stays at most 100 × (0.5 × 1/3 + 0.5) = 66.7, and a target of 100 is not met.
        intelligent.TargetFitness = 100;
        await intelligent.GenerateCommand.ExecuteAsync(null);
        Assert.Equal(("生成结束", false), (intelligent.MessageTitle, intelligent.IsConfirmMode));
    }
}
