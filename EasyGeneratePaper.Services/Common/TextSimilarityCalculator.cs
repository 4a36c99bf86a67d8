/*
 * Scores how alike two pieces of text are. Clean strips whitespace plus the characters %, {, }, [
 * and ]. CosineSimilarity cleans both inputs, counts every 2- and 3-character substring into one
 * vector per text, and returns the cosine between those count vectors. Because counts are never
 * negative, the result lies between 0 and 1. ExtractKeySegment independently cuts a cleaned text
 * down to a short head fragment; CosineSimilarity does not call it.
 */
namespace EasyGeneratePaper.Services.Common;

/// <summary>
/// 题干内容相似度计算（用于 DOC 转 DOCX 迁移清单的"相似度排序"）。
/// 文本处理：去除空白与干扰字符 → 提取关键片段 → 余弦相似度。
/// 特征向量采用 2/3-gram 字符统计（中文文本按 n-gram 切分即可得到有效词频特征）。
/// </summary>
public static class TextSimilarityCalculator
{
    /// <summary>预处理时移除的干扰字符集合（空白符与题干标记符）。</summary>
    private static readonly HashSet<char> CharsToRemove = new()
    {
        ' ', '\t', '\r', '\n', '%', '{', '}', '[', ']',
    };

    /// <summary>不超过该长度的文本整体作为关键片段。</summary>
    private const int KeySegmentMinLength = 20;

    /// <summary>较长文本截取的关键片段长度。</summary>
    private const int KeySegmentPrefixLength = 15;

    /// <summary>文本清洗（去除空白与干扰字符）。</summary>
    public static string Clean(string? content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return string.Empty;
        }

        // Capacity is the input length, since cleaning can only shorten the text.
        var sb = new System.Text.StringBuilder(content.Length);
        foreach (var c in content)
        {
            if (!CharsToRemove.Contains(c))
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>提取参与计算的关键片段（不超过 20 个字符取全文，否则取前 15 个字符）。</summary>
    public static string ExtractKeySegment(string? content)
    {
        var cleaned = Clean(content);
        if (cleaned.Length == 0)
        {
            return string.Empty;
        }
        // A 20-character text is kept whole, while a 21-character text is cut to its first 15
        // characters.
        return cleaned.Length <= KeySegmentMinLength ? cleaned : cleaned[..KeySegmentPrefixLength];
    }

    /// <summary>
    /// 余弦相似度：基于 2/3-gram 字符词频向量。
    /// </summary>
    public static double CosineSimilarity(string? left, string? right)
    {
        var a = Clean(left);
        var b = Clean(right);
        // Text that is empty after cleaning scores 0.
        if (a.Length == 0 || b.Length == 0)
        {
            return 0d;
        }

        var va = BuildFeatureVector(a);
        var vb = BuildFeatureVector(b);
        // A one-character text produces no n-grams, so comparing "a" with "ab" returns 0 here.
        if (va.Count == 0 || vb.Count == 0)
        {
            return 0d;
        }

        double dot = 0, normA = 0, normB = 0;
        // The dot product only gains from keys present in both vectors; normA is accumulated in
        // the same pass.
        foreach (var (key, countA) in va)
        {
            normA += (double)countA * countA;
            if (vb.TryGetValue(key, out var countB))
            {
                dot += (double)countA * countB;
            }
        }

        foreach (var countB in vb.Values)
        {
            normB += (double)countB * countB;
        }

        if (normA == 0 || normB == 0)
        {
            return 0d;
        }

        // Example: "abc" gives {ab, bc, abc} and "abd" gives {ab, bd, abd}. Only "ab" is shared,
        // so dot is 1, each norm is √3, and the result is 1/3.
        return dot / (Math.Sqrt(normA) * Math.Sqrt(normB));
    }

    private static Dictionary<string, int> BuildFeatureVector(string text)
    {
        var vector = new Dictionary<string, int>(StringComparer.Ordinal);
        // 2-grams and 3-grams share one dictionary; keys of different lengths can never collide.
        AddNgrams(vector, text, 2);
        AddNgrams(vector, text, 3);
        return vector;
    }

    private static void AddNgrams(Dictionary<string, int> vector, string text, int n)
    {
        if (text.Length < n)
        {
            return;
        }

        // For "abab" with n = 2, the window yields ab, ba, ab, so the count for "ab" becomes 2.
        for (var i = 0; i <= text.Length - n; i++)
        {
            var gram = text.Substring(i, n);
            vector[gram] = vector.TryGetValue(gram, out var count) ? count + 1 : 1;
        }
    }
}
