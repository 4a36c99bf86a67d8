/*
 * Status levels for OCR results, where None is the default zero value.
 */
namespace EasyGeneratePaper.App.ViewModels;

/// <summary>OCR 状态级别。</summary>
public enum OcrStatusLevel
{
    None,
    Success,
    Warning,
    Error,
}
