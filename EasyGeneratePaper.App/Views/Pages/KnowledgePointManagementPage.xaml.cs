/*
 * Loads the knowledge-point tree whenever the page is shown and mirrors the tree's read-only
 * selection into the view model.
 */
using System.Windows;
using EasyGeneratePaper.App.ViewModels;
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.App.Views.Pages;

/// <summary>
/// 考点管理页，DataContext 为 KnowledgePointManagementViewModel；显示时加载考点树。
/// TreeView.SelectedItem 只读，选中节点在此回写到 SelectedNode。
/// </summary>
public partial class KnowledgePointManagementPage : System.Windows.Controls.UserControl
{
    public KnowledgePointManagementPage()
    {
        InitializeComponent();
        // Runs the load command, with no parameter, on every Loaded event; a DataContext of
        // another type is skipped.
        Loaded += (_, _) => (DataContext as KnowledgePointManagementViewModel)?.LoadCommand.Execute(null);
    }

    private void OnTreeSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // A cleared selection, or an item that is not a tree-node DTO, sets SelectedNode to null.
        if (DataContext is KnowledgePointManagementViewModel vm)
            vm.SelectedNode = e.NewValue as TestPointTreeNodeDto;
    }
}
