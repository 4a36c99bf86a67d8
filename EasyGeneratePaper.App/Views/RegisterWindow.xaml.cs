/*
 * Binds the window to the RegisterViewModel it is given and copies each password box's content
 * into that view model on every PasswordChanged event, so Password and ConfirmPassword follow what
 * is typed.
 */
using System.Windows;
using EasyGeneratePaper.App.ViewModels;

namespace EasyGeneratePaper.App.Views;

/// <summary>
/// 注册窗口。PasswordBox 不支持绑定，两次输入的密码由代码传给 ViewModel。
/// </summary>
public partial class RegisterWindow : Window
{
    private readonly RegisterViewModel _viewModel;

    public RegisterWindow(RegisterViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => _viewModel.Password = PasswordBox.Password;

    private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => _viewModel.ConfirmPassword = ConfirmPasswordBox.Password;
}
