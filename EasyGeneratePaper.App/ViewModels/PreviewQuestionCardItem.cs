/*
 * Holds one question card for the paper preview, with fixed metadata set once through init
 * properties and a global number and HTML path that raise change notifications so they can be
 * updated later.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EasyGeneratePaper.App.ViewModels;

public sealed partial class PreviewQuestionCardItem : ObservableObject
{
    public long TestQuestionId { get; init; }

    public long TestQuestionTypeId { get; init; }

    public string QuestionTypeName { get; init; } = string.Empty;

    public int TypeSortOrder { get; init; }

    public int QuestionSpacingLines { get; init; } = 1;

    public double DifficultyValue { get; init; }

    public int UseTimes { get; init; }

    public string QuestionOrginName { get; init; } = string.Empty;

    [ObservableProperty]
    private int _globalNumber;

    [ObservableProperty]
    private string _questionHtmlPath;
}
