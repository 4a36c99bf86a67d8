using EasyGeneratePaper.App.ViewModels.Base;

namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// OCR 智能识别页面 ViewModel。
/// </summary>
public partial class OcrRecognitionViewModel : ViewModelBase
{
}
