/*
 * Switches a PDF preview between fitting the whole page and fitting the page width. FitMode is the
 * single source of truth: the button handlers write it, and its change callback pushes it back
 * into both buttons' check state, so clicks and outside bindings stay in step.
 */
using System.Windows;

namespace EasyGeneratePaper.App.Views.Controls;

/// <summary>PDF 适配模式。</summary>
public enum PdfFitMode
{
    /// <summary>适配整页（完整可见一页）。</summary>
    FitPage,
    /// <summary>适配页面宽度（横向铺满）。</summary>
    FitWidth,
}

/// <summary>
/// PDF 预览工具栏：在「适配整页」与「适配宽度」之间切换，FitMode 默认双向绑定。
/// </summary>
public partial class PdfFitModeBar : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Defaults to FitPage and binds two-way by default, so a bound source sees button clicks.
    /// </summary>
    public static readonly DependencyProperty FitModeProperty =
        DependencyProperty.Register(nameof(FitMode), typeof(PdfFitMode), typeof(PdfFitModeBar),
            new FrameworkPropertyMetadata(PdfFitMode.FitPage,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnFitModeChanged));

    public PdfFitModeBar()
    {
        InitializeComponent();
        // The change callback does not run for the default value, so without this call the buttons
        // would start unchecked.
        SyncButtons();
    }

    public PdfFitMode FitMode
    {
        get => (PdfFitMode)GetValue(FitModeProperty);
        set => SetValue(FitModeProperty, value);
    }

    private static void OnFitModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PdfFitModeBar self)
        {
            self.SyncButtons();
        }
    }

    private void SyncButtons()
    {
        // Both flags come from the one value, so only the button matching FitMode is checked.
        FitPageButton.IsChecked = FitMode == PdfFitMode.FitPage;
        FitWidthButton.IsChecked = FitMode == PdfFitMode.FitWidth;
    }

    private void FitPageButton_Checked(object sender, RoutedEventArgs e) => FitMode = PdfFitMode.FitPage;

    private void FitWidthButton_Checked(object sender, RoutedEventArgs e) => FitMode = PdfFitMode.FitWidth;
}
