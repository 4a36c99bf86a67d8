/*
 * Runs one editable, reorderable list tab whose loading and saving are done only through delegates
 * passed to the constructor, so the same class serves different kinds of items. LoadAsync replaces
 * Items with what the load delegate returns. Add and Edit fill in the dialog fields and open the
 * dialog, and ConfirmEditAsync validates the input and then either saves the selected item or
 * appends a newly added one. A move calls the move delegate and, if it reports a change, reloads
 * the list and selects the moved item again by Id. Every failure is logged and shown through
 * ErrorMessage instead of being thrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyGeneratePaper.App.ViewModels.Base;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// 参数设置中单个"列表项"页签的 ViewModel。
/// 题目类型与题目来源两个页签共用这一份代码：内部只依赖加载/新增/改名/移动的委托，
/// 由 <see cref="QuestionParameterSettingsViewModel"/> 注入对应类型的实现。
/// </summary>
public partial class QuestionParameterItemTabViewModel : ViewModelBase
{
    private readonly ILogger<QuestionParameterItemTabViewModel> _logger;
    private readonly Func<Task<List<QuestionParameterItemDto>>> _loadAsync;
    private readonly Func<string, int, Task<QuestionParameterItemDto>> _addAsync;
    private readonly Func<long, string, Task> _renameAsync;
    private readonly Func<long, bool, Task<bool>> _moveAsync;
    /// <summary>
    /// Whether this delegate is null is all that turns spacing input, spacing validation and the
    /// spacing column on or off.
    /// </summary>
    private readonly Func<long, int, Task>? _updateSpacingAsync;
    private readonly Func<long, bool, Task> _setEnabledAsync;

    /// <summary>列表中的条目。</summary>
    public ObservableCollection<QuestionParameterItemDto> Items { get; } = [];

    /// <summary>
    /// Changes to the generated SelectedItem property run OnSelectedItemChanged at the end of the
    /// class.
    /// </summary>
    [ObservableProperty]
    private QuestionParameterItemDto? _selectedItem;

    /// <summary>
    /// ConfirmEditAsync reads this to choose between renaming the selection (true) and adding a new
    /// item (false).
    /// </summary>
    [ObservableProperty]
    private bool _isEditMode;

    [ObservableProperty]
    private bool _isDialogOpen;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>弹框内的编辑文本。</summary>
    [ObservableProperty]
    private string _editText = string.Empty;

    /// <summary>弹框内的题目间距编辑文本（题目类型页签使用）。</summary>
    [ObservableProperty]
    private string _spacingText = "1";

    /// <param name="updateSpacingAsync">保存题目间距的委托；为 null 表示当前类型（题目来源）不支持间距，列表不展示间距列。</param>
    /// <param name="setEnabledAsync">切换启用状态的委托；为空时切换不做任何保存。</param>
    public QuestionParameterItemTabViewModel(
        string title,
        Func<Task<List<QuestionParameterItemDto>>> loadAsync,
        Func<string, int, Task<QuestionParameterItemDto>> addAsync,
        Func<long, string, Task> renameAsync,
        Func<long, bool, Task<bool>> moveAsync,
        ILogger<QuestionParameterItemTabViewModel> logger,
        Func<long, int, Task>? updateSpacingAsync = null,
        Func<long, bool, Task>? setEnabledAsync = null)
    {
        Title = title;
        _loadAsync = loadAsync;
        _addAsync = addAsync;
        _renameAsync = renameAsync;
        _moveAsync = moveAsync;
        _updateSpacingAsync = updateSpacingAsync;
        // A no-op replaces a missing delegate, so ToggleEnabledAsync needs no null check and the
        // checkbox change stays in memory only.
        _setEnabledAsync = setEnabledAsync ?? ((_, _) => Task.CompletedTask);
        _logger = logger;
    }

    /// <summary>是否已选中条目。</summary>
    public bool HasSelection => SelectedItem is not null;

    /// <summary>间距输入框是否展示（题目类型页签为 true，题目来源页签为 false）。</summary>
    public bool ShowSpacingField => _updateSpacingAsync is not null;

    /// <summary>
    /// 列表里"题目间距"列是否展示。
    /// </summary>
    public bool ShowSpacingColumn => _updateSpacingAsync is not null;

    [RelayCommand]
    private async Task LoadAsync()
    {
        // A load requested while another is running is dropped, not queued; this includes the
        // reload that PerformMoveAsync asks for.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var list = await _loadAsync();
            // Items are cleared only after the await succeeds, so the old list stays visible while
            // loading and stays intact if loading throws.
            Items.Clear();
            foreach (var item in list)
            {
                Items.Add(item);
            }
            ErrorMessage = string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "加载{Title}列表失败", Title);
            ErrorMessage = "加载失败，请稍后重试";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Add()
    {
        IsEditMode = false;
        EditText = string.Empty;
        // New items start with a spacing of 1, the same value used later when no spacing is
        // parsed.
        SpacingText = "1";
        IsDialogOpen = true;
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Edit()
    {
        IsEditMode = true;
        EditText = SelectedItem?.Name ?? string.Empty;
        // With no selection this shows "1"; an item with QuestionSpacingLines 3 shows "3".
        SpacingText = (SelectedItem?.QuestionSpacingLines ?? 1).ToString();
        IsDialogOpen = true;
    }

    [RelayCommand]
    private async Task ConfirmEditAsync()
    {
        // An empty or blank name returns without a message and leaves the dialog open.
        var name = EditText?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        int? spacing = null;
        if (_updateSpacingAsync is not null)
        {
            // SpacingText is checked only when spacing is supported. For example, " 2 " parses to
            // 2, while "-1", "abc" or empty text set the error and keep the dialog open.
            if (!int.TryParse(SpacingText?.Trim(), out var parsed) || parsed < 0)
            {
                ErrorMessage = "题目间距必须为非负整数";
                return;
            }

            spacing = parsed;
        }

        try
        {
            // In edit mode with no selection, neither branch runs and the dialog still closes.
            if (IsEditMode && SelectedItem is not null)
            {
                // The rename is saved before the spacing. If the spacing call then throws, the new
                // name is already saved and shown, and the dialog stays open with an error.
                await _renameAsync(SelectedItem.Id, name);
                SelectedItem.Name = name;
                if (spacing.HasValue && _updateSpacingAsync is not null)
                {
                    await _updateSpacingAsync(SelectedItem.Id, spacing.Value);
                    SelectedItem.QuestionSpacingLines = spacing.Value;
                }
            }
            else if (!IsEditMode)
            {
                // The origin tab gets 1 here, and its add delegate ignores it. The returned item
                // is appended locally without a reload.
                var added = await _addAsync(name, spacing ?? 1);
                Items.Add(added);
            }
            ErrorMessage = string.Empty;
            IsDialogOpen = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "保存{Title}失败：{Action}", Title, IsEditMode ? "修改" : "新增");
            ErrorMessage = "保存失败，请稍后重试";
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsDialogOpen = false;
    }

    [RelayCommand]
    private async Task ToggleEnabledAsync(QuestionParameterItemDto? item)
    {
        if (item is null)
        {
            return;
        }
        // IsEnabled 已被 UI（Checkbox）预先翻转为目标值；若后端失败则回滚为原值，避免界面与库不一致。
        var target = item.IsEnabled;
        try
        {
            await _setEnabledAsync(item.Id, target);
            ErrorMessage = string.Empty;
        }
        catch (Exception ex)
        {
            item.IsEnabled = !target;
            _logger.LogError(ex, "切换{Title}启用状态失败：Id={Id}, 目标值={Target}", Title, item.Id, target);
            ErrorMessage = "状态保存失败，请稍后重试";
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task MoveUpAsync()
    {
        await PerformMoveAsync(true);
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task MoveDownAsync()
    {
        await PerformMoveAsync(false);
    }

    private async Task PerformMoveAsync(bool up)
    {
        if (SelectedItem is null)
        {
            return;
        }

        try
        {
            var movedId = SelectedItem.Id;
            // A false result returns at once: no reload, and ErrorMessage is left unchanged.
            var moved = await _moveAsync(movedId, up);
            if (!moved)
            {
                return;
            }
            // The new order comes from the source instead of being swapped locally. The item is
            // found again by Id, which works whatever objects the reload returns. LoadAsync
            // catches its own errors, so the next lines run even after a failed reload.
            await LoadAsync();
            SelectedItem = Items.FirstOrDefault(x => x.Id == movedId);
            ErrorMessage = string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "移动{Title}顺序失败", Title);
            ErrorMessage = "移动失败，请稍后重试";
        }
    }

    /// <summary>
    /// HasSelection is computed, so it needs an explicit change notification. The three commands
    /// use it as CanExecute and must be queried again, or their buttons keep their old state.
    /// </summary>
    partial void OnSelectedItemChanged(QuestionParameterItemDto? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        EditCommand.NotifyCanExecuteChanged();
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
    }
}
