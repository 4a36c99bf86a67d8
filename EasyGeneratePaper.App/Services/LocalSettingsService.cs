/*
 * Keeps a login phone, a password encrypted for the current Windows user, and a string key-value
 * map in one JSON file under roaming AppData. There is no in-memory cache: every public method
 * reads the file again. Every write deserializes the whole object and rewrites the file through a
 * temp file, so saving the login keeps Values and setting a value keeps the login. All public
 * methods catch exceptions, log a warning and fall back to null, the default value, or no write.
 */
namespace EasyGeneratePaper.App.Services;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

/// <summary>
/// 基于 %APPDATA%\EasyGeneratePaper\settings.json 的本地设置存储。
/// 密码用 DPAPI 绑定到当前 Windows 用户加密后再以 Base64 落盘。
/// settings.json 结构：
/// {
///   "Phone": "&lt;手机号&gt;",
///   "EncryptedPassword": "&lt;Base64 of DPAPI(CurrentUser) bytes&gt;",
///   "Values": {
///     "&lt;key&gt;": "&lt;value&gt;"
///   }
/// }
/// </summary>
public sealed class LocalSettingsService : ILocalSettingsService
{
    /// <summary>
    /// DPAPI Entropy 是"额外的加密盐"，仅增加偷盗难度（不是真正的安全屏障）。
    /// 写进代码只是为了避免别的程序在身份相同的前提下用普通 Unprotect 直接解密。
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("EasyGeneratePaper.LoginCredential.v1");

    private readonly ILogger<LocalSettingsService> _logger;
    private readonly string _settingsFilePath;

    public LocalSettingsService(ILogger<LocalSettingsService> logger)
    {
        _logger = logger;

        // 与现有项目对齐：日志、教师文件、Cookie 等都统一落在 %APPDATA%\EasyGeneratePaper\ 下，
        // 用户只需记得一个目录就能定位所有诊断 / 登录相关文件。
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Only WriteAtomically creates this directory and file, on the first save; until then
        // every read falls back.
        _settingsFilePath = Path.Combine(appData, "EasyGeneratePaper", "settings.json");
    }

    public LoginCredential? LoadLoginCredential()
    {
        try
        {
            if (!File.Exists(_settingsFilePath))
            {
                return null;
            }

            var json = File.ReadAllText(_settingsFilePath);
            // Deserialization uses default options, so property names must match case-sensitively;
            // a file containing just null yields null and no credential.
            var settings = JsonSerializer.Deserialize<LoginCredentialSettings>(json);
            if (settings is null || string.IsNullOrWhiteSpace(settings.Phone))
            {
                return null;
            }

            // A failure here, such as the file being copied to another Windows account or bad
            // Base64, throws into the catch below, so the whole credential comes back null, phone
            // included.
            var password = string.IsNullOrEmpty(settings.EncryptedPassword)
                ? null
                : DecryptPassword(settings.EncryptedPassword);

            return new LoginCredential(settings.Phone.Trim(), password);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                "读取本地登录设置失败（已忽略）：{Reason}",
                exception.Message);
            return null;
        }
    }

    /// <summary>
    /// An empty password is stored as a null EncryptedPassword, and a later load then returns the
    /// phone with a null Password.
    /// </summary>
    public void SaveLoginCredential(string phone, string password)
    {
        try
        {
            // The Values already stored in the file (the Ocr.* keys) are carried over, so saving the
            // login keeps them.
            var settings = new LoginCredentialSettings
            {
                Phone = phone.Trim(),
                EncryptedPassword = string.IsNullOrEmpty(password)
                    ? null
                    : EncryptPassword(password),
                Values = File.Exists(_settingsFilePath)
                    ? JsonSerializer.Deserialize<LoginCredentialSettings>(File.ReadAllText(_settingsFilePath))?.Values
                    : null,
            };

            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            WriteAtomically(json);
            _logger.LogInformation("已保存登录凭据：手机号 {Phone}", settings.Phone);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                "保存本地登录设置失败（已忽略）：{Reason}",
                exception.Message);
        }
    }

    /// <summary>
    /// A missing file, blank key, empty map, absent key or stored null value all return
    /// defaultValue.
    /// </summary>
    public string GetValue(string key, string defaultValue = "")
    {
        try
        {
            if (string.IsNullOrWhiteSpace(key) || !File.Exists(_settingsFilePath))
            {
                return defaultValue;
            }

            var settings = JsonSerializer.Deserialize<LoginCredentialSettings>(File.ReadAllText(_settingsFilePath));
            if (settings?.Values is { Count: > 0 } values && values.TryGetValue(key, out var value))
            {
                return value ?? defaultValue;
            }

            return defaultValue;
        }
        catch (Exception exception)
        {
            _logger.LogWarning("读取本地配置项失败（已使用默认值）：{Reason}", exception.Message);
            return defaultValue;
        }
    }

    /// <summary>
    /// Phone and EncryptedPassword survive because the whole object is read and written back; a
    /// blank key is ignored and nothing is written.
    /// </summary>
    public void SetValue(string key, string value)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            LoginCredentialSettings settings;
            if (File.Exists(_settingsFilePath))
            {
                settings = JsonSerializer.Deserialize<LoginCredentialSettings>(File.ReadAllText(_settingsFilePath))
                           ?? new LoginCredentialSettings();
            }
            else
            {
                settings = new LoginCredentialSettings();
            }

            settings.Values ??= new Dictionary<string, string>();
            // Replaces any earlier value for the key; lookups use the dictionary's default
            // case-sensitive comparison, so ocr and Ocr are separate keys.
            settings.Values[key] = value;

            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            WriteAtomically(json);
        }
        catch (Exception exception)
        {
            _logger.LogWarning("保存本地配置项失败（已忽略）：{Reason}", exception.Message);
        }
    }

    // DPAPI 加密后的字节序列可能含 \r\n / CJK 等在 JSON 单行字符串字段里写起来很不便，
    // 用 Base64 既能保证单行 ASCII，重读也只需一次 Convert.FromBase64String。
    private static string EncryptPassword(string password)
    {
        var plainBytes = Encoding.UTF8.GetBytes(password);
        // CurrentUser scope means only the same Windows account can unprotect the bytes, and
        // Unprotect must pass the identical Entropy. Changing Entropy makes every stored password
        // unreadable, and LoadLoginCredential then returns null.
        var encryptedBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encryptedBytes);
    }

    private static string DecryptPassword(string encryptedBase64)
    {
        var encryptedBytes = Convert.FromBase64String(encryptedBase64);
        var plainBytes = ProtectedData.Unprotect(encryptedBytes, Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plainBytes);
    }

    private void WriteAtomically(string content)
    {
        var directory = Path.GetDirectoryName(_settingsFilePath)!;
        Directory.CreateDirectory(directory);

        var tempPath = _settingsFilePath + ".tmp";
        File.WriteAllText(tempPath, content);
        // Writing the temp file first and then moving it over the target means an interrupted
        // write leaves only the .tmp partial, while the previous settings.json stays whole.
        File.Move(tempPath, _settingsFilePath, overwrite: true);
    }

    /// <summary>
    /// Shape of settings.json. Phone defaults to empty, so a file without a phone loads as no
    /// credential, as LoadLoginCredential checks.
    /// </summary>
    private sealed class LoginCredentialSettings
    {
        public string Phone { get; set; } = string.Empty;

        public string? EncryptedPassword { get; set; }

        public Dictionary<string, string>? Values { get; set; }
    }
}
