namespace EasyGeneratePaper.Common;

/// <summary>
/// 后台接口的统一返回：{"code":0,"message":"…","data":…}，code 为 0 表示成功。
/// </summary>
public class ApiResponse<T>
{
    public int Code { get; set; }

    public string? Message { get; set; }

    public T? Data { get; set; }
}
