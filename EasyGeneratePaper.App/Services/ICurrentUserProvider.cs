namespace EasyGeneratePaper.App.Services;

/// <summary>提供当前登录用户。</summary>
public interface ICurrentUserProvider
{
    /// <summary>设置当前登录用户。</summary>
    /// <param name="userNumber">学号/工号。</param>
    /// <param name="phone">手机号。</param>
    /// <param name="userName">用户姓名（可选）。</param>
    /// <param name="subject">科目（可选）。</param>
    void Set(string userNumber, string phone, string? userName = null, string? subject = null);

    /// <summary>获取当前登录用户信息。</summary>
    /// <returns>用户信息，未登录返回 null。</returns>
    CurrentUserInfo? Get();
}
