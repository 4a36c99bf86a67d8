/*
 * Drives the registration form, where each input is an observable property checked by data
 * annotations. The Register command is enabled only while the required fields are non-blank and no
 * request is running. When it runs, it validates everything, reports the first failing field, then
 * any password mismatch, and otherwise sends a trimmed request to IUserService. Success is
 * broadcast on the default weak-reference messenger, and failures are mapped to text in
 * ErrorMessage. Change hooks keep command availability and the mismatch display in step with the
 * password fields.
 */
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Common;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// 注册 ViewModel。
///
/// 先按字段次序做数据校验（姓名、手机号、邮箱、科目、密码、确认密码），
/// 再检查两次密码是否一致。
/// </summary>
public partial class RegisterViewModel : ObservableValidator
{
    private readonly IUserService _userService;
    private readonly ILogger<RegisterViewModel> _logger;

    /// <summary>
    /// 验证字段次序，用于 <see cref="BuildFirstValidationError"/> 输出"第一个未通过"的字段错误。
    /// </summary>
    private static readonly string[] ValidationFieldOrder =
    [
        nameof(UserName),
        nameof(Phone),
        nameof(Email),
        nameof(Subject),
        nameof(Password),
        nameof(ConfirmPassword)
    ];

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "请输入姓名")]
    [StringLength(50)]
    private string userName = string.Empty;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "请输入手机号")]
    [RegularExpression(@"^1[3-9]\d{9}$", ErrorMessage = "手机号格式不正确")]
    private string phone = string.Empty;

    /// <summary>
    /// Email has no Required attribute, and the regular-expression check treats an empty value as
    /// valid, so a blank email passes and is sent as null.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [RegularExpression(@"^[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9\-]+(\.[a-zA-Z0-9\-]+)*\.[a-zA-Z]{2,}$",
        ErrorMessage = "邮箱格式不正确")]
    private string email = string.Empty;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "请输入科目")]
    private string subject = string.Empty;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "请输入密码")]
    [StringLength(50)]
    private string password = string.Empty;

    /// <summary>
    /// Equality with Password is not an attribute rule; it is computed by ConfirmPasswordMismatch.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "请再次输入密码")]
    private string confirmPassword = string.Empty;

    [ObservableProperty]
    private bool isRegistering;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    [NotifyPropertyChangedFor(nameof(DisplayError))]
    private string errorMessage = string.Empty;

    public RegisterViewModel(IUserService userService, ILogger<RegisterViewModel> logger)
    {
        _userService = userService;
        _logger = logger;
    }

    /// <summary>
    /// True for either a stored message or a live mismatch, so the error area can show before any
    /// Register attempt.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage) || ConfirmPasswordMismatch;

    /// <summary>
    /// 两次密码输入是否一致。仅在确认密码非空且与密码不匹配时返回 true，避免空框红字干扰。
    /// </summary>
    public bool ConfirmPasswordMismatch => ConfirmPassword.Length > 0 && ConfirmPassword != Password;

    /// <summary>
    /// 绑定到 ConfirmPasswordBox 的错误提示文本，优先展示密码不一致的即时反馈。
    /// </summary>
    public string DisplayError =>
        ConfirmPasswordMismatch ? "两次输入的密码不一致" : ErrorMessage;

    /// <summary>
    /// Email is left out, so the button can be enabled while it is blank; whitespace-only values
    /// keep the button disabled, and format checks wait until execution.
    /// </summary>
    private bool CanRegister =>
        !IsRegistering &&
        !string.IsNullOrWhiteSpace(UserName) &&
        !string.IsNullOrWhiteSpace(Phone) &&
        !string.IsNullOrWhiteSpace(Password) &&
        !string.IsNullOrWhiteSpace(ConfirmPassword) &&
        !string.IsNullOrWhiteSpace(Subject);

    [RelayCommand(CanExecute = nameof(CanRegister))]
    private async Task RegisterAsync()
    {
        // This checks every field, including ones never edited. Example: a valid name with phone
        // 12345678901 fails the phone pattern, because the second digit must be 3 to 9, so the
        // phone format message is shown.
        ValidateAllProperties();
        if (HasErrors)
        {
            ErrorMessage = BuildFirstValidationError();
            return;
        }

        // Reached only when all attributes pass, since the mismatch is not an attribute error.
        if (ConfirmPasswordMismatch)
        {
            ErrorMessage = "两次输入的密码不一致";
            return;
        }

        ErrorMessage = string.Empty;
        // Through OnIsRegisteringChanged this disables the command, which blocks a second submit
        // until finally resets it.
        IsRegistering = true;

        try
        {
            // Required has already rejected blank Phone and Subject, so their null branches only
            // matter for Email; Password is sent untrimmed, so its spaces count.
            var request = new RegisterRequest
            {
                UserName = UserName.Trim(),
                Password = Password,
                Phone = string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim(),
                Email = string.IsNullOrWhiteSpace(Email) ? null : Email.Trim(),
                Subject = string.IsNullOrWhiteSpace(Subject) ? null : Subject.Trim()
            };

            var result = await _userService.RegisterAsync(request);
            if (result.Success)
            {
                _logger.LogInformation("用户注册成功：手机号 {Phone}", request.Phone);
                // No window is closed here; receivers of this message react, and ErrorMessage
                // stays empty.
                WeakReferenceMessenger.Default.Send(new RegisterSuccessMessage());
                return;
            }

            ErrorMessage = ToFriendlyMessage(result.Code, result.Message);
        }
        catch (Exception)
        {
            // Every exception type ends with this same message.
            ErrorMessage = "网络异常，请稍后重试";
        }
        finally
        {
            IsRegistering = false;
        }
    }

    [RelayCommand]
    private void NavigateBackToLogin()
    {
        // Leaving is also delegated to whichever receiver handles this message.
        WeakReferenceMessenger.Default.Send(new CloseRegisterWindowMessage());
    }

    /// <summary>
    /// 返回第一个未通过数据校验的字段错误信息；全部通过则返回兜底提示。
    /// </summary>
    private string BuildFirstValidationError()
    {
        foreach (var propertyName in ValidationFieldOrder)
        {
            // For each field in order, the first non-blank ValidationResult message wins, falling
            // back to the result's string form.
            var errors = GetErrors(propertyName);
            foreach (var error in errors)
            {
                var message = !string.IsNullOrWhiteSpace(error?.ErrorMessage)
                    ? error!.ErrorMessage
                    : error?.ToString();
                if (!string.IsNullOrWhiteSpace(message))
                {
                    return message!;
                }
            }
        }

        // Used when HasErrors was true but none of the listed fields yielded message text.
        return "请检查输入内容";
    }

    /// <summary>
    /// 将服务层结果码转为用户友好的中文提示。
    /// </summary>
    private static string ToFriendlyMessage(ResultCode code, string? message)
    {
        // Unmapped codes show the service's own message, and a null message becomes a generic
        // failure text.
        return code switch
        {
            ResultCode.UserAlreadyExists => "该手机号已注册",
            ResultCode.UserNumberAlreadyExists => "该工号已被使用",
            ResultCode.DatabaseError => "数据库访问异常，请稍后重试",
            _ => message ?? "注册失败，请重试"
        };
    }

    partial void OnUserNameChanged(string value) => RegisterCommand.NotifyCanExecuteChanged();
    partial void OnPhoneChanged(string value) => RegisterCommand.NotifyCanExecuteChanged();
    partial void OnSubjectChanged(string value) => RegisterCommand.NotifyCanExecuteChanged();

    partial void OnPasswordChanged(string value)
    {
        RegisterCommand.NotifyCanExecuteChanged();
        // Revalidates ConfirmPassword when Password changes; the mismatch properties are computed,
        // so their change notices are raised by hand here.
        ValidateProperty(ConfirmPassword, nameof(ConfirmPassword));
        OnPropertyChanged(nameof(ConfirmPasswordMismatch));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(DisplayError));
    }

    partial void OnConfirmPasswordChanged(string value)
    {
        RegisterCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ConfirmPasswordMismatch));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(DisplayError));
    }

    partial void OnIsRegisteringChanged(bool value)
    {
        RegisterCommand.NotifyCanExecuteChanged();
        // Only the switch to true clears the message, so an error set inside the try survives the
        // reset in finally.
        if (value)
        {
            ErrorMessage = string.Empty;
        }
    }
}
