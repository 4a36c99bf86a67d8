/*
 * Exposes doc-to-docx migration as a session that can convert several batches with one engine.
 */
using EasyGeneratePaper.Services.Abstractions;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.Services.OfficeConversion;

/// <summary>启动期 .doc→.docx 迁移的转换会话工厂，经 Word/WPS 转换。</summary>
internal sealed class DocMigrationConverter(OfficeEngineFactory factory, ILogger<DocMigrationConverter> logger)
    : OfficeConverterBase(factory, logger), IDocMigrationConverter
{
    /// <summary>
    /// No engine starts here; the session creates one on its first batch, and the caller must
    /// dispose the session to release it.
    /// </summary>
    public Task<IDocMigrationConversionSession> BeginSessionAsync(CancellationToken ct = default)
        => Task.FromResult<IDocMigrationConversionSession>(NewSession(WdFormatDocx));
}
