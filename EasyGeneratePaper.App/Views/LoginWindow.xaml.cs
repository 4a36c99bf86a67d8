/*
 * Hosts the login form. Each password edit is copied into the view model, and a saved credential
 * prefills the box.
 */
using System.Windows;
using EasyGeneratePaper.App.ViewModels;

namespace EasyGeneratePaper.App.Views;

/// <summary>
/// 登录窗口。PasswordBox 不支持绑定，密码由代码传给 ViewModel；打开时显示上次保存的登录凭据。
/// </summary>
public partial class LoginWindow : Window
{
    private readonly LoginViewModel _viewModel;

    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // This runs after _viewModel is set, because setting Password raises PasswordChanged,
        // which writes to it. No saved credential gives an empty box.
        PasswordBox.Password = viewModel.LoadSavedCredential()?.Password ?? string.Empty;
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => _viewModel.Password = PasswordBox.Password;
}
