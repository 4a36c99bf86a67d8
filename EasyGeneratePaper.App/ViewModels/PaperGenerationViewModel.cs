/*
 * Holds two bindable helper types for paper generation. QuestionTypeCountItem pairs a question
 * type's id and name with an observable count. TestPointFilterNode wraps a test-point tree DTO: it
 * forwards the check state to the DTO, relays the DTO's change notifications under its own
 * property names, and keeps its expansion state and child wrappers locally.
 */
using EasyGeneratePaper.App.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// 题型数量项
/// </summary>
public sealed partial class QuestionTypeCountItem : ObservableObject
{
    /// <summary>
    /// The upper bound for Count is exposed as a constant. The Count declaration itself carries no
    /// limit.
    /// </summary>
    public const int MaxCount = 99;

    /// <summary>
    /// Id and Name are plain properties, so changing them raises no notification.
    /// </summary>
    public long Id { get; set; }

    public string Name { get; set; } = string.Empty;

    [ObservableProperty]
    public partial int Count { get; set; } = 0;
}

/// <summary>
/// 知识点筛选节点
/// </summary>
public sealed partial class TestPointFilterNode : ObservableObject
{
    private readonly EasyGeneratePaper.Services.Dtos.TestPointTreeNodeDto _source;

    /// <summary>
    /// 是否已展开
    /// </summary>
    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    public TestPointFilterNode(EasyGeneratePaper.Services.Dtos.TestPointTreeNodeDto source)
    {
        _source = source;
        // Subscribing lets bindings on this wrapper update when the DTO changes through any other
        // path.
        _source.PropertyChanged += OnSourcePropertyChanged;
    }

    public string NodeText => _source.NodeText ?? string.Empty;

    public int? ValidQuestionCount => _source.ValidQuestionCount;

    /// <summary>
    /// 是否被选中
    /// </summary>
    public bool IsChecked
    {
        get => _source.IsChecked;
        set
        {
            // Skipping unchanged values avoids a redundant DTO write and notification.
            if (_source.IsChecked != value)
            {
                _source.IsChecked = value;
                // If the DTO also raises its own change event for this assignment,
                // OnSourcePropertyChanged raises IsChecked a second time.
                OnPropertyChanged(nameof(IsChecked));
            }
        }
    }

    /// <summary>
    /// Starts empty. Nothing in this class fills it, so child wrappers must be added by the code
    /// that builds the tree.
    /// </summary>
    public ObservableCollection<TestPointFilterNode> Children { get; } = new();

    private void OnSourcePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only three DTO property names are relayed, each under the same wrapper name. Changes to
        // any other DTO property are ignored.
        switch (e.PropertyName)
        {
            case nameof(EasyGeneratePaper.Services.Dtos.TestPointTreeNodeDto.IsChecked):
                OnPropertyChanged(nameof(IsChecked));
                break;

            case nameof(EasyGeneratePaper.Services.Dtos.TestPointTreeNodeDto.NodeText):
                OnPropertyChanged(nameof(NodeText));
                break;

            case nameof(EasyGeneratePaper.Services.Dtos.TestPointTreeNodeDto.ValidQuestionCount):
                OnPropertyChanged(nameof(ValidQuestionCount));
                break;
        }
    }
}
