/*
 * Runs a review screen for pending questions. It pages them ten at a time and previews the
 * selected one as question and answer HTML files. The reviewer checks test points in a cascading
 * tree, picks a type, origin and difficulty, then submits or deletes the question. InitializeAsync
 * loads the tree, the two lists and page 1; loading a page selects its first item, and that
 * selection change starts the HTML load. Change hooks at the end re-raise derived flags and
 * command CanExecute states, while a counter and a flag discard stale HTML results and block
 * re-entrant tree cascades.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using EasyGeneratePaper.App.ViewModels.Base;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Common;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace EasyGeneratePaper.App.ViewModels
{
    /// <summary>
    /// 题目审核页面 ViewModel：分页大小固定 10 条/页，
    /// 承载列表分页、HTML 预览、考点选择、题型/题目来源、
    /// 审核入库 / 删除，以及首页徽标刷新消息的发送。
    /// </summary>
    public partial class QuestionAuditViewModel : ViewModelBase
    {
        /// <summary>页大小：固定 10 条</summary>
        private const int PageSize = 10;

        private readonly IQuestionAuditService _auditService;
        private readonly IQuestionAuditHtmlService _htmlService;
        private readonly ITestPointTreeService _treeService;
        private readonly IQuestionParameterService _parameterService;
        private readonly ILogger<QuestionAuditViewModel> _logger;

        /// <summary>
        /// HTML 加载序列号：切换选中项时递增，用于丢弃上一次未完成的加载结果，
        /// 避免快速切换造成的显示错乱。
        /// </summary>
        private int _htmlLoadSeq;

        /// <summary>当前页数据集合</summary>
        public ObservableCollection<QuestionAuditItemDto> Items { get; } = new();

        /// <summary>当前选中的题目</summary>
        [ObservableProperty] private QuestionAuditItemDto? _selectedItem;

        /// <summary>当前页码（从 1 开始）</summary>
        [ObservableProperty] private int _pageIndex = 1;

        /// <summary>总页数</summary>
        [ObservableProperty] private int _totalPages;

        /// <summary>总条数</summary>
        [ObservableProperty] private int _totalCount;

        /// <summary>列表是否为空</summary>
        [ObservableProperty] private bool _isEmpty;

        /// <summary>上一页按钮是否可用</summary>
        public bool HasPrevPage => PageIndex > 1;

        /// <summary>下一页按钮是否可用</summary>
        public bool HasNextPage => TotalPages > 0 && PageIndex < TotalPages;

        /// <summary>底部页码文本，例如"第 2/5 页"；无数据时为"第 0/0 页"</summary>
        public string PageStatusText => TotalPages == 0
            ? "第 0/0 页"
            : $"第 {PageIndex}/{TotalPages} 页";

        /// <summary>是否存在选中的题目</summary>
        public bool HasSelectedItem => SelectedItem is not null;

        /// <summary>题目 HTML 临时文件路径（为 null 时 View 展示空白提示）</summary>
        [ObservableProperty] private string? _questionHtmlPath;

        /// <summary>答案 HTML 临时文件路径（为 null 时 View 展示空白提示）</summary>
        [ObservableProperty] private string? _answerHtmlPath;

        /// <summary>考点树（数据监听 + 级联联动）</summary>
        public ObservableCollection<TestPointTreeNodeDto> Nodes { get; } = new();

        /// <summary>已选考点的拼接文本，例如"已选考点：极限/数列极限"</summary>
        [ObservableProperty] private string _selectedTestPointText = "已选考点：";

        /// <summary>
        /// 考点树的受控勾选状态同步标志：级联联动与"清空所有选择"期间置 true，
        /// 此时节点的 IsChecked 变更不触发级联回调，避免重入。
        /// </summary>
        private bool _syncingChecked;

        /// <summary>懒加载标志：仅首次进入页面时加载</summary>
        private bool _initialized;

        /// <summary>按 Id 建立的节点索引，用于级联联动中定位父节点</summary>
        private readonly Dictionary<long, TestPointTreeNodeDto> _nodeById = new();

        /// <summary>题型下拉列表</summary>
        public ObservableCollection<QuestionParameterItemDto> Types { get; } = new();

        /// <summary>题目来源下拉列表</summary>
        public ObservableCollection<QuestionParameterItemDto> Origins { get; } = new();

        /// <summary>当前选中的题型（null 表示未选择）</summary>
        [ObservableProperty] private QuestionParameterItemDto? _selectedType;

        /// <summary>当前选中的题目来源（null 表示未选择）</summary>
        [ObservableProperty] private QuestionParameterItemDto? _selectedOrigin;

        /// <summary>难度评估值</summary>
        [ObservableProperty] private double _difficultyValue = 1d;

        /// <summary>难度评估的中文标签（容易题/中档题/难题）</summary>
        [ObservableProperty] private string _difficultyLabel = "容易题";

        /// <summary>操作进行中标志（审核入库 / 删除互斥）</summary>
        [ObservableProperty] private bool _isProcessing;

        /// <summary>题目 HTML 正在生成中（刷新进行时置 true，View 据此展示"生成中"提示）</summary>
        [ObservableProperty] private bool _isQuestionRefreshing;

        /// <summary>答案 HTML 正在生成中（刷新进行时置 true）</summary>
        [ObservableProperty] private bool _isAnswerRefreshing;

        /// <summary>是否存在选中的题目且不在操作中（审核/删除按钮可用条件）</summary>
        public bool CanAudit => HasSelectedItem && !IsProcessing;

        /// <summary>
        /// 是否存在选中题目且两侧 HTML 均不在刷新中：
        /// 编辑/刷新命令据此状态控制可用性，刷新期间两个 HTML 的编辑与刷新操作一并禁用。
        /// </summary>
        public bool CanEditOrRefresh => HasSelectedItem && !IsQuestionRefreshing && !IsAnswerRefreshing;

        /// <summary>删除确认面板是否打开</summary>
        [ObservableProperty] private bool _isDeleteConfirmOpen;

        /// <summary>操作消息提示面板是否打开</summary>
        [ObservableProperty] private bool _isMessageOpen;

        /// <summary>消息标题</summary>
        [ObservableProperty] private string _messageTitle = string.Empty;

        /// <summary>消息正文</summary>
        [ObservableProperty] private string _messageText = string.Empty;

        /// <summary>消息类型</summary>
        [ObservableProperty] private MessageKind _messageKind;

        /// <inheritdoc />
        public QuestionAuditViewModel(
            IQuestionAuditService auditService,
            IQuestionAuditHtmlService htmlService,
            ITestPointTreeService treeService,
            IQuestionParameterService parameterService,
            ILogger<QuestionAuditViewModel> logger)
        {
            _auditService = auditService;
            _htmlService = htmlService;
            _treeService = treeService;
            _parameterService = parameterService;
            _logger = logger;
            Title = "题目审核";
        }

        // ───────────── 初始化与加载 ─────────────

        /// <summary>
        /// 初始化页面：并行加载考点树、题型/来源字典与第一页列表。
        /// 只执行一次。
        /// </summary>
        public async Task InitializeAsync()
        {
            // The flag is set before any await, so a second call made while the first is still
            // loading returns at once. Each loader catches its own errors, so a failed load is not
            // retried by calling this again.
            if (_initialized) return;
            _initialized = true;
            // The three loads touch separate collections and each catches its own exceptions, so
            // WhenAll does not fault here and one failing source leaves the others filled.
            await Task.WhenAll(LoadPointTreeAsync(), LoadParametersAsync(), LoadPageAsync(1));
        }

        /// <summary>加载考点树并为各节点挂载受控级联</summary>
        private async Task LoadPointTreeAsync()
        {
            try
            {
                // The collections are cleared only after the service returns, so a failed fetch
                // keeps whatever tree was shown before.
                var nodes = await _treeService.GetTreeAsync();
                Nodes.Clear();
                // The index is rebuilt together with the tree, and SubscribeNode refills it
                // recursively for every node, not only the roots.
                _nodeById.Clear();
                foreach (var n in nodes)
                {
                    Nodes.Add(n);
                    SubscribeNode(n);
                }
            }
            catch (Exception ex)
            {
                // A failed tree load is only logged; the user sees no message and the tree stays
                // as it was.
                _logger.LogError(ex, "加载考点树失败");
            }
        }

        /// <summary>加载题型/题目来源字典</summary>
        private async Task LoadParametersAsync()
        {
            try
            {
                // Both lists are fetched before either collection is touched, so if the origin
                // fetch fails neither Types nor Origins changes.
                var types = await _parameterService.GetEnabledTypesAsync();
                var origins = await _parameterService.GetEnabledOriginsAsync();

                Types.Clear();
                Origins.Clear();
                foreach (var t in types) Types.Add(t);
                foreach (var o in origins) Origins.Add(o);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "加载题型/来源字典失败");
            }
        }

        /// <summary>
        /// 加载并显示指定页码（异常时清空列表并重置分页信息）。
        /// 页码以服务返回的实际页码为准。
        /// </summary>
        private async Task LoadPageAsync(int pageIndex)
        {
            try
            {
                var result = await _auditService.GetPagedAsync(pageIndex, PageSize);
                // The page shown is the one the service reports, not the one requested, so a
                // request past the end shows whatever page the service returns.
                PageIndex = result.PageIndex;
                TotalCount = result.TotalCount;
                TotalPages = result.TotalPages;
                IsEmpty = result.Items.Count == 0;

                Items.Clear();
                foreach (var item in result.Items) Items.Add(item);
                // Selecting the first row raises OnSelectedItemChanged, which starts the HTML
                // preview load; an empty page selects nothing.
                SelectedItem = Items.Count > 0 ? Items[0] : null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "加载待审核题目列表失败：PageIndex={PageIndex}", pageIndex);

                // On failure the list is reset to an empty state but PageIndex keeps its old
                // value. With TotalPages at 0 the status reads 第 0/0 页 and the next and last page
                // commands become unavailable.
                Items.Clear();
                SelectedItem = null;
                IsEmpty = true;
                TotalCount = 0;
                TotalPages = 0;
            }
        }

        /// <summary>
        /// 加载当前选中题目的 HTML 预览。
        /// 这里完整兜住异常，并以序列号丢弃切换期间的过期结果。
        /// </summary>
        private async Task LoadHtmlAsync()
        {
            if (SelectedItem is null)
            {
                // A cleared selection also bumps the sequence, so a load still running for the
                // previous item is dropped.
                _htmlLoadSeq++;
                QuestionHtmlPath = null;
                AnswerHtmlPath = null;
                return;
            }

            // Each load takes a new sequence number. For example, selecting A takes 1 and then
            // selecting B takes 2; when A's load finishes later, its 1 no longer matches 2, so its
            // paths are ignored.
            var seq = ++_htmlLoadSeq;
            // The id is captured before the await, so the request and any error log refer to the
            // item this load started for, even if the selection changes meanwhile.
            var id = SelectedItem.TestQuestionId;
            // 切题前先清空视图，避免显示上一题残留
            QuestionHtmlPath = null;
            AnswerHtmlPath = null;
            try
            {
                var html = await _htmlService.EnsureHtmlsAsync(id);
                if (seq != _htmlLoadSeq) return; // 已切换到其他题目：丢弃本次结果
                QuestionHtmlPath = html.QuestionHtmlPath;
                AnswerHtmlPath = html.AnswerHtmlPath;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "加载题目 HTML 预览失败：TestQuestionId={Id}", id);
                // 仅在仍是当前题目时清空展示，避免覆盖后续切换的正常加载
                if (seq == _htmlLoadSeq)
                {
                    QuestionHtmlPath = null;
                    AnswerHtmlPath = null;
                }
            }
        }

        // ───────────── 分页命令 ─────────────

        /// <summary>首页</summary>
        [RelayCommand(CanExecute = nameof(HasPrevPage))]
        private async Task FirstPageAsync() => await LoadPageAsync(1);

        /// <summary>上一页</summary>
        [RelayCommand(CanExecute = nameof(HasPrevPage))]
        private async Task PrevPageAsync() => await LoadPageAsync(PageIndex - 1);

        /// <summary>下一页</summary>
        [RelayCommand(CanExecute = nameof(HasNextPage))]
        private async Task NextPageAsync() => await LoadPageAsync(PageIndex + 1);

        /// <summary>末页</summary>
        [RelayCommand(CanExecute = nameof(HasNextPage))]
        private async Task LastPageAsync() => await LoadPageAsync(TotalPages);

        // ───────────── 编辑 / 刷新命令 ─────────────

        /// <summary>编辑：以系统默认程序打开本题的题目或答案源文件（传入"题目"/"答案"）</summary>
        [RelayCommand(CanExecute = nameof(CanEditOrRefresh))]
        private async Task EditAsync(string kind)
        {
            // If the kind string is not recognized, both Edit and Refresh return silently without
            // showing a message.
            if (SelectedItem is null) return;
            if (!TryParseKind(kind, out var fileKind)) return;
            // A null path means no source file was found for that side, and the user is told so
            // instead of it being treated as an error.
            var filePath = _htmlService.GetSourceFilePath(SelectedItem.TestQuestionId, fileKind);
            if (filePath is null)
            {
                ShowMessage("未找到可编辑的源文件（docx/doc）。", MessageKind.Warning, "提示");
                return;
            }
            try
            {
                // With shell execution on, the file opens in the program the system associates
                // with its extension. If no program can be started, the exception goes to the
                // catch below.
                Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "打开源文件失败：{Path}", filePath);
                ShowMessage("打开文件失败，请检查系统是否已安装可打开 Word 文档的程序。\n" + ex.Message,
                    MessageKind.Error, "错误");
            }
        }

        /// <summary>刷新：删除该侧旧 HTML 与图片缓存后重新从原始文件生成</summary>
        [RelayCommand(CanExecute = nameof(CanEditOrRefresh))]
        private async Task RefreshAsync(string kind)
        {
            if (SelectedItem is null) return;
            if (!TryParseKind(kind, out var fileKind)) return;
            var id = SelectedItem.TestQuestionId;

            // The flag is raised first so that editing and refreshing are disabled on both sides
            // for the whole refresh. The finally lowers it even on an early return or an error.
            SetRefreshing(fileKind, true);
            try
            {
                // 先清空展示，延迟确保视图导航到空白完成、释放临时文件占用
                SetHtmlPath(fileKind, null);
                await Task.Delay(150);

                // 以本次刷新返回的路径为准展示（开始时已先置空）
                var path = await _htmlService.RefreshHtmlAsync(id, fileKind);
                // This compares the question id, not the HTML sequence number. If the selection
                // changed or was cleared during the refresh, the new file is generated but not
                // shown, and the flag is still reset in finally.
                if (SelectedItem?.TestQuestionId != id) return; // 期间已切换题目
                // A null result is reported as a failure and that side stays blank, since its path
                // was cleared at the start.
                if (path is null)
                {
                    ShowMessage("刷新失败：未找到源文件或转换失败。", MessageKind.Error, "错误");
                    return;
                }
                SetHtmlPath(fileKind, path);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "刷新 HTML 失败：TestQuestionId={Id}, Kind={Kind}", id, fileKind);
                ShowMessage("刷新失败，请确认已关闭 Word/WPS 中打开的该文档后重试。\n" + ex.Message,
                    MessageKind.Error, "错误");
            }
            finally
            {
                SetRefreshing(fileKind, false);
            }
        }

        /// <summary>按文件类型写入对应的 HTML 路径属性（置 null 使视图清空渲染）</summary>
        private void SetHtmlPath(QuestionFileKind kind, string? path)
        {
            // Any kind other than Question is treated as Answer, here and in SetRefreshing.
            if (kind == QuestionFileKind.Question) QuestionHtmlPath = path;
            else AnswerHtmlPath = path;
        }

        /// <summary>按文件类型设置对应的"刷新中"标志（驱动面板的生成中提示）</summary>
        private void SetRefreshing(QuestionFileKind kind, bool value)
        {
            if (kind == QuestionFileKind.Question) IsQuestionRefreshing = value;
            else IsAnswerRefreshing = value;
        }

        /// <summary>将 CommandParameter 中的 Tag 字符串解析为文件类型（兼容中文 Tag 与枚举名）</summary>
        private static bool TryParseKind(string? value, out QuestionFileKind kind)
        {
            // Either the Chinese tag or the enum member name is accepted for each side; for
            // example, both "答案" and "Answer" map to Answer.
            switch (value)
            {
                case "题目":
                case nameof(QuestionFileKind.Question):
                    kind = QuestionFileKind.Question;
                    return true;
                case "答案":
                case nameof(QuestionFileKind.Answer):
                    kind = QuestionFileKind.Answer;
                    return true;
                default:
                    // The out value is set here only to satisfy definite assignment; both callers
                    // return when the result is false and do not read it.
                    kind = QuestionFileKind.Question;
                    return false;
            }
        }

        // ───────────── 审核 / 删除命令 ─────────────

        /// <summary>审核入库：校验考点、题型与来源后提交，并刷新列表、徽标</summary>
        [RelayCommand(CanExecute = nameof(CanAudit))]
        private async Task AuditAsync()
        {
            if (SelectedItem is null) return;

            // The checks run in order: points, then type, then origin. The first missing one shows
            // a warning and stops, so at most one warning appears per attempt.
            var selectedIds = GetCheckedPointIds();
            if (selectedIds.Count == 0)
            {
                ShowMessage("请至少选择一个考点。", MessageKind.Warning, "提示");
                return;
            }
            if (SelectedType is null)
            {
                ShowMessage("请选择题目题型。", MessageKind.Warning, "提示");
                return;
            }
            if (SelectedOrigin is null)
            {
                ShowMessage("请选择题目来源。", MessageKind.Warning, "提示");
                return;
            }

            // The selection is captured so that the error log names the submitted question even if
            // SelectedItem changes while the request runs.
            var item = SelectedItem;
            // Setting IsProcessing disables Audit and Delete through OnIsProcessingChanged until
            // the finally clears it; Edit and Refresh depend only on their own flags.
            IsProcessing = true;
            try
            {
                // The id list holds every checked node, parents and descendants alike, and
                // difficulty is sent as the raw number, not its label.
                await _auditService.AuditAsync(new AuditSubmissionDto
                {
                    TestQuestionId = item.TestQuestionId,
                    SelectedTestPointIds = selectedIds,
                    TestQuestionTypeId = SelectedType.Id,
                    TestQuestionOrginId = SelectedOrigin.Id,
                    DifficultyValue = DifficultyValue
                });

                // The reload happens only after a successful submit; on failure the checked points
                // and choices stay in place so the reviewer can retry.
                await RefreshAfterActionAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "题目入库失败：TestQuestionId={Id}", item.TestQuestionId);
                ShowMessage("题目入库失败，请重试。\n" + ex.Message, MessageKind.Error, "错误");
            }
            finally
            {
                IsProcessing = false;
            }
        }

        /// <summary>删除：弹出删除确认面板</summary>
        [RelayCommand(CanExecute = nameof(CanAudit))]
        private void Delete()
        {
            // This only opens the confirmation panel; the actual delete happens in
            // ConfirmDeleteAsync.
            if (SelectedItem is not null) IsDeleteConfirmOpen = true;
        }

        /// <summary>删除确认：执行删除并刷新列表、徽标</summary>
        [RelayCommand]
        private async Task ConfirmDeleteAsync()
        {
            // This command has no CanExecute condition, so it checks the selection itself and just
            // closes the panel when nothing is selected.
            var item = SelectedItem;
            if (item is null)
            {
                IsDeleteConfirmOpen = false;
                return;
            }

            IsProcessing = true;
            try
            {
                await _auditService.DeleteAsync(item.TestQuestionId);
                // The panel closes only after the delete succeeds; on failure it stays open while
                // the error message is shown.
                IsDeleteConfirmOpen = false;
                await RefreshAfterActionAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "删除题目失败：TestQuestionId={Id}", item.TestQuestionId);
                ShowMessage("删除题目失败，请重试。\n" + ex.Message, MessageKind.Error, "错误");
            }
            finally
            {
                IsProcessing = false;
            }
        }

        /// <summary>删除确认：取消</summary>
        [RelayCommand]
        private void CancelDelete() => IsDeleteConfirmOpen = false;

        /// <summary>关闭操作消息提示面板</summary>
        [RelayCommand]
        private void CloseMessage() => IsMessageOpen = false;

        /// <summary>
        /// Text, kind and title are written before the panel opens so it shows the new values; a
        /// later call replaces a message that has not been closed.
        /// </summary>
        private void ShowMessage(string text, MessageKind kind, string title)
        {
            MessageText = text;
            MessageKind = kind;
            MessageTitle = title;
            IsMessageOpen = true;
        }

        /// <summary>操作完成后的统一收尾：清空已选考点、刷新列表并广播徽标刷新消息</summary>
        private async Task RefreshAfterActionAsync()
        {
            // Only the tree checks are cleared; the chosen type, origin and difficulty carry over
            // to the next question.
            ClearSelections();
            await LoadPageAsync(PageIndex);

            // 末页只剩最后一条被处理后列表将变空，回退一页避免展示空列表
            if (Items.Count == 0 && PageIndex > 1)
            {
                // For example, with 21 questions and pages of 10, page 3 holds one question. Once
                // it is handled, if reloading page 3 returns no items, page 2 is loaded instead.
                await LoadPageAsync(PageIndex - 1);
            }

            // Anything registered with the default messenger for AuditCountChangedMessage receives
            // it; it is sent after the reload whether or not the step back happened.
            WeakReferenceMessenger.Default.Send(new AuditCountChangedMessage());
        }

        // ───────────── 考点选择（级联受控）─────────────

        /// <summary>清空所有已选考点：全树取消勾选</summary>
        private void ClearSelections()
        {
            // The flag stops the mass uncheck from starting a cascade for each node; the text is
            // recomputed once afterwards instead.
            _syncingChecked = true;
            try
            {
                foreach (var root in Nodes)
                    SetCheckedRecursive(root, false);
            }
            finally
            {
                _syncingChecked = false;
            }
            RecalculateSelectedPoints();
        }

        /// <summary>递归设置节点及其全部后代的勾选状态</summary>
        private static void SetCheckedRecursive(TestPointTreeNodeDto node, bool value)
        {
            // This visits each node before its children, depth first, and is called only while
            // _syncingChecked is set.
            node.IsChecked = value;
            foreach (var child in node.Children) SetCheckedRecursive(child, value);
        }

        /// <summary>订阅节点树的勾选变更，并递归订阅全部后代节点</summary>
        private void SubscribeNode(TestPointTreeNodeDto node)
        {
            // A repeated Id overwrites the earlier entry, so the index keeps the last node seen
            // with that Id.
            _nodeById[node.Id] = node;
            // Every node at any depth gets the handler, so toggling a check anywhere in the tree
            // starts the cascade.
            node.PropertyChanged += OnNodePropertyChanged;
            foreach (var child in node.Children) SubscribeNode(child);
        }

        /// <summary>
        /// 勾选级联：改变当前节点的选择状态时同步全部后代节点，
        /// 并同步各级祖先的状态。
        /// </summary>
        private void OnNodePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Changes made by the cascade itself or by ClearSelections arrive while the flag is
            // set and return here without cascading again.
            if (e.PropertyName != nameof(TestPointTreeNodeDto.IsChecked) || _syncingChecked) return;
            if (sender is not TestPointTreeNodeDto node) return;

            // Descendants are set first and ancestors synced afterwards, all while the flag is
            // held, so their own change notifications are ignored. The finally clears the flag
            // even if the cascade throws.
            _syncingChecked = true;
            try
            {
                TestPointTreeCascade.SetDescendants(node, node.IsChecked);
                TestPointTreeCascade.SyncAncestors(node, _nodeById);
            }
            finally
            {
                _syncingChecked = false;
            }

            // The text is recomputed once per user change, after the whole cascade has finished.
            RecalculateSelectedPoints();
        }

        /// <summary>重新计算"已选考点"拼接文本</summary>
        private void RecalculateSelectedPoints()
        {
            var names = new List<string>();
            CollectCheckedNames(Nodes, names);
            // Names come depth first, parent before children. For example, a checked parent 极限
            // with a checked child 数列极限 gives 已选考点：极限/数列极限; with nothing checked, only the prefix
            // remains.
            SelectedTestPointText = "已选考点：" + (names.Count == 0 ? string.Empty : string.Join("/", names));
        }

        /// <summary>递归收集所有选中节点的名称</summary>
        private static void CollectCheckedNames(IEnumerable<TestPointTreeNodeDto> nodes, List<string> names)
        {
            foreach (var node in nodes)
            {
                // Blank names are left out of the text, but CollectCheckedIds still includes the
                // ids of those nodes.
                if (node.IsChecked && !string.IsNullOrWhiteSpace(node.NodeText))
                    names.Add(node.NodeText);
                CollectCheckedNames(node.Children, names);
            }
        }

        /// <summary>获取所有选中节点的 Id 集合（供审核入库提交使用）</summary>
        private List<long> GetCheckedPointIds()
        {
            var ids = new List<long>();
            CollectCheckedIds(Nodes, ids);
            return ids;
        }

        /// <summary>递归收集所有选中节点的 Id</summary>
        private static void CollectCheckedIds(IEnumerable<TestPointTreeNodeDto> nodes, List<long> ids)
        {
            foreach (var node in nodes)
            {
                // Every checked node is added, so a parent checked along with its children
                // contributes its own id as well as theirs.
                if (node.IsChecked) ids.Add(node.Id);
                CollectCheckedIds(node.Children, ids);
            }
        }

        // ───────────── 难度评估 ─────────────

        /// <summary>根据难度数值计算中文标签（阈值：3 / 7）</summary>
        private static string GetDifficultyLabel(double value)
        {
            // Both thresholds are inclusive: 3 gives 容易题, 3.5 and 7 give 中档题, and anything above
            // 7, such as 7.5, gives 难题.
            if (value <= 3) return "容易题";
            if (value <= 7) return "中档题";
            return "难题";
        }

        /// <summary>当前难度数值变化时同步更新中文标签</summary>
        partial void OnDifficultyValueChanged(double value) => DifficultyLabel = GetDifficultyLabel(value);

        // ───────────── 属性变更联动通知 ─────────────

        partial void OnSelectedItemChanged(QuestionAuditItemDto? value)
        {
            // Computed properties have no backing field, so their change must be raised here for
            // bindings to update; the four commands that depend on the selection are re-queried
            // too.
            OnPropertyChanged(nameof(HasSelectedItem));
            OnPropertyChanged(nameof(CanAudit));
            AuditCommand.NotifyCanExecuteChanged();
            DeleteCommand.NotifyCanExecuteChanged();
            EditCommand.NotifyCanExecuteChanged();
            RefreshCommand.NotifyCanExecuteChanged();
            // The load is not awaited. LoadHtmlAsync catches its own errors, and its sequence
            // number drops the result if the selection changes again before it finishes.
            _ = LoadHtmlAsync();
        }

        partial void OnPageIndexChanged(int value)
        {
            // HasPrevPage depends only on PageIndex, which is why it is raised here but not in
            // OnTotalPagesChanged.
            OnPropertyChanged(nameof(HasPrevPage));
            OnPropertyChanged(nameof(HasNextPage));
            OnPropertyChanged(nameof(PageStatusText));
            FirstPageCommand.NotifyCanExecuteChanged();
            PrevPageCommand.NotifyCanExecuteChanged();
            NextPageCommand.NotifyCanExecuteChanged();
            LastPageCommand.NotifyCanExecuteChanged();
        }

        partial void OnTotalPagesChanged(int value)
        {
            OnPropertyChanged(nameof(HasNextPage));
            OnPropertyChanged(nameof(PageStatusText));
            NextPageCommand.NotifyCanExecuteChanged();
            LastPageCommand.NotifyCanExecuteChanged();
        }

        partial void OnIsProcessingChanged(bool value)
        {
            // IsProcessing gates only Audit and Delete; Edit and Refresh are not re-queried
            // because CanEditOrRefresh does not read this flag.
            OnPropertyChanged(nameof(CanAudit));
            AuditCommand.NotifyCanExecuteChanged();
            DeleteCommand.NotifyCanExecuteChanged();
        }

        /// <summary>题目 HTML 刷新标志变更：刷新中禁用两侧的编辑/刷新按钮</summary>
        partial void OnIsQuestionRefreshingChanged(bool value) => RefreshEditOrRefreshCanExecute();

        /// <summary>答案 HTML 刷新标志变更：刷新中禁用两侧的编辑/刷新按钮</summary>
        partial void OnIsAnswerRefreshingChanged(bool value) => RefreshEditOrRefreshCanExecute();

        /// <summary>刷新编辑/刷新命令的可用状态（CanEditOrRefresh 依赖选中项与刷新状态）</summary>
        private void RefreshEditOrRefreshCanExecute()
        {
            // CanEditOrRefresh reads both refreshing flags, so a refresh on either side disables
            // editing and refreshing on both sides.
            OnPropertyChanged(nameof(CanEditOrRefresh));
            EditCommand.NotifyCanExecuteChanged();
            RefreshCommand.NotifyCanExecuteChanged();
        }
    }
}
