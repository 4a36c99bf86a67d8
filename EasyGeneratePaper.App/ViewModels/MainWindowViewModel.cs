using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using EasyGeneratePaper.App.Services;
using EasyGeneratePaper.App.ViewModels.Base;
using EasyGeneratePaper.App.ViewModels.Navigation;
using EasyGeneratePaper.Common;
using EasyGeneratePaper.Services.Abstractions;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase,
    IRecipient<NavigationMessage>,
    IRecipient<ImportBusyMessage>,
    IRecipient<PendingConfirmChangedMessage>,
    IRecipient<AuditCountChangedMessage>
{
    private readonly INavigationService _navigationService;
    private readonly IDocxToHtmlConverter _htmlConverter;
    private readonly IQuestionDuplicateCheckReviewService _duplicateCheckReviewService;
    private readonly IQuestionAuditService _auditService;
    private readonly IDocMigrationService _docMigrationService;
    private readonly ISoftwareUpdateService _softwareUpdateService;
    private readonly IMessageDialogService _messageDialogService;
    private readonly ILogger<MainWindowViewModel> _logger;
    /// <summary>
    /// Maps a page view-model type to the group and menu item that open it. AddMenuItem fills it,
    /// and Receive(NavigationMessage) reads it to find which item to highlight.
    /// </summary>
    private readonly Dictionary<Type, (NavigationGroup Group, NavigationMenuItem Item)> _pageInfoMap;
    /// <summary>
    /// Holds the menu item whose BadgeCount RefreshDuplicateBadgeAsync updates. It stays null until
    /// InitializeNavigation runs, and the refresh method returns early while it is null.
    /// </summary>
    private NavigationMenuItem? _duplicateCheckItem;
    /// <summary>
    /// Holds the menu item whose BadgeCount RefreshAuditBadgeAsync updates. The same null check
    /// applies as for the duplicate-check item.
    /// </summary>
    private NavigationMenuItem? _auditItem;
    /// <summary>
    /// Goes up by one on each successful copy. A delayed reset of IsAboutCopied only takes effect
    /// if no newer copy has happened since.
    /// </summary>
    private int _copyFeedbackVersion;

    /// <summary>
    /// The page view model shown in the content area. Receive(NavigationMessage) sets it and also
    /// updates the menu highlight and header text.
    /// </summary>
    [ObservableProperty]
    private ObservableObject? _currentPage;

    [ObservableProperty]
    private string _breadcrumb;

    [ObservableProperty]
    private string _pageTitle;

    [ObservableProperty]
    private string _pageDescription;

    /// <summary>
    /// The source generator turns this field into the QQGroup property. CheckForUpdateAsync fills
    /// it, and CopyQQGroupAsync copies it to the clipboard.
    /// </summary>
    [ObservableProperty]
    private string _QQGroup;

    [ObservableProperty]
    private string _appUserGuideUrl;

    [ObservableProperty]
    private bool _isAboutCopied;

    [ObservableProperty]
    private bool _isImportBusy;

    [ObservableProperty]
    private bool _isMigrating;

    [ObservableProperty]
    private int _migrationTotal;

    [ObservableProperty]
    private int _migrationProcessed;

    [ObservableProperty]
    private int _migrationBackedUp;

    [ObservableProperty]
    private int _migrationFailed;

    /// <summary>
    /// Holds a value from 0 to 100, worked out by UpdateMigrationProgress from the processed and
    /// total counts.
    /// </summary>
    [ObservableProperty]
    private double _migrationPercent;

    [ObservableProperty]
    private string _migrationStatusText;

    [ObservableProperty]
    private bool _isUpdating;

    /// <summary>
    /// A value from 0 to 100. The progress callback in CheckForUpdateAsync scales the reported
    /// fraction, so 0.42 becomes 42.
    /// </summary>
    [ObservableProperty]
    private double _updatePercent;

    [ObservableProperty]
    private string _updateStatusText;

    [ObservableProperty]
    private bool _isNavCollapsed;

    /// <summary>导航菜单树形数据（按分组组织）</summary>
    public ObservableCollection<NavigationGroup> NavigationGroups { get; }

    /// <summary>首页快捷项（不参与折叠）</summary>
    public NavigationMenuItem HomeItem { get; private set; } = null!;

    /// <summary>侧边导航区显示的软件版本号。</summary>
    public string VersionText { get; } = $"V{SoftwareVersionInfo.Current}";

    /// <summary>软件左下角显示的软件版本号。</summary>
    public string SoftwareVersionDisplay => $"V{SoftwareVersionInfo.Current}";

    public MainWindowViewModel(INavigationService navigationService,
        IDocxToHtmlConverter htmlConverter,
        IQuestionDuplicateCheckReviewService duplicateCheckReviewService,
        IQuestionAuditService auditService,
        IDocMigrationService docMigrationService,
        ISoftwareUpdateService softwareUpdateService,
        IMessageDialogService messageDialogService,
        ILogger<MainWindowViewModel> logger)
    {
        _navigationService = navigationService;
        _htmlConverter = htmlConverter;
        _duplicateCheckReviewService = duplicateCheckReviewService;
        _auditService = auditService;
        _docMigrationService = docMigrationService;
        _softwareUpdateService = softwareUpdateService;
        _messageDialogService = messageDialogService;
        _logger = logger;
        // Both collections must exist before InitializeNavigation runs, because AddMenuItem writes
        // into them.
        NavigationGroups = [];
        _pageInfoMap = [];

        // The messenger keeps weak references to recipients, so these registrations do not keep
        // the view model alive on their own.
        WeakReferenceMessenger.Default.Register<NavigationMessage>(this);
        WeakReferenceMessenger.Default.Register<ImportBusyMessage>(this);
        WeakReferenceMessenger.Default.Register<PendingConfirmChangedMessage>(this);
        WeakReferenceMessenger.Default.Register<AuditCountChangedMessage>(this);

        // Builds the menu tree and fills _pageInfoMap and the two badge items, so navigation and
        // badge refreshes work as soon as the constructor returns.
        InitializeNavigation();
    }

    /// <summary>启动后台静默检查更新；检测到新版本时询问「是否更新」。</summary>
    public async Task CheckForUpdateAsync()
    {
        try
        {
            // The 15-second timeout covers only the version check, since the token is passed to no
            // other call. The download, the user prompt and the updater launch are not limited by
            // it.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var info = await _softwareUpdateService.CheckForUpdateAsync(cts.Token);
            // The contact and guide values are stored even when there is no update. This lets the
            // about dialog and OpenUserGuide use them either way.
            QQGroup = info.QQGroup;
            AppUserGuideUrl = info.AppUserGuideUrl;

            if (!info.HasUpdate)
            {
                return;
            }

            // When the update notes are blank, null is passed in their place, so the dialog is
            // given no detail text.
            var confirmed = await _messageDialogService.ShowConfirmAsync(
                $"检测到新版本 {info.LatestVersion}（当前版本 {info.CurrentVersion}），是否立即更新？",
                "发现新版本",
                string.IsNullOrWhiteSpace(info.UpdateInfo) ? null : info.UpdateInfo);

            if (!confirmed)
            {
                return;
            }

            // IsUpdating is set before the download starts. The catch block reads it to tell a
            // failed check, which stays silent, from a failure the user agreed to and should hear
            // about.
            IsUpdating = true;
            UpdateStatusText = "正在下载软件更新包... 0%";

            // The service reports progress as a fraction from 0 to 1. For example, 0.42 is stored
            // as 42 and shown as "42%".
            var progress = new Progress<double>(percent =>
            {
                UpdatePercent = percent * 100.0;
                UpdateStatusText = $"正在下载软件更新包... {UpdatePercent:0}%";
            });

            var updatedAppDirectory = await _softwareUpdateService.DownloadAndExtractAsync(
                info.DownloadUrl,
                info.LatestVersion,
                progress);

            // After the updater is launched, an 800 ms pause leaves the status text on screen
            // before the application shuts down.
            _softwareUpdateService.LaunchUpdater(updatedAppDirectory);
            UpdateStatusText = "正在应用更新，软件将自动重启...";
            await Task.Delay(800);
            WpfApplication.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // 静默检查失败不影响软件启动，仅记录日志；仅用户确认更新后的错误再提示。
            _logger.LogWarning(ex, "自动更新流程失败");
            // Reads the flag before clearing it. An error dialog appears only when the failure
            // happened after the user confirmed the update.
            var updateConfirmed = IsUpdating;
            IsUpdating = false;
            if (updateConfirmed)
            {
                _messageDialogService.ShowError("软件更新失败，请稍后重试。", "错误");
            }
        }
    }

    /// <summary>后台检测 Word/WPS 可用性；不可用时弹窗提示并约束软件只能退出。</summary>
    public async Task CheckOfficeAvailabilityAsync()
    {
        try
        {
            // When the converter reports it is available, nothing is shown. If the check itself
            // throws, the error is only logged and no dialog appears.
            if (await _htmlConverter.CheckAvailabilityAsync())
            {
                return;
            }

            // The dialog builds WPF elements and calls DialogHost, so it is marshalled onto the UI
            // thread; the continuation after the await may not be running there.
            WpfApplication.Current.Dispatcher.Invoke(ShowOfficeMissingDialog);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "检测 Word/WPS 环境失败");
        }
    }

    /// <summary>
    /// Builds the missing-converter dialog in code. Its one button closes the dialog and shuts the
    /// application down, and it is shown in the same "MainWindowDialog" host as the about dialog.
    /// </summary>
    private static void ShowOfficeMissingDialog()
    {
        var content = new StackPanel
        {
            Width = 360,
            Margin = new Thickness(24, 16, 24, 16),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        content.Children.Add(new PackIcon
        {
            Kind = PackIconKind.AlertCircleOutline,
            Width = 48,
            Height = 48,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(229, 57, 53))
        });
        content.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 16, 0, 0),
            Text = "未检测到 Word 或 WPS",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 55)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });
        content.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            Text = "本程序需要借助 Microsoft Word 或金山 WPS 将 Word 文档转换为 HTML 或 PDF，请安装其一后重新启动程序。",
            FontSize = 13,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128))
        });

        var exitButton = new Button
        {
            Margin = new Thickness(0, 24, 0, 0),
            Padding = new Thickness(24, 8, 24, 8),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Content = "退出程序"
        };
        exitButton.Click += (_, _) =>
        {
            // The dialog is closed before Shutdown is called on the application.
            DialogHost.Close("MainWindowDialog");
            WpfApplication.Current.Shutdown();
        };
        content.Children.Add(exitButton);

        DialogHost.Show(content, "MainWindowDialog");
    }

    [RelayCommand]
    private void Navigate(string? pageKey)
    {
        // A null or blank key is ignored, so the navigation service is never asked for an empty
        // page.
        if (string.IsNullOrWhiteSpace(pageKey)) return;
        _navigationService.NavigateTo(pageKey);
    }

    [RelayCommand]
    private void ToggleNavCollapse()
    {
        // Every time the menu collapses, all groups are set to expanded. Expanding the menu again
        // leaves the groups' expansion state as it is.
        IsNavCollapsed = !IsNavCollapsed;
        if (IsNavCollapsed)
        {
            // 折叠时自动展开所有分组
            foreach (var group in NavigationGroups)
            {
                group.IsExpanded = true;
            }
        }
    }

    [RelayCommand]
    private void OpenAbout()
    {
        // Clears any "copied" feedback left over from an earlier opening of the dialog.
        IsAboutCopied = false;

        // The dialog uses this view model as its DataContext, so its bindings resolve against
        // these properties and commands.
        var aboutView = new Views.AboutSoftwareDialog
        {
            DataContext = this
        };

        DialogHost.Show(aboutView, "MainWindowDialog");
    }

    [RelayCommand]
    private void CloseAbout()
    {
        // Closes whatever is currently shown in the "MainWindowDialog" host.
        DialogHost.Close("MainWindowDialog");
    }

    [RelayCommand]
    private async Task CopyQQGroupAsync()
    {
        // With no group number, which is the case before the update check fills it, the command
        // does nothing.
        if (string.IsNullOrWhiteSpace(QQGroup))
        {
            return;
        }

        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard. In that case
            // the user is warned and the feedback flag is left unchanged.
            Clipboard.SetText(QQGroup);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "复制 QQ 群号到剪贴板失败");
            _messageDialogService.ShowWarning("复制失败，请手动复制群号。");
            return;
        }

        // Example: copies at 0 s and 1.5 s give versions 1 and 2. The first delay ends at 2 s,
        // sees 2 and leaves the flag set. The second clears it at 3.5 s.
        var version = ++_copyFeedbackVersion;
        IsAboutCopied = true;

        await Task.Delay(TimeSpan.FromSeconds(2));

        if (version == _copyFeedbackVersion)
        {
            IsAboutCopied = false;
        }
    }

    [RelayCommand]
    private void OpenUserGuide()
    {
        if (string.IsNullOrWhiteSpace(AppUserGuideUrl))
        {
            _messageDialogService.ShowWarning("使用文档地址未配置，请稍后重试。");
            return;
        }

        try
        {
            // UseShellExecute is set so the system's default handler opens the address. Without
            // it, Process.Start tries to run the URL as an executable.
            Process.Start(new ProcessStartInfo(AppUserGuideUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "打开软件使用文档失败，地址 {Url}", AppUserGuideUrl);
            _messageDialogService.ShowWarning("打开使用文档失败，请稍后重试。");
        }
    }

    /// <summary>题目导入后台批改进行中时显示缓冲横幅，完成后刷新已产生的查重/审核项。</summary>
    public void Receive(ImportBusyMessage message)
    {
        // The banner follows the message. When the import finishes, both badges are refreshed,
        // because new pending items may now exist.
        IsImportBusy = message.IsActive;

        if (!message.IsActive)
        {
            // Both refresh tasks run without being awaited. Each one catches and logs its own
            // service failure.
            _ = RefreshDuplicateBadgeAsync();
            _ = RefreshAuditBadgeAsync();
        }
    }

    /// <summary>刷新「题目查重」菜单项的待确认数量角标。</summary>
    public async Task RefreshDuplicateBadgeAsync()
    {
        if (_duplicateCheckItem is null)
        {
            return;
        }

        try
        {
            // If the count query throws, BadgeCount keeps its previous value rather than being
            // reset.
            _duplicateCheckItem.BadgeCount =
                await _duplicateCheckReviewService.GetPendingCountAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "刷新待确认相似题数量角标失败，保持当前显示");
        }
    }

    /// <summary>刷新「题目审核」菜单项的未审核数量角标。</summary>
    public async Task RefreshAuditBadgeAsync()
    {
        if (_auditItem is null)
        {
            return;
        }

        try
        {
            // Same rule as the duplicate badge: if the query fails, the last shown count stays.
            _auditItem.BadgeCount = await _auditService.GetPendingCountAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "刷新未审核题目数量角标失败，保持当前显示");
        }
    }

    /// <summary>待确认列表发生变化时统一刷新查重与审核角标。</summary>
    public void Receive(PendingConfirmChangedMessage message)
    {
        // A change to the pending list can affect both counts, so both badges are refreshed.
        _ = RefreshDuplicateBadgeAsync();
        _ = RefreshAuditBadgeAsync();
    }

    /// <summary>审核状态变化时刷新「题目审核」待审核数量角标。</summary>
    public void Receive(AuditCountChangedMessage message)
    {
        _ = RefreshAuditBadgeAsync();
    }

    /// <summary>
    /// 后台 doc→docx 迁移流程：检查待转换 .doc 数量，有则驱动底部进度条迁移。
    /// </summary>
    public async Task RunMigrationAsync()
    {
        try
        {
            // When the pending count is zero or less, the method returns before IsMigrating is
            // set, so no progress bar appears.
            var total = await _docMigrationService.GetPendingDocCountAsync();
            if (total <= 0)
            {
                return;
            }

            // Counters are reset before the service starts, so a later run does not begin with the
            // previous run's numbers.
            IsMigrating = true;
            MigrationTotal = total;
            MigrationProcessed = 0;
            MigrationBackedUp = 0;
            MigrationFailed = 0;
            MigrationPercent = 0;
            MigrationStatusText = $"已转换 0 / {total}";

            // Progress<T> captures the current synchronization context when it is created. If this
            // runs on the UI thread, UpdateMigrationProgress is posted back to that thread.
            var progress = new Progress<DocMigrationProgress>(UpdateMigrationProgress);

            // Start begins the work and WaitForCompletionAsync awaits it. The finally block clears
            // IsMigrating whether the migration ends normally or throws.
            _docMigrationService.Start(progress: progress);
            await _docMigrationService.WaitForCompletionAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "doc→docx 迁移执行异常");
        }
        finally
        {
            IsMigrating = false;
        }
    }

    private void UpdateMigrationProgress(DocMigrationProgress p)
    {
        MigrationProcessed = p.Processed;
        MigrationBackedUp = p.BackedUp;
        MigrationFailed = p.Failed;

        // Example: 3 of 8 processed gives 37.5. The value is clamped to 100 if Processed exceeds
        // Total, and a Total of 0 shows 100.
        MigrationPercent = p.Total > 0
            ? Math.Min(100.0, p.Processed * 100.0 / p.Total)
            : 100.0;

        MigrationStatusText = $"已转换 {p.Processed} / {p.Total}";
    }

    [RelayCommand]
    private async Task CancelAndExitAsync()
    {
        // 先取消后台迁移任务并等待结束，再关闭软件。
        try
        {
            // The migration is cancelled and awaited before shutdown. A failure here is logged and
            // does not stop the exit.
            await _docMigrationService.CancelAndWaitAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "取消 doc→docx 迁移失败，仍继续退出");
        }

        // Shutdown must run on the UI thread, and the continuation after the await may be
        // elsewhere, so it goes through the dispatcher.
        WpfApplication.Current.Dispatcher.Invoke(WpfApplication.Current.Shutdown);
    }

    public void Receive(NavigationMessage message)
    {
        var pageVm = message.TargetViewModel;
        // CurrentPage is set for any target. The highlight and header text change only for mapped
        // types or the home page.
        CurrentPage = pageVm;

        // 查找页面对应的菜单项并更新高亮
        var vmType = pageVm.GetType();
        // The lookup uses the runtime type. HomePageViewModel is never added to the map, because
        // HomeItem is not created through AddMenuItem, so the home page takes the else branch.
        if (_pageInfoMap.TryGetValue(vmType, out var info))
        {
            foreach (var group in NavigationGroups)
            {
                foreach (var item in group.Items)
                {
                    // Afterwards exactly one grouped item is selected: the one mapped to the page.
                    item.IsSelected = item == info.Item;
                }
            }
            HomeItem.IsSelected = false;
            // Expands the owning group so the highlighted item is visible.
            info.Group.IsExpanded = true;

            Breadcrumb = $"{info.Group.Title} / {info.Item.Title}";
            PageTitle = info.Item.Title;
            PageDescription = info.Item.Description;
        }
        else if (pageVm is HomePageViewModel)
        {
            HomeItem.IsSelected = true;
            foreach (var group in NavigationGroups)
            {
                foreach (var item in group.Items)
                {
                    item.IsSelected = false;
                }
            }
            Breadcrumb = "首页";
            PageTitle = "工作台";
            PageDescription = "";
        }
    }

    /// <summary>初始化导航菜单树形结构</summary>
    private void InitializeNavigation()
    {
        // 首页（快捷项，不属于折叠分组）
        HomeItem = new NavigationMenuItem
        {
            Title = "首页",
            PageKey = "Home",
            Description = "工作台概览",
            Icon = PackIconKind.HomeOutline
        };

        // --- 组卷 ---
        var groupPaper = new NavigationGroup
        {
            Title = "组卷",
            Icon = PackIconKind.FileDocumentMultipleOutline,
            IsExpanded = true
        };
        // Each call adds the item to its group and records its view-model type in _pageInfoMap.
        AddMenuItem(groupPaper, "智能组卷", "IntelligentPaper",
            PackIconKind.AutoFix, "基于智能算法，精准匹配知识点自动生成试卷");
        AddMenuItem(groupPaper, "人工组卷", "ManualPaper",
            PackIconKind.HandBackRightOutline, "手动选题，自定义编排试卷结构");
        AddMenuItem(groupPaper, "组卷记录", "PaperHistory",
            PackIconKind.History, "查看历史组卷记录");
        NavigationGroups.Add(groupPaper);

        // --- 题目管理 ---
        var groupManage = new NavigationGroup
        {
            Title = "题目管理",
            Icon = PackIconKind.FileCabinet,
            IsExpanded = true
        };
        AddMenuItem(groupManage, "题目导入", "QuestionImport",
            PackIconKind.RayStartArrow, "批量导入题库题目");
        // The returned item is kept so RefreshDuplicateBadgeAsync can set its badge.
        _duplicateCheckItem = AddMenuItem(groupManage, "题目查重", "QuestionDuplicateCheck",
            PackIconKind.ContentDuplicate, "检测并处理重复题目");
        // Kept for RefreshAuditBadgeAsync in the same way.
        _auditItem = AddMenuItem(groupManage, "题目审核", "QuestionAudit",
            PackIconKind.ClipboardCheckOutline, "审核题目内容与质量");
        AddMenuItem(groupManage, "题目纠错", "QuestionCorrection",
            PackIconKind.FileTreeOutline, "纠正题目中的错误");
        NavigationGroups.Add(groupManage);

        // --- AI 工具 ---
        var groupAi = new NavigationGroup
        {
            Title = "AI 工具",
            Icon = PackIconKind.Assistant,
            IsExpanded = true
        };
        AddMenuItem(groupAi, "OCR 智能识别", "OcrRecognition",
            PackIconKind.TextRecognition, "识别PDF或图片中的题目内容");
        AddMenuItem(groupAi, "自动增加标识符", "AutoAddIdentifier",
            PackIconKind.Identifier, "为题目自动添加标识符");
        NavigationGroups.Add(groupAi);

        // --- 题库管理 ---
        var groupLibrary = new NavigationGroup
        {
            Title = "题库管理",
            Icon = PackIconKind.FolderOpenOutline,
            IsExpanded = true
        };
        AddMenuItem(groupLibrary, "考点管理", "KnowledgePointManagement",
            PackIconKind.PlaylistCheck, "维护考点信息");
        AddMenuItem(groupLibrary, "题目参数设置", "QuestionParameterSettings",
            PackIconKind.CogOutline, "配置题目参数");
        NavigationGroups.Add(groupLibrary);
    }

    /// <summary>
    /// No call here passes isNew, so every item gets IsNew false.
    /// </summary>
    private NavigationMenuItem AddMenuItem(NavigationGroup group, string title, string pageKey,
        PackIconKind icon, string description, bool isNew = false)
    {
        var item = new NavigationMenuItem
        {
            Title = title,
            PageKey = pageKey,
            Description = description,
            Icon = icon,
            IsNew = isNew
        };
        group.Items.Add(item);

        // 将 PageKey 映射到 ViewModel 类型
        var vmType = GetPageViewModelType(pageKey);
        // The indexer overwrites an existing entry, so if two items shared a type, the later item
        // would win.
        _pageInfoMap[vmType] = (group, item);

        return item;
    }

    /// <summary>
    /// Maps a page key to its view-model type and throws InvalidOperationException for unknown
    /// keys. "Home" is included here, but it is never placed in _pageInfoMap.
    /// </summary>
    public static Type GetPageViewModelType(string pageKey) => pageKey switch
    {
        "Home" => typeof(HomePageViewModel),
        "IntelligentPaper" => typeof(IntelligentPaperViewModel),
        "ManualPaper" => typeof(ManualPaperViewModel),
        "PaperHistory" => typeof(PaperHistoryViewModel),
        "QuestionImport" => typeof(QuestionImportViewModel),
        "QuestionDuplicateCheck" => typeof(QuestionDuplicateCheckViewModel),
        "QuestionAudit" => typeof(QuestionAuditViewModel),
        "QuestionCorrection" => typeof(QuestionCorrectionViewModel),
        "OcrRecognition" => typeof(OcrRecognitionViewModel),
        "AutoAddIdentifier" => typeof(AutoAddIdentifierViewModel),
        "KnowledgePointManagement" => typeof(KnowledgePointManagementViewModel),
        "QuestionParameterSettings" => typeof(QuestionParameterSettingsViewModel),
        _ => throw new InvalidOperationException($"未知页面键: {pageKey}")
    };
}
