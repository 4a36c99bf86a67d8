namespace EasyGeneratePaper.App.Services;

/// <summary>本地设置服务。</summary>
public interface ILocalSettingsService
{
    /// <summary>加载上次登录凭证。</summary>
    /// <returns>凭证；未保存或损坏返回 null。</returns>
    LoginCredential? LoadLoginCredential();

    /// <summary>保存登录凭证。</summary>
    /// <param name="phone">手机号。</param>
    /// <param name="password">密码。</param>
    void SaveLoginCredential(string phone, string password);

    /// <summary>按键读字符串。</summary>
    /// <param name="key">设置键。</param>
    /// <param name="defaultValue">缺省值。</param>
    /// <returns>值。</returns>
    string GetValue(string key, string defaultValue = "");

    /// <summary>按键写字符串。</summary>
    /// <param name="key">设置键。</param>
    /// <param name="value">值。</param>
    void SetValue(string key, string value);
}
