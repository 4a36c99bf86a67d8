/*
 * Holds the table row, origin filter option, search request and search result shapes used by
 * manual paper assembly. Only QuestionHtmlPath, HasContent and IsInBasket on the row, and
 * IsSelected on the option, raise PropertyChanged, so a bound view refreshes for just those. Each
 * of these setters compares first and returns on an equal value, so assigning the current value
 * again raises nothing.
 */
using System.ComponentModel;
namespace EasyGeneratePaper.Services.Dtos;

/// <summary>
/// 手工组卷 · 筛选后的题目表格行。
/// </summary>
public sealed class ManualPaperQuestionDto : INotifyPropertyChanged
{
    /// <summary>
    /// These auto-properties down to ContentPreview raise no change notification, so set them
    /// before the row is bound; later changes will not reach a bound view.
    /// </summary>
    public long TestQuestionId { get; set; }
    public string? QuestionNo { get; set; }
    public double DifficultyValue { get; set; }
    public int UseTimes { get; set; }
    public long TestQuestionTypeId { get; set; }
    public string QuestionTypeName { get; set; } = string.Empty;
    public long TestQuestionOrginId { get; set; }
    public string QuestionOrginName { get; set; } = string.Empty;
    public string? ContentPreview { get; set; }

    private string? _questionHtmlPath;
    /// <summary>
    /// 题目 HTML 相对路径。
    /// </summary>
    public string? QuestionHtmlPath
    {
        get => _questionHtmlPath;
        set
        {
            // Strings compare by value here, so setting an equal path held in a different string
            // instance also raises nothing.
            if (_questionHtmlPath == value) return;
            _questionHtmlPath = value;
            PropertyChanged?.Invoke(this, new(nameof(QuestionHtmlPath)));
        }
    }

    /// <summary>
    /// Starts true, so a row counts as previewable until something sets it false.
    /// </summary>
    private bool _hasContent = true;
    /// <summary>
    /// 是否有可预览的 HTML 内容。
    /// </summary>
    public bool HasContent
    {
        get => _hasContent;
        set
        {
            if (_hasContent == value) return;
            _hasContent = value;
            PropertyChanged?.Invoke(this, new(nameof(HasContent)));
        }
    }

    private bool _isInBasket;
    /// <summary>
    /// 是否已在试题篮中。变更时触发属性变更通知。
    /// </summary>
    public bool IsInBasket
    {
        get => _isInBasket;
        set
        {
            if (_isInBasket == value) return;
            _isInBasket = value;
            PropertyChanged?.Invoke(this, new(nameof(IsInBasket)));
        }
    }

    /// <summary>
    /// Raised only by the three setters above, each passing its own property name.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// 试卷来源筛选选项。
/// </summary>
public sealed class ManualPaperOriginOptionDto : INotifyPropertyChanged
{
    public long Id { get; set; }
    public string? Name { get; set; }

    /// <summary>
    /// Backing field for IsSelected; writing it directly skips the notification the setter raises.
    /// </summary>
    private bool _isSelected;

    /// <summary>
    /// 是否被选中。变更时触发 <see cref="PropertyChanged"/>，用于绑定实时刷新。
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }
            _isSelected = value;
            PropertyChanged?.Invoke(this, new(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// 手工组卷检索入参。
/// </summary>
public sealed class ManualPaperSearchRequestDto
{
    public long TestQuestionTypeId { get; set; }
    public List<long> TestPointIds { get; set; } = [];
    public List<long> TestQuestionOrginIds { get; set; } = [];
    /// <summary>
    /// With these defaults a request that never sets the bounds searches from 1 to 10.
    /// </summary>
    public double MinDifficulty { get; set; } = 1;
    public double MaxDifficulty { get; set; } = 10;
}

/// <summary>
/// 手工组卷检索结果。
/// </summary>
public sealed class ManualPaperSearchResultDto
{
    public List<ManualPaperQuestionDto> Questions { get; set; } = [];
    /// <summary>
    /// The empty collection expression builds an empty dictionary, so callers can read it without a
    /// null check.
    /// </summary>
    public Dictionary<long, int> ValidCountByPoint { get; set; } = [];
}
