/*
 * Drives a login form whose username and password are validated properties, with the login command
 * enabled only while both are non-blank and no attempt is running. A successful login saves the
 * trimmed phone and, only when remember-me is set, the password. It then records the user in the
 * current-user provider, starts a background login-log report, and broadcasts a success message
 * through the weak-reference messenger. A failed result is turned into a user-facing message. The
 * navigation commands clear the error and send window-open messages, and LoadSavedCredential
 * pre-fills the form from stored settings.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging.Messages;
using CommunityToolkit.Mvvm.Messaging;
using EasyGeneratePaper.App.Services;
using EasyGeneratePaper.Common;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Common;
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.App.ViewModels;

public partial class LoginViewModel : ObservableValidator
{
    private readonly IAuthService _authService;
    private readonly ILocalSettingsService _localSettings;
    private readonly ICurrentUserProvider _currentUser;
    private readonly IUserLoginLogReporter _loginLogReporter;
    private readonly IQuestionCountService _questionCountService;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "请输入手机号")]
    private string _username = string.Empty;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "请输入密码")]
    private string _password = string.Empty;

    [ObservableProperty]
    private bool _rememberMe;

    [ObservableProperty]
    private bool _isLoggingIn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorMessage = string.Empty;

    public LoginViewModel(
        IAuthService authService,
        ILocalSettingsService localSettings,
        ICurrentUserProvider currentUser,
        IUserLoginLogReporter loginLogReporter,
        IQuestionCountService questionCountService)
    {
        _authService = authService;
        _localSettings = localSettings;
        _currentUser = currentUser;
        _loginLogReporter = loginLogReporter;
        _questionCountService = questionCountService;
    }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync()
    {
        // ValidateAllProperties runs the Required checks even on fields the user never touched, so
        // HasErrors covers both inputs.
        ValidateAllProperties();
        if (HasErrors)
        {
            ErrorMessage = "请检查输入内容";
            return;
        }

        ErrorMessage = string.Empty;
        // Setting this also refreshes the command's CanExecute through OnIsLoggingInChanged, so a
        // second attempt cannot start until the finally block resets it.
        IsLoggingIn = true;

        try
        {
            var request = new LoginRequest
            {
                Phone = Username.Trim(),
                Password = Password
            };

            var response = await _authService.LoginAsync(request);

            if (response.Success)
            {
                // Passing null when RememberMe is off stores only the phone, so a later
                // LoadSavedCredential fills the username but leaves the password empty and
                // remember-me off.
                _localSettings.SaveLoginCredential(Username.Trim(), RememberMe ? Password : null);
                _currentUser.Set(response.Data?.UserNumber, response.Data?.Phone, response.Data?.UserName, response.Data?.Subject);

                ReportLoginLog(response.Data);

                // Sent only after the current user has been set, so recipients reacting to it
                // already see the logged-in user.
                WeakReferenceMessenger.Default.Send(new LoginSuccessMessage());
            }
            else
            {
                ErrorMessage = ToFriendlyMessage(response.Code, response.Message);
            }
        }
        catch (Exception)
        {
            // Any exception thrown inside the try ends here with the same network message,
            // including one from saving settings or setting the user.
            ErrorMessage = "网络异常，请稍后重试";
        }
        finally
        {
            IsLoggingIn = false;
        }
    }

    private static string ToFriendlyMessage(ResultCode code, string? message)
    {
        // Codes not listed fall back to the server's message, or to a generic retry text when that
        // message is null.
        return code switch
        {
            ResultCode.UserNotFound => "该手机号未注册",
            ResultCode.PasswordIncorrect => "密码错误",
            ResultCode.DatabaseError => "数据库访问异常，请稍后重试",
            _ => message ?? "登录失败，请重试"
        };
    }

    /// <summary>
    /// For example, a username of "  " keeps the command disabled, since whitespace-only counts as
    /// blank here.
    /// </summary>
    private bool CanLogin => !IsLoggingIn && !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password);

    [RelayCommand]
    private void NavigateToRegister()
    {
        ErrorMessage = string.Empty;
        WeakReferenceMessenger.Default.Send(new OpenRegisterWindowMessage());
    }

    [RelayCommand]
    private void NavigateToForgotPassword()
    {
        ErrorMessage = string.Empty;
        WeakReferenceMessenger.Default.Send(new OpenForgotPasswordWindowMessage());
    }

    public LoginCredential? LoadSavedCredential()
    {
        var credential = _localSettings.LoadLoginCredential();
        if (credential is null)
        {
            return null;
        }

        Username = credential.Phone;
        // Remember-me is switched on only when a password was stored, matching how LoginAsync
        // saves credentials.
        if (!string.IsNullOrEmpty(credential.Password))
        {
            Password = credential.Password;
            RememberMe = true;
        }

        return credential;
    }

    private void ReportLoginLog(LoginResult? login)
    {
        // The task is discarded and its catch is empty, so a failed count or report never reaches
        // the UI and never delays the login flow.
        _ = Task.Run(async () =>
        {
            try
            {
                var totalQuestions = await _questionCountService.GetTotalQuestionCountAsync().ConfigureAwait(false);
                var log = new UserLoginLog
                {
                    UserNumber = login?.UserNumber ?? string.Empty,
                    PhoneNumber = login?.Phone ?? string.Empty,
                    Email = login?.Email ?? string.Empty,
                    Subject = login?.Subject ?? string.Empty,
                    UserName = login?.UserName ?? string.Empty,
                    LoginTime = login?.LoginTime ?? DateTime.Now,
                    SoftwareVersion = SoftwareVersionInfo.Current,
                    QuestionCount = totalQuestions
                };

                await _loginLogReporter.ReportAsync(log).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// CanLogin is a plain property, so without these notifications the button would not follow
    /// typing in either field.
    /// </summary>
    partial void OnUsernameChanged(string value) => LoginCommand.NotifyCanExecuteChanged();

    partial void OnPasswordChanged(string value) => LoginCommand.NotifyCanExecuteChanged();

    partial void OnIsLoggingInChanged(bool value)
    {
        LoginCommand.NotifyCanExecuteChanged();
        if (value)
        {
            // Clearing on start as well as in LoginAsync hides an old error as soon as a new attempt
            // begins.
            ErrorMessage = string.Empty;
        }
    }
}

public sealed record LoginSuccessMessage;
public sealed record OpenRegisterWindowMessage;
