/*
 * Drives the login view models through the App's real object graph. One test registers a user,
 * logs in, resets the password by phone and email, and logs in again with the new password. The
 * other checks that a password mismatch, an empty password, a wrong password and a wrong email
 * each stop at their error message. Success shows up only as a message on the shared messenger, so
 * each command is wrapped to see whether its success message was sent.
 */
using CommunityToolkit.Mvvm.Messaging;
using EasyGeneratePaper.App.Services;
using EasyGeneratePaper.App.ViewModels;

namespace EasyGeneratePaper.Tests.App;

[Collection("App")]
public sealed class LoginTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts on its own program folder
    /// and empty database.
    /// </summary>
    private readonly AppHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>Runs the command and tells whether it sent <typeparamref name="TMessage"/>.</summary>
    private static async Task<bool> Sends<TMessage>(Func<Task> command) where TMessage : class
    {
        // A throwaway recipient kept alive by this local across the await, since the messenger
        // holds it only weakly; unregistering it afterwards keeps later commands from setting this
        // flag.
        var recipient = new object();
        var sent = false;
        WeakReferenceMessenger.Default.Register<TMessage>(recipient, (_, _) => sent = true);
        await command();
        WeakReferenceMessenger.Default.UnregisterAll(recipient);
        return sent;
    }

    private async Task<(RegisterViewModel ViewModel, bool Registered)> Register(string confirmPassword = "secret1")
    {
        var register = _host.Get<RegisterViewModel>();
        register.UserName = "张老师";
        register.Phone = "13800000001";
        register.Email = "zhang@example.com";
        register.Subject = "数学";
        register.Password = "secret1";
        register.ConfirmPassword = confirmPassword;
        // The view model is returned with the result, so a failed registration can be checked for
        // its error message.
        return (register, await Sends<RegisterSuccessMessage>(() => register.RegisterCommand.ExecuteAsync(null)));
    }

    private LoginViewModel Login(string password)
    {
        var login = _host.Get<LoginViewModel>();
        login.Username = "13800000001";
        login.Password = password;
        return login;
    }

    [Fact]
    public async Task Register_LogIn_ResetPassword_LogInWithTheNewOne()
    {
        Assert.True((await Register()).Registered);

        var login = Login("secret1");
        Assert.True(await Sends<LoginSuccessMessage>(() => login.LoginCommand.ExecuteAsync(null)));
        Assert.Equal(new CurrentUserInfo("13800000001", "13800000001", "张老师", "数学"), _host.Get<ICurrentUserProvider>().Get());
        // Without "remember me" only the phone is kept; the next login window shows it.
        Assert.Equal(new LoginCredential("13800000001", null), _host.Get<LoginViewModel>().LoadSavedCredential());

        var forgot = _host.Get<ForgotPasswordViewModel>();
        forgot.Phone = "13800000001";
        forgot.Email = "zhang@example.com";
        // Step two opens only when the phone and email match those given at registration.
        await forgot.NextCommand.ExecuteAsync(null);
        Assert.True(forgot.IsStepTwo);
        forgot.NewPassword = "secret2";
        forgot.ConfirmPassword = "secret2";
        Assert.True(await Sends<ForgotPasswordSuccessMessage>(() => forgot.ResetPasswordCommand.ExecuteAsync(null)));

        var again = Login("secret2");
        Assert.True(await Sends<LoginSuccessMessage>(() => again.LoginCommand.ExecuteAsync(null)));
    }

    [Fact]
    public async Task ErrorPaths_ShowTheirMessageAndGoNoFurther()
    {
        // A confirmation that differs from the password must not register; the same data then
        // registers, so the login checks below run against an existing user.
        var (mismatch, registered) = await Register(confirmPassword: "secret9");
        Assert.False(registered);
        Assert.Equal("两次输入的密码不一致", mismatch.ErrorMessage);
        Assert.True((await Register()).Registered);

        var empty = Login("");
        Assert.False(await Sends<LoginSuccessMessage>(() => empty.LoginCommand.ExecuteAsync(null)));
        Assert.Equal("请检查输入内容", empty.ErrorMessage);

        var wrong = Login("secret9");
        Assert.False(await Sends<LoginSuccessMessage>(() => wrong.LoginCommand.ExecuteAsync(null)));
        Assert.Equal("密码错误", wrong.ErrorMessage);
        // The failed login leaves the current user without a user number.
        Assert.Equal("", _host.Get<ICurrentUserProvider>().Get()!.UserNumber);

        var forgot = _host.Get<ForgotPasswordViewModel>();
        forgot.Phone = "13800000001";
        forgot.Email = "other@example.com";
        await forgot.NextCommand.ExecuteAsync(null);
        Assert.False(forgot.IsStepTwo);
        Assert.Equal("手机号与注册邮箱不匹配，请确认注册时填写的邮箱", forgot.ErrorMessage);
    }
}
