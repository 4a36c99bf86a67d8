namespace EasyGeneratePaper.App.Services;

/// <summary>
/// 本地持久化的登录凭据。
/// Password 会在落盘层用 DPAPI 加密，对外接口只读明文。
/// </summary>
public sealed record LoginCredential(string Phone, string? Password);
