/*
 * Holds the signed-in user's number, phone, name and subject in memory, replacing all four
 * together under one lock so a reader never sees a mix of old and new values. Null inputs become
 * empty strings, so Get never returns null fields.
 */
namespace EasyGeneratePaper.App.Services;

/// <summary>
/// 当前登录用户上下文的线程安全内存实现。通过 <see cref="Set"/> 写入工号、手机号、
/// 显示名与科目，通过 <see cref="Get"/> 读取快照。
/// 采用普通 lock 保证写入与读取的一致性。
/// </summary>
public sealed class CurrentUserProvider : ICurrentUserProvider
{
    private readonly object _lock = new();
    private string _userNumber = string.Empty;
    private string _phone = string.Empty;
    private string _userName = string.Empty;
    private string _subject = string.Empty;

    public void Set(string userNumber, string phone, string? userName = null, string? subject = null)
    {
        lock (_lock)
        {
            _userNumber = userNumber ?? string.Empty;
            _phone = phone ?? string.Empty;
            _userName = userName ?? string.Empty;
            _subject = subject ?? string.Empty;
        }
    }

    public CurrentUserInfo Get()
    {
        lock (_lock)
        {
            return new CurrentUserInfo(_userNumber, _phone, _userName, _subject);
        }
    }
}
