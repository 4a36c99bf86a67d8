/*
 * On Loaded, runs the load commands of both child lists of the QuestionParameterSettingsViewModel,
 * question types first and then question origins; Execute is not awaited, and a DataContext of
 * another type skips loading.
 */
using EasyGeneratePaper.App.ViewModels;

namespace EasyGeneratePaper.App.Views.Pages;

/// <summary>
/// 题目参数设置页，DataContext 为 QuestionParameterSettingsViewModel；显示时加载两个页签的列表。
/// </summary>
public partial class QuestionParameterSettingsPage : System.Windows.Controls.UserControl
{
    public QuestionParameterSettingsPage()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            if (DataContext is QuestionParameterSettingsViewModel vm)
            {
                vm.QuestionTypes.LoadCommand.Execute(null);
                vm.QuestionOrigins.LoadCommand.Execute(null);
            }
        };
    }
}
