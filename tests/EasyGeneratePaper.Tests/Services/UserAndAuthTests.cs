/*
 * Tests registration and login through IUserService and IAuthService, reading the ResultCode of
 * each result. Registration covers a malformed phone, a phone already used and a user number
 * already taken. Login covers the right password, a wrong password and a phone that was never
 * registered.
 */
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Common;
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Tests.Services;

public sealed class UserAndAuthTests : IDisposable
{
    private readonly ServicesHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Every request has the same name, email, subject and password, so registrations differ only
    /// by phone and, where set, UserNumber.
    /// </summary>
    private static RegisterRequest Request(string phone) => new()
    {
        UserName = "张老师",
        Phone = phone,
        Email = "zhang@example.com",
        Subject = "数学",
        Password = "secret1"
    };

    [Fact]
    public async Task Register_RejectsInvalidFieldAndTakenNumbers()
    {
        var users = _host.Get<IUserService>();

        // "12345" has only five digits and is refused with InvalidInput and a message about the
        // phone format.
        var invalid = Request("12345");
        var rejected = await users.RegisterAsync(invalid);
        Assert.Equal(ResultCode.InvalidInput, rejected.Code);
        Assert.Equal("手机号格式不正确", rejected.Message);

        Assert.True((await users.RegisterAsync(Request("13800000001"))).Success);

        // A repeated phone gets UserAlreadyExists, a different code from the user-number conflict
        // checked next.
        var samePhone = await users.RegisterAsync(Request("13800000001"));
        Assert.Equal(ResultCode.UserAlreadyExists, samePhone.Code);

        // The phone is stored as the user number, so a new phone with that number is refused too.
        var takenNumber = Request("13800000002");
        // The phone 13800000002 is unused, so only the explicit UserNumber conflicts with the
        // first user.
        takenNumber.UserNumber = "13800000001";
        Assert.Equal(ResultCode.UserNumberAlreadyExists, (await users.RegisterAsync(takenNumber)).Code);
    }

    [Fact]
    public async Task Login_AcceptsRegisteredUser_RejectsWrongPasswordAndUnknownAccount()
    {
        await _host.Get<IUserService>().RegisterAsync(Request("13900000001"));
        var auth = _host.Get<IAuthService>();

        var ok = await auth.LoginAsync(new LoginRequest { Phone = "13900000001", Password = "secret1" });
        Assert.True(ok.Success);
        Assert.Equal("张老师", ok.Data!.UserName);

        var wrong = await auth.LoginAsync(new LoginRequest { Phone = "13900000001", Password = "other" });
        Assert.Equal(ResultCode.PasswordIncorrect, wrong.Code);

        // A phone that was never registered gives UserNotFound, not PasswordIncorrect, even with a
        // correct password.
        var unknown = await auth.LoginAsync(new LoginRequest { Phone = "13900000009", Password = "secret1" });
        Assert.Equal(ResultCode.UserNotFound, unknown.Code);
    }
}
