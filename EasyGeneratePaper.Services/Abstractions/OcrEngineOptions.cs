using System.Collections.Generic;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// OCR引擎公共调用参数。
/// </summary>
public sealed record OcrEngineOptions(
    string Model,
    IReadOnlyDictionary<string, object>? OptionalPayload = null);
