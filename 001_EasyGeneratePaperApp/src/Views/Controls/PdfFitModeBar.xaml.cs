namespace EasyGeneratePaper.App.Views.Controls;

/// <summary>PDF 适配模式。</summary>
public enum PdfFitMode
{
    /// <summary>适配整页（完整可见一页）。</summary>
    FitPage,
    /// <summary>适配页面宽度（横向铺满）。</summary>
    FitWidth,
}
