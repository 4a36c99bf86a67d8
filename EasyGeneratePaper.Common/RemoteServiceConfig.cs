/*
 * Builds the backend endpoint URLs from one base address. Each endpoint property joins the strings
 * on every read, so assigning ServerBaseUrl at startup moves all four endpoints.
 */
namespace EasyGeneratePaper.Common;

/// <summary>
/// 后台服务地址。根地址取环境变量 EASYGENERATEPAPER_SERVER_URL，未设置时指向本机；启动时也可直接赋值。
/// 各接口地址随根地址拼接。
/// </summary>
public static class RemoteServiceConfig
{
    public const string ServerUrlEnvironmentVariable = "EASYGENERATEPAPER_SERVER_URL";

    /// <summary>
    /// An unset or empty variable falls back to the local default.
    /// </summary>
    public static string ServerBaseUrl { get; set; } =
        Environment.GetEnvironmentVariable(ServerUrlEnvironmentVariable) is { Length: > 0 } url ? url : "http://127.0.0.1:5000";

    // 软件基础信息（版本号、更新包地址等参数）
    public static string GetSoftwareBaseInfoUrl => Combine("/api/sysParameterStore/getSoftwareBaseInfo");

    // 登录日志
    public static string UserLoginLogUrl => Combine("/api/userLoginLog/saveUserLoginLog");

    // 异常回传
    public static string SaveUserExceptionUrl => Combine("/api/userException/saveUserException");

    // 组卷日志
    public static string SaveUserGeneratePaperLogUrl => Combine("/api/userGeneratePaperLog/saveUserGeneratePaperLog");

    /// <summary>
    /// Trailing slashes are trimmed so that the base and a path starting with '/' never join as a
    /// double slash.
    /// </summary>
    private static string Combine(string path) => ServerBaseUrl.TrimEnd('/') + path;
}
