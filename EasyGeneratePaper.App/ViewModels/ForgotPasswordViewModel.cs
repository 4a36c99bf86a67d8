/*
 * Runs a two-step password reset. In step one, the phone and email are checked against their
 * validation attributes and then confirmed by the user service; success sets IsStepTwo. In step
 * two, every property is validated, the two passwords are compared, and a reset request goes to
 * the service; success is broadcast through WeakReferenceMessenger. Both steps report problems
 * through the single ErrorMessage, with service codes mapped by ToFriendlyMessage. The IsVerifying
 * and IsResetting busy flags and the field values feed CanNext and CanResetPassword, and the
 * change hooks at the end re-query those commands whenever one of those inputs changes.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Common;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// 忘记密码页面的 ViewModel
/// </summary>
/// <remarks>
/// 初始化 <see cref="ForgotPasswordViewModel"/> 类的新实例。
/// </remarks>
/// <param name="userService">用户服务</param>
/// <param name="logger">日志记录器</param>
public partial class ForgotPasswordViewModel(
    IUserService userService,
    ILogger<ForgotPasswordViewModel> logger) : ObservableValidator
{
    private readonly IUserService _userService = userService;
    private readonly ILogger<ForgotPasswordViewModel> _logger = logger;

    /// <summary>
    /// 是否存在错误消息
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// 确认密码是否与新密码不一致
    /// </summary>
    public bool ConfirmPasswordMismatch =>
        ConfirmPassword.Length > 0 && ConfirmPassword != NewPassword;

    /// <summary>
    /// 是否处于步骤二
    /// </summary>
    [ObservableProperty]
    public partial bool IsStepTwo { get; set; }

    /// <summary>
    /// 注册手机号
    /// </summary>
    [ObservableProperty]
    [Required(ErrorMessage = "请输入注册手机号")]
    [RegularExpression(@"^1[3-9]\d{9}$", ErrorMessage = "手机号格式不正确")]
    [NotifyDataErrorInfo]
    public partial string Phone { get; set; } = string.Empty;

    /// <summary>
    /// 注册邮箱
    /// </summary>
    [ObservableProperty]
    [Required(ErrorMessage = "请输入注册邮箱")]
    [RegularExpression(@"^[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9\-]+(\.[a-zA-Z0-9\-]+)*\.[a-zA-Z]{2,}$",
        ErrorMessage = "邮箱格式不正确")]
    [NotifyDataErrorInfo]
    public partial string Email { get; set; } = string.Empty;

    /// <summary>
    /// 新密码
    /// </summary>
    [ObservableProperty]
    [Required(ErrorMessage = "请输入新密码")]
    [StringLength(50)]
    [NotifyDataErrorInfo]
    public partial string NewPassword { get; set; } = string.Empty;

    /// <summary>
    /// 确认新密码
    /// </summary>
    [ObservableProperty]
    [Required(ErrorMessage = "请再次输入新密码")]
    [NotifyDataErrorInfo]
    public partial string ConfirmPassword { get; set; } = string.Empty;

    /// <summary>
    /// 步骤一正在验证中
    /// </summary>
    [ObservableProperty]
    public partial bool IsVerifying { get; set; }

    /// <summary>
    /// 步骤二正在重置中
    /// </summary>
    [ObservableProperty]
    public partial bool IsResetting { get; set; }

    /// <summary>
    /// 错误消息
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// 步骤一：验证身份
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNext))]
    private async Task NextAsync()
    {
        // 先做表单级校验，通过后再请求服务
        ValidateProperty(Phone, nameof(Phone));
        ValidateProperty(Email, nameof(Email));

        // Errors are read per property instead of through HasErrors, because the password fields
        // may already hold Required errors. For example, after GoBack from a step-two attempt with
        // empty passwords, HasErrors would block step one even when the phone and email are valid.
        if (GetErrors(nameof(Phone)).Any() || GetErrors(nameof(Email)).Any())
        {
            ErrorMessage = "请检查输入内容";
            return;
        }

        ErrorMessage = string.Empty;
        // Setting the flag runs OnIsVerifyingChanged, which re-queries NextCommand so CanNext
        // turns false and the command cannot start again while the call is in flight.
        IsVerifying = true;

        try
        {
            // The values have already passed the phone and email patterns, which allow no
            // whitespace.
            var result = await _userService.ValidateIdentityAsync(Phone, Email);

            if (result.Success)
            {
                _logger.LogInformation("身份验证通过：手机号 {Phone}", Phone.Trim());
                IsStepTwo = true;
            }
            else
            {
                ErrorMessage = ToFriendlyMessage(result.Code, result.Message);
            }
        }
        catch (Exception)
        {
            // Every exception type, whether from the network or the service, ends in the same
            // generic message.
            ErrorMessage = "网络异常，请稍后重试";
        }
        finally
        {
            // Resetting here, even after an exception, lets CanNext become true again so the user
            // can retry.
            IsVerifying = false;
        }
    }

    /// <summary>
    /// 步骤二：重置密码
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanResetPassword))]
    private async Task ResetPasswordAsync()
    {
        // This re-validates Phone and Email as well. NewPassword is also checked against
        // StringLength(50), so a 51-character password stops here.
        ValidateAllProperties();

        if (HasErrors)
        {
            ErrorMessage = "请检查输入内容";
            return;
        }

        // The mismatch check runs only after the Required checks pass, because
        // ConfirmPasswordMismatch is false for an empty confirmation. For example, "abc" versus
        // "abd" reaches this branch, while "" versus "abc" was already stopped by Required.
        if (ConfirmPasswordMismatch)
        {
            ErrorMessage = "两次输入的密码不一致";
            return;
        }

        ErrorMessage = string.Empty;
        IsResetting = true;

        try
        {
            // Phone and Email are trimmed, but NewPassword is sent exactly as typed, so leading or
            // trailing spaces stay part of the password.
            var request = new ResetPasswordRequest
            {
                Phone = Phone.Trim(),
                Email = Email.Trim(),
                NewPassword = NewPassword
            };

            var result = await _userService.ResetPasswordAsync(request);

            if (result.Success)
            {
                _logger.LogInformation("密码重置成功：手机号 {Phone}", Phone.Trim());
                // Success neither leaves step two nor clears fields here. It only sends the
                // message to whatever recipients are registered on the default messenger.
                WeakReferenceMessenger.Default.Send(new ForgotPasswordSuccessMessage());
            }
            else
            {
                ErrorMessage = ToFriendlyMessage(result.Code, result.Message);
            }
        }
        catch (Exception)
        {
            ErrorMessage = "网络异常，请稍后重试";
        }
        finally
        {
            IsResetting = false;
        }
    }

    /// <summary>
    /// 返回登录页面（关闭忘记密码窗口）
    /// </summary>
    [RelayCommand]
    private void NavigateBackToLogin()
    {
        // Closing is requested through the messenger, so this view model holds no reference to the
        // window.
        WeakReferenceMessenger.Default.Send(new CloseForgotPasswordWindowMessage());
    }

    /// <summary>
    /// 从步骤二返回步骤一
    /// </summary>
    [RelayCommand]
    private void GoBack()
    {
        ErrorMessage = string.Empty;
        // The entered phone, email and passwords are kept, so returning to step one does not
        // require retyping.
        IsStepTwo = false;
    }

    /// <summary>
    /// 根据错误码返回用户友好的错误消息
    /// </summary>
    /// <param name="code">错误码</param>
    /// <param name="message">原始消息</param>
    /// <returns>友好的错误消息</returns>
    private static string ToFriendlyMessage(ResultCode code, string message)
    {
        // Codes without a specific mapping fall back to the service's own message, or to a generic
        // text when that message is null.
        return code switch
        {
            ResultCode.UserNotFound => "该手机号未注册",
            ResultCode.EmailMismatch => "手机号与注册邮箱不匹配，请确认注册时填写的邮箱",
            ResultCode.DatabaseError => "数据库访问异常，请稍后重试",
            _ => message ?? "操作失败，请重试"
        };
    }

    /// <summary>
    /// CanNext reads Phone, so without this notification the Next button would not re-enable after
    /// typing.
    /// </summary>
    partial void OnPhoneChanged(string value)
    {
        NextCommand.NotifyCanExecuteChanged();
    }

    partial void OnEmailChanged(string value)
    {
        NextCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// CanResetPassword reads NewPassword, so its command is re-queried here.
    /// </summary>
    partial void OnNewPasswordChanged(string value)
    {
        ResetPasswordCommand.NotifyCanExecuteChanged();
        // 通知校验结果变化
        ValidateProperty(ConfirmPassword, nameof(ConfirmPassword));
        OnPropertyChanged(nameof(ConfirmPasswordMismatch));
    }

    partial void OnConfirmPasswordChanged(string value)
    {
        ResetPasswordCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ConfirmPasswordMismatch));
    }

    /// <summary>
    /// The busy flags feed the CanExecute predicates, so each change re-queries its command.
    /// Entering the busy state also clears any stale error.
    /// </summary>
    partial void OnIsVerifyingChanged(bool value)
    {
        NextCommand.NotifyCanExecuteChanged();
        if (value)
        {
            ErrorMessage = string.Empty;
        }
    }

    partial void OnIsResettingChanged(bool value)
    {
        ResetPasswordCommand.NotifyCanExecuteChanged();
        if (value)
        {
            ErrorMessage = string.Empty;
        }
    }

    /// <summary>
    /// 是否可以进入下一步
    /// </summary>
    private bool CanNext => !IsVerifying &&
                            !string.IsNullOrWhiteSpace(Phone) &&
                            !string.IsNullOrWhiteSpace(Email);

    /// <summary>
    /// 是否可以重置密码
    /// </summary>
    private bool CanResetPassword => !IsResetting &&
                                      !string.IsNullOrWhiteSpace(NewPassword) &&
                                      !string.IsNullOrWhiteSpace(ConfirmPassword);
}
