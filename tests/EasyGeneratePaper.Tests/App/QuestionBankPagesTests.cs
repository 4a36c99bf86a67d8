/*
 * Exercises the question-bank pages through their view models: Word import, the duplicate check,
 * audit, correction, the knowledge-point tree with its Excel template, and question types and
 * origins. Each test gets a fresh AppHost whose file dialogs all return UserPicks.Path, so a test
 * sets that path before a command opens a dialog. The helpers insert rows straight into the
 * pending table, or send them through the audit service. That lets a test start at any stage: just
 * imported, duplicate-checked, or stored in the bank.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using EasyGeneratePaper.App.Services;
using EasyGeneratePaper.App.ViewModels;
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Data.Repositories;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Tests.App;

/// <summary>
/// Jobs 5 to 10 driven through the page view models as the App registers them; the file dialog
/// returns the path a user would pick.
/// </summary>
[Collection("App")]
public sealed class QuestionBankPagesTests : IDisposable
{
    /// <summary>
    /// The duplicate test derives two near copies from this text by swapping one word, and the
    /// correction test finds it by a phrase inside it.
    /// </summary>
    private const string StoredText = "已知函数f(x)=x²+2x+1，求函数f(x)在区间0到2上的最大值与最小值。";

    private readonly UserPicks _picks = new();
    private readonly AppHost _host;

    public QuestionBankPagesTests() => _host = new AppHost(_picks);

    public void Dispose() => _host.Dispose();

    private T Get<T>() where T : notnull => _host.Get<T>();

    [Fact]
    public async Task Import_WordFileWithTwoQuestions_StoresThemForTheDuplicateCheck()
    {
        // The Word file holds two question and answer pairs written with the import's markers.
        _picks.Path = Path.Combine(_host.Root, "试题.docx");
        using (var document = WordprocessingDocument.Create(_picks.Path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            document.AddMainDocumentPart().Document = new Document(new Body(
                new[] { "【题目】1+1=?", "【答案】2", "【题目】2+3=?", "【答案】5" }
                    .Select(line => new Paragraph(new Run(new Text(line))))));
        }
        var vm = Get<QuestionImportViewModel>();

        vm.SelectFileCommand.Execute(null);
        Assert.Equal("试题.docx", vm.SelectedFileName);
        await vm.ImportCommand.ExecuteAsync(null);
        // Awaits the background HTML step: with no Word or WPS here every file fails and none is marked.
        await Get<IQuestionImportService>().CancelPendingHtmlConversionAsync();

        Assert.Equal("导入成功：共导入 2 道题。", vm.ImportSummary);
        // Once the import has succeeded, the page turns importing off.
        Assert.False(vm.CanImport);
        var stored = await Get<IRepository<TestQuestionDuplicateCheck>>().GetListAsync();
        // The rows are ordered by content because the stored order is not part of what is checked.
        Assert.Equal(["1+1=?", "2+3=?"], stored.OrderBy(q => q.TestQuestionContent).Select(q => q.TestQuestionContent));
        // The duplicate check has already run and marked neither row as a duplicate; with no
        // converter, none is marked as converted to HTML.
        Assert.All(stored, q => Assert.True(q.IsDuplicateCheck && !q.IsDuplicateTestQuestion && !q.IsToHtml));
        // Each question's answer is split into its own Word file in the program's ExerciseBank
        // folder, named by the question id.
        Assert.All(stored, q => Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "ExerciseBank", $"{q.TestQuestionId}答案.docx"))));
    }

    [Fact]
    public async Task DuplicateCheck_ShowsNearCopyAgainstStored_KeepsOneAndDropsTheOther()
    {
        // Question 100 is stored in the bank; questions 1 and 2 are inserted unchecked, so
        // CheckDuplicatesAsync compares both against it.
        var storedId = await AddStoredQuestionAsync(await SeedParametersAsync());
        // Swapping 与 for 和 changes a single character, so the text stays a near copy of the stored
        // one.
        await AddCheckedQuestionAsync(1, StoredText.Replace("与", "和"), checkedYet: false);
        await AddCheckedQuestionAsync(2, StoredText.Replace("与", "及"), checkedYet: false);
        await Get<IQuestionDuplicateCheckService>().CheckDuplicatesAsync();
        var vm = Get<QuestionDuplicateCheckViewModel>();
        var checks = Get<IRepository<TestQuestionDuplicateCheck>>();

        await vm.LoadNextAsync();
        // Question 1 comes first; the helper offsets each row's InputDateTime by its id in
        // minutes, so row 1 is the earlier one.
        Assert.Equal((storedId, 1L), (vm.CurrentItem!.DatabaseTestQuestionId, vm.CurrentItem.DuplicateCheckTestQuestionId));
        Assert.Equal("待确认相似题：2道", vm.PendingCountText);

        // Confirming as new keeps row 1 and marks it as not a duplicate, then the page moves on to
        // question 2.
        await vm.ConfirmAsNewCommand.ExecuteAsync(null);
        Assert.False((await checks.GetByIdAsync(1L))!.IsDuplicateTestQuestion);
        Assert.Equal(2L, vm.CurrentItem!.DuplicateCheckTestQuestionId);

        // Confirming as a duplicate deletes row 2 from the pending table; with no pairs left, the
        // page is empty.
        await vm.ConfirmAsDuplicateCommand.ExecuteAsync(null);
        Assert.Null(await checks.GetByIdAsync(2L));
        Assert.True(vm.IsEmpty);
    }

    [Fact]
    public async Task Audit_CheckedQuestionWithPointTypeAndOrigin_GoesIntoTheBank_NextVisitShowsNewOnes()
    {
        var (type, origin, point) = await SeedParametersAsync();
        await AddCheckedQuestionAsync(1, "第一题");
        await AddCheckedQuestionAsync(2, "第二题");
        var vm = _host.Visit<QuestionAuditViewModel>("QuestionAudit");

        await vm.InitializeAsync();
        Assert.Equal(2, vm.TotalCount);
        // Only the leaf point under the single root is checked.
        vm.Nodes.Single().Children.Single(n => n.Id == point.Id).IsChecked = true;
        vm.SelectedType = vm.Types.Single();
        vm.SelectedOrigin = vm.Origins.Single();
        vm.DifficultyValue = 6;
        await vm.AuditCommand.ExecuteAsync(null);

        // No message dialog opened, so the audit succeeded.
        Assert.False(vm.IsMessageOpen);
        // Question 1 has left the pending list, leaving question 2.
        Assert.Equal(1, vm.TotalCount);
        var source = Assert.Single(await Get<IRepository<TestQuestionContentSource>>().GetListAsync());
        // The d suffix makes the expected difficulty a double, matching the stored field.
        Assert.Equal((1L, type.Id, origin.Id, 6d), (source.TestQuestionId, source.TestQuestionType, source.TestQuestionOrgin, source.DifficultyValue));
        Assert.Contains(await Get<IRepository<TestQuestionAudited>>().GetListAsync(), a => a.TestQuestionId == 1 && a.TestPointId == point.Id);
        // Its pending row is gone, so a second submission fails in the transaction and says so.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Get<IQuestionAuditService>().AuditAsync(
            new AuditSubmissionDto { TestQuestionId = 1, SelectedTestPointIds = [point.Id] }));

        await AddCheckedQuestionAsync(3, "第三题");
        vm = _host.Visit<QuestionAuditViewModel>("QuestionAudit");
        await vm.InitializeAsync();
        // A new visit reloads the list: question 2, still pending, plus the new question 3 make
        // two.
        Assert.Equal(2, vm.TotalCount);
    }

    [Fact]
    public async Task Correction_FindsByNumberAndContent_ReverseAuditReturnsItToTheDuplicateCheck()
    {
        var storedId = await AddStoredQuestionAsync(await SeedParametersAsync());
        // The audit assigns QuestionNo; searching by it in the default mode finds the question.
        var number = (await Get<IRepository<TestQuestionContentSource>>().GetListAsync()).Single().QuestionNo!;
        var vm = Get<QuestionCorrectionViewModel>();
        await vm.InitializeAsync();

        vm.SearchKeyword = number;
        await vm.SearchCommand.ExecuteAsync(null);
        Assert.Equal(storedId, vm.Items.Single().TestQuestionId);
        // The default mode does not search content, so this phrase finds nothing until mode 1 is
        // chosen.
        vm.SearchKeyword = "区间0到2";
        await vm.SearchCommand.ExecuteAsync(null);
        Assert.True(vm.IsEmpty);
        vm.SearchModeIndex = 1;
        await vm.SearchCommand.ExecuteAsync(null);
        Assert.Equal(storedId, vm.Items.Single().TestQuestionId);

        // Reversing the found question removes its bank and point rows and puts its content back
        // in the pending table under the same id.
        await vm.ReverseCommand.ExecuteAsync(null);

        Assert.True(vm.IsEmpty);
        Assert.Empty(await Get<IRepository<TestQuestionAudited>>().GetListAsync());
        Assert.Equal(StoredText, (await Get<IRepository<TestQuestionDuplicateCheck>>().GetByIdAsync(storedId))!.TestQuestionContent);
        // That makes it the only question waiting for audit.
        Assert.Equal(1, await Get<IQuestionAuditService>().GetPendingCountAsync());
        // The bank row is gone, so reversing again fails in the transaction and says so.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Get<IQuestionCorrectionService>().ReverseAuditAsync(storedId));
    }

    [Fact]
    public async Task KnowledgePoints_EditTheTree_DownloadTheTemplate_ImportThreeLevels()
    {
        var vm = Get<KnowledgePointManagementViewModel>();
        await vm.LoadCommand.ExecuteAsync(null);
        await AddNodeAsync(vm, vm.AddRootCommand, "函数");
        vm.SelectedNode = vm.Nodes.Single();
        await AddNodeAsync(vm, vm.AddChildCommand, "一次函数");
        await AddNodeAsync(vm, vm.AddChildCommand, "二次函数");
        // The second child, 二次函数, is selected for renaming.
        vm.SelectedNode = vm.Nodes[0].Children[1];
        vm.EditCommand.Execute(null);
        vm.EditText = "二次函数与方程";
        await vm.ConfirmEditCommand.ExecuteAsync(null);
        await vm.MoveUpCommand.ExecuteAsync(null);
        // The stored tree shows the renamed point moved up ahead of 一次函数.
        Assert.Equal(["二次函数与方程", "一次函数"], (await Get<ITestPointTreeService>().GetTreeAsync())[0].Children.Select(n => n.NodeText));

        vm.SelectedNode = vm.Nodes[0];
        vm.PrepareDeleteCommand.Execute(null);
        // The warning counts the two children; confirming removes the whole subtree from both the
        // view and the store.
        Assert.Contains("该考点下有 2 个子考点", vm.DeleteConfirmMessage);
        await vm.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.Empty(vm.Nodes);
        Assert.Empty(await Get<ITestPointTreeService>().GetTreeAsync());

        _picks.Path = Path.Combine(_host.Root, "我的考点.xlsx");
        vm.OpenImportDialogCommand.Execute(null);
        // The save dialog returns the picked path, so the template lands where the test then opens
        // it.
        vm.DownloadTemplateCommand.Execute(null);
        Assert.Equal($"模板已保存到：{_picks.Path}", vm.ImportSummary);
        using (var book = new XLWorkbook(_picks.Path))
        {
            var sheet = book.Worksheet(1);
            sheet.Cell(2, 1).Value = "函数";
            sheet.Cell(2, 2).Value = "二次函数";
            sheet.Cell(2, 3).Value = "顶点式";
            // Row 3 fills only the third level, and the import places it under the 函数 / 二次函数 of
            // the row above.
            sheet.Cell(3, 3).Value = "一般式";
            book.Save();
        }
        await vm.SelectImportFileCommand.ExecuteAsync(null);
        // Three levels across two rows give four points: 函数, 二次函数, 顶点式 and 一般式.
        Assert.Equal("检测到了 3 级考点结构，共解析了 2 行数据，父子考点共计 4 个，请确认是否需要导入数据？", vm.DetectionSummary);
        await vm.ImportDataCommand.ExecuteAsync(null);

        Assert.Equal("导入成功：共计新增 4 个父子考点.", vm.ImportSummary);
        var leaves = vm.Nodes.Single(n => n.NodeText == "函数").Children.Single(n => n.NodeText == "二次函数").Children;
        Assert.Equal(["顶点式", "一般式"], leaves.Select(n => n.NodeText));
    }

    [Fact]
    public async Task KnowledgePoints_ImportUnderAStoredPoint_ReusesIt()
    {
        var vm = Get<KnowledgePointManagementViewModel>();
        await vm.LoadCommand.ExecuteAsync(null);
        await AddNodeAsync(vm, vm.AddRootCommand, "函数");
        _picks.Path = Path.Combine(_host.Root, "考点.xlsx");
        using (var book = new XLWorkbook())
        {
            // A two-level sheet whose first level names a point that already exists in the tree.
            book.AddWorksheet("考点").Cell(1, 1).InsertData(new[] { new[] { "一级考点", "二级考点" }, ["函数", "二次函数"] });
            book.SaveAs(_picks.Path);
        }
        vm.OpenImportDialogCommand.Execute(null);
        await vm.SelectImportFileCommand.ExecuteAsync(null);
        await vm.ImportDataCommand.ExecuteAsync(null);

        // Only 二次函数 is new; 函数 is matched by name and reused, not added again.
        Assert.Equal("导入成功：共计新增 1 个父子考点.", vm.ImportSummary);
        Assert.Equal("二次函数", Assert.Single(Assert.Single(vm.Nodes).Children).NodeText);
    }

    [Fact]
    public async Task QuestionParameters_AddRenameReorderDisableAndEnable_TypesAndOrigins()
    {
        var vm = Get<QuestionParameterSettingsViewModel>();
        var service = Get<IQuestionParameterService>();
        // The loop runs the same steps on both tabs, which share a common type.
        foreach (var tab in new[] { vm.QuestionTypes, vm.QuestionOrigins })
        {
            await tab.LoadCommand.ExecuteAsync(null);
            foreach (var name in new[] { "甲", "乙" })
            {
                // AddCommand opens the dialog, and ConfirmEditCommand saves whatever EditText
                // holds.
                tab.AddCommand.Execute(null);
                tab.EditText = name;
                await tab.ConfirmEditCommand.ExecuteAsync(null);
            }
            tab.SelectedItem = tab.Items[0];
            tab.EditCommand.Execute(null);
            tab.EditText = "丙";
            await tab.ConfirmEditCommand.ExecuteAsync(null);
            // 甲 has been renamed 丙, and moving it down puts it after 乙.
            await tab.MoveDownCommand.ExecuteAsync(null);
            Assert.Equal(["乙", "丙"], tab.Items.Select(i => i.Name));

            var item = tab.Items[0];
            item.IsEnabled = false; // the CheckBox flips it before its command runs
            // This disables 乙 on each tab.
            await tab.ToggleEnabledCommand.ExecuteAsync(item);
        }

        // A disabled item stays in the full list but drops out of the enabled one.
        Assert.Equal(["乙", "丙"], (await service.GetTypesAsync()).Select(i => i.Name));
        Assert.Equal(["丙"], (await service.GetEnabledTypesAsync()).Select(i => i.Name));
        Assert.Equal(["丙"], (await service.GetEnabledOriginsAsync()).Select(i => i.Name));

        var origin = vm.QuestionOrigins.Items[0];
        // 乙 is enabled again on the origins tab only, so both origins are enabled once more.
        origin.IsEnabled = true;
        await vm.QuestionOrigins.ToggleEnabledCommand.ExecuteAsync(origin);
        Assert.Equal(["乙", "丙"], (await service.GetEnabledOriginsAsync()).Select(i => i.Name));
    }

    [Fact]
    public async Task ErrorPaths_EmptyNames_BadSpacing_AndExcelWithAGapInItsLevels()
    {
        var points = Get<KnowledgePointManagementViewModel>();
        points.AddRootCommand.Execute(null);
        // A name of only spaces is rejected: the dialog stays open and nothing is stored.
        points.EditText = "  ";
        await points.ConfirmEditCommand.ExecuteAsync(null);
        Assert.True(points.IsDialogOpen);
        Assert.Empty(await Get<ITestPointTreeService>().GetTreeAsync());

        var types = Get<QuestionParameterSettingsViewModel>().QuestionTypes;
        types.AddCommand.Execute(null);
        // Confirming with no name at all stores nothing either.
        await types.ConfirmEditCommand.ExecuteAsync(null);
        types.EditText = "单选题";
        // A negative spacing fails validation; the dialog stays open with the message and no type
        // is stored.
        types.SpacingText = "-1";
        await types.ConfirmEditCommand.ExecuteAsync(null);
        Assert.Equal("题目间距必须为非负整数", types.ErrorMessage);
        Assert.True(types.IsDialogOpen);
        Assert.Empty(await Get<IQuestionParameterService>().GetTypesAsync());

        _picks.Path = Path.Combine(_host.Root, "gap.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("考点");
            sheet.Cell(1, 1).Value = "一级考点";
            sheet.Cell(1, 2).Value = "二级考点";
            sheet.Cell(1, 3).Value = "三级考点";
            sheet.Cell(2, 1).Value = "函数";
            // Level 2 is blank between filled levels 1 and 3, so the row has a gap; in the
            // template test only the levels above the first filled one were blank.
            sheet.Cell(2, 3).Value = "顶点式";
            book.SaveAs(_picks.Path);
        }
        // The file is checked as soon as it is picked; the error names its sheet row and level,
        // and importing stays off.
        await points.SelectImportFileCommand.ExecuteAsync(null);
        Assert.Equal(["第 2 行：第 2 级考点名称为空"], points.ImportMessages);
        Assert.Equal("模板文件存在错误，请修改后重新选择导入。", points.DetectionSummary);
        Assert.False(points.CanImportData);
    }

    /// <summary>One type, one origin and a two-level point tree whose leaf is returned.</summary>
    private async Task<(QuestionParameterItemDto Type, QuestionParameterItemDto Origin, TestPointTreeNodeDto Point)> SeedParametersAsync()
    {
        var parameters = Get<IQuestionParameterService>();
        var tree = Get<ITestPointTreeService>();
        var root = await tree.AddAsync(null, "函数");
        // Tuple elements are evaluated left to right: the type is added first, then the origin,
        // and the leaf point last.
        return (await parameters.AddTypeAsync("解答题"), await parameters.AddOriginAsync("期中考试"), await tree.AddAsync(root.Id, "二次函数"));
    }

    /// <summary>A question the import has stored; by default its duplicate check has run.</summary>
    private async Task AddCheckedQuestionAsync(long id, string content, bool checkedYet = true) =>
        await Get<IRepository<TestQuestionDuplicateCheck>>().InsertAsync(new TestQuestionDuplicateCheck
        {
            TestQuestionId = id,
            TestQuestionContent = content,
            InputDateTime = DateTime.Now.AddMinutes(id),
            IsDuplicateCheck = checkedYet
        });

    /// <summary>A question in the bank, audited by the audit service.</summary>
    private async Task<long> AddStoredQuestionAsync((QuestionParameterItemDto Type, QuestionParameterItemDto Origin, TestPointTreeNodeDto Point) seed)
    {
        // The fixed id differs from the 1, 2 and 3 used by pending rows in these tests, so they
        // never collide.
        const long id = 100;
        await AddCheckedQuestionAsync(id, StoredText);
        // Auditing with difficulty 5 under the seed's leaf point moves the row into the bank as a
        // real audit would.
        await Get<IQuestionAuditService>().AuditAsync(new AuditSubmissionDto
        {
            TestQuestionId = id,
            TestQuestionTypeId = seed.Type.Id,
            TestQuestionOrginId = seed.Origin.Id,
            DifficultyValue = 5,
            SelectedTestPointIds = [seed.Point.Id]
        });
        return id;
    }

    private static async Task AddNodeAsync(KnowledgePointManagementViewModel vm, System.Windows.Input.ICommand open, string name)
    {
        // This opens the add dialog, sets the name and confirms, as a user would.
        open.Execute(null);
        vm.EditText = name;
        await vm.ConfirmEditCommand.ExecuteAsync(null);
    }

    /// <summary>The user's pick in every file dialog.</summary>
    private sealed class UserPicks : IFileDialogService
    {
        /// <summary>
        /// Every open, save and folder dialog returns this same path.
        /// </summary>
        public string? Path { get; set; }
        public string? PickOpenExcelFile() => Path;
        public string? PickOpenWordFile() => Path;
        public string? PickOpenDocxFile() => Path;
        public string? PickSaveExcelFile(string suggestedFileName) => Path;
        public string? PickFolder() => Path;
        public string? PickOcrSourceFile() => Path;
        public string? PickOcrExportFolder(string title = "选择导出文件夹") => Path;
    }
}
