namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// DOCX 预处理管线：按 Order 升序遍历 IDocxPreprocessor。
/// </summary>
public interface IDocxPreprocessingPipeline
{
    /// <summary>
    /// 执行全部预处理步骤。
    /// </summary>
    /// <returns>处理结果（含是否修改、摘要）</returns>
    DocxPreprocessResult Prepare(string sourceDocxPath);
}
