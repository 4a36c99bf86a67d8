/*
 * Hosts the forgot-password form. Because PasswordBox cannot bind, each change of the two password
 * boxes is copied into the view model.
 */
using System.Windows;
using EasyGeneratePaper.App.ViewModels;

namespace EasyGeneratePaper.App.Views;

/// <summary>
/// 找回密码窗口。PasswordBox 不支持绑定，新密码与确认密码由代码传给 ViewModel。
/// </summary>
public partial class ForgotPasswordWindow : Window
{
    private readonly ForgotPasswordViewModel _viewModel;

    public ForgotPasswordWindow(ForgotPasswordViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    /// <summary>
    /// Fires on every edit and copies the whole current password, not the change.
    /// </summary>
    private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => _viewModel.NewPassword = NewPasswordBox.Password;

    private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => _viewModel.ConfirmPassword = ConfirmPasswordBox.Password;
}
