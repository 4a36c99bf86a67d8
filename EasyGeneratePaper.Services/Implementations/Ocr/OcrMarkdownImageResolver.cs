/*
 * Rewrites image references in OCR Markdown so that relative image paths point at local files from
 * a name-to-path map, while `data:` and http/https URLs are left alone. `Resolve` builds a
 * case-insensitive lookup holding each normalized key plus a bare-file-name alias. It then runs
 * one regex replace that swaps only the URL span of each hit and counts references it could not
 * map. `CountUnresolvedImages` uses the same regex and the same absolute-URL test, so both methods
 * agree on what counts as an image reference. `NormalizeKey` is applied to both map keys and URLs
 * so they compare in one form.
 */
using System.Text.RegularExpressions;

namespace EasyGeneratePaper.Services.Implementations.Ocr;

/// <summary>
/// 将 OCR 返回的 Markdown 中的图片占位引用替换为本地路径。
/// <para>
/// <c>merged.md</c> 中图片以 Base64 或下载到本地的方式呈现时可直接显示；
/// 当 API 仅返回外链形态时（有效期约 24 小时），需根据下载结果将图片引用替换为本地路径。
/// 本类在解压完成后基于 <c>fileName → 本地绝对路径</c> 映射完成替换。
/// </para>
/// </summary>
public static class OcrMarkdownImageResolver
{
    /// <summary>
    /// Two alternatives: Markdown `![alt](url ...)`, where the URL stops at whitespace or `)` and
    /// any trailing title is absorbed before the closing parenthesis, and HTML `&lt;img ...
    /// src=...&gt;` with quoted or unquoted values. The named groups `md`/`html` tell the evaluator
    /// which URL group to read.
    /// </summary>
    private static readonly Regex ImageReferenceRegex = new(
        """
        (?<md>!\[[^\]]*\]\(\s*<?(?<mdUrl>[^)\s]+)>?[^\n)]*\))|(?<html><img\b[^>]*\ssrc\s*=\s*["']?(?<htmlUrl>[^"'\s>]+)["']?[^>]*>)
        """,
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// 根据图片映射表替换 Markdown 中的图片引用。
    /// </summary>
    /// <param name="markdown">包含外链/相对路径引用的 Markdown 内容。</param>
    /// <param name="imageMap">fileName（如 <c>images/p0_1.png</c>）→ 本地绝对路径。匹配时不区分大小写。</param>
    /// <param name="unresolvedCount">无法在映射表中找到本地文件的引用数量。</param>
    /// <returns>替换后的 Markdown；<paramref name="unresolvedCount"/> 指示未命中数量。</returns>
    public static string Resolve(
        string markdown,
        IReadOnlyDictionary<string, string> imageMap,
        out int unresolvedCount)
    {
        // Assigned before the early returns so those paths report zero misses.
        unresolvedCount = 0;
        // A null or empty input is returned as is, as is any input when the map is null or empty.
        if (string.IsNullOrEmpty(markdown) || imageMap == null || imageMap.Count == 0)
        {
            return markdown;
        }

        // 构造不区分大小写的查找表，同时补一份「仅文件名」索引以便 images/xx.png ↔ xx.png 互查。
        var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in imageMap)
        {
            var key = kv.Key;
            // 防御空值：OCR JSON 可能携带奇怪引用，此处先跳过不会抛 NPE。
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(kv.Value)) continue;

            // For example, the key `.\images\p0_1.png` becomes `images/p0_1.png` and also gets the
            // alias `p0_1.png`; when two keys share a file name, the alias keeps the value of the
            // later one.
            var normalizedKeyVal = NormalizeKey(key);
            normalized[normalizedKeyVal] = kv.Value;
            var fileName = Path.GetFileName(normalizedKeyVal);
            if (!string.IsNullOrEmpty(fileName))
            {
                normalized[fileName] = kv.Value;
            }
        }

        // Every entry had a blank key or value, so nothing can be resolved.
        if (normalized.Count == 0)
        {
            return markdown;
        }

        // 须在局部变量中统计替换失败数：lambda 不能捕获 ref/out 形参（CS1628）。
        int localUnresolved = 0;
        string replaced = ImageReferenceRegex.Replace(markdown, match =>
        {
            var isMarkdown = match.Groups["md"].Success;
            var url = isMarkdown ? match.Groups["mdUrl"].Value : match.Groups["htmlUrl"].Value;

            if (string.IsNullOrWhiteSpace(url))
            {
                return match.Value;
            }

            // References to `data:` or http/https URLs are not counted as unresolved.
            if (IsAbsoluteUri(url))
            {
                // 已是绝对地址（http/https/data:）不替换。
                return match.Value;
            }

            // Tries the full normalized path first, then the bare file name. For example,
            // `./images/p0_1.png` hits `images/p0_1.png` directly, while `other/p0_1.png` only
            // hits through the `p0_1.png` alias.
            if (!normalized.TryGetValue(NormalizeKey(url), out var localPath) &&
                !normalized.TryGetValue(Path.GetFileName(NormalizeKey(url)), out localPath))
            {
                localUnresolved++;
                return match.Value;
            }

            // 仅替换路径片段；保留原有 alt 与其他属性以维持展示效果。
            var value = match.Value;
            // Group indexes are offsets into the whole input, so subtracting `match.Index` gives
            // the offset inside `match.Value`. For example, a match at 100 with its URL at 108
            // gives `urlStart` = 8.
            var urlStart = isMarkdown
                ? match.Groups["mdUrl"].Index - match.Index
                : match.Groups["htmlUrl"].Index - match.Index;
            var urlLen = isMarkdown ? match.Groups["mdUrl"].Length : match.Groups["htmlUrl"].Length;

            var prefix = value[..urlStart];
            var suffix = value[(urlStart + urlLen)..];
            // Keeps the alt text, quotes, title and other attributes exactly as matched; only the
            // URL is swapped.
            return prefix + localPath + suffix;
        });

        // 将替换失败数同步回调用方（未下载成功的图片需提示重新解析）。
        unresolvedCount = localUnresolved;
        return replaced;
    }

    /// <summary>
    /// 统计 Markdown 中仍为外链形态（非 data:/绝对 URL）的图片引用数量。
    /// </summary>
    public static int CountUnresolvedImages(string markdown)
    {
        if (string.IsNullOrEmpty(markdown))
        {
            return 0;
        }

        var count = 0;
        // Counts every non-blank URL that is neither `data:` nor http/https, whether or not a
        // local file exists for it.
        foreach (Match match in ImageReferenceRegex.Matches(markdown))
        {
            var url = match.Groups["md"].Success ? match.Groups["mdUrl"].Value : match.Groups["htmlUrl"].Value;
            if (!string.IsNullOrWhiteSpace(url) && !IsAbsoluteUri(url))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Only the `data:` prefix or an absolute URI with an http or https scheme returns true. Other
    /// schemes fall through to the map lookup.
    /// </summary>
    private static bool IsAbsoluteUri(string url)
    {
        // data: 与 http(s) 绝对地址不替换。
        return url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
               || (Uri.TryCreate(url, UriKind.Absolute, out var uri)
                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps));
    }

    private static string NormalizeKey(string key)
    {
        // Strips outer whitespace, then any surrounding quotes. Case is left unchanged, because
        // the dictionary comparer ignores case.
        var trimmed = key.Trim().Trim('"', '\'');
        // 统一分隔符并去掉冗余 ./ 前缀。
        trimmed = trimmed.Replace('\\', '/');
        // Loops so that repeated prefixes such as `././a.png` reduce to `a.png`.
        while (trimmed.StartsWith("./", StringComparison.Ordinal))
        {
            trimmed = trimmed[2..];
        }

        return trimmed;
    }
}
