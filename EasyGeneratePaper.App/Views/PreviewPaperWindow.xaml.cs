using System.Windows;
using CommunityToolkit.Mvvm.DependencyInjection;
using EasyGeneratePaper.App.ViewModels;
using EasyGeneratePaper.App.Views.Controls;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.DependencyInjection;

namespace EasyGeneratePaper.App.Views;

/// <summary>
/// 预览试卷窗体：左侧题目卡片（可调整顺序），右侧 PDF 预览，底部导出。
/// </summary>
public partial class PreviewPaperWindow : Window
{
    private readonly PreviewPaperViewModel _viewModel;

    /// <param name="questions">试题篮中的题目。</param>
    /// <param name="skipFinalizeExport">为 true 时（组卷记录重新打开）只导出，不再记录组卷与上报日志。</param>
    /// <param name="generateWay">组卷方式，缺省为手动组卷。</param>
    public PreviewPaperWindow(IReadOnlyList<ManualPaperQuestionDto> questions, bool skipFinalizeExport, string? generateWay = null)
    {
        InitializeComponent();

        // ActivatorUtilities cannot match a null argument to a parameter, so a missing way is
        // passed as an empty string, which the view model treats the same.
        _viewModel = ActivatorUtilities.CreateInstance<PreviewPaperViewModel>(
            Ioc.Default, questions, skipFinalizeExport, generateWay ?? string.Empty);
        DataContext = _viewModel;

        // 题目卡片渲染完成即隐藏加载层（视图模型仅在没有卡片或卡片均无 HTML 时清除该标记）
        AddHandler(PreviewQuestionCard.CardRenderedEvent, new RoutedEventHandler((_, _) => _viewModel.IsCardsLoading = false));
        Closed += (_, _) => _viewModel.Cleanup();
    }

    /// <summary>加载题目 HTML 并生成首次 PDF 预览，在 ShowDialog 之前调用。</summary>
    public Task PrepareAsync() => _viewModel.InitializeAsync();
}
