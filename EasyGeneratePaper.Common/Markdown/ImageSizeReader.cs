/*
 * Reads image dimensions from the leading bytes of a buffer, choosing the byte layout by the MIME
 * string. PNG and GIF are read at fixed offsets once the buffer is long enough. JPEG walks segment
 * markers, and WebP reads the layout of its first chunk type. An unknown MIME, a buffer that is
 * too short or a layout that does not match returns null.
 */
namespace EasyGeneratePaper.Common.Markdown;

using System.Buffers.Binary;

/// <summary>图片像素尺寸。</summary>
public readonly record struct ImageSize(int Width, int Height);

/// <summary>
/// 从文件头读取 png / gif / jpeg / webp 的像素宽高，不解码图片；无法识别返回 null。
/// </summary>
public static class ImageSizeReader
{
    public static ImageSize? TryRead(byte[] data, string mime)
    {
        var b = data.AsSpan();
        switch (mime)
        {
            case "image/png" when b.Length >= 24:
                // IHDR 紧跟 8 字节签名：宽、高为大端 32 位
                return new ImageSize(BinaryPrimitives.ReadInt32BigEndian(b[16..]), BinaryPrimitives.ReadInt32BigEndian(b[20..]));
            case "image/gif" when b.Length >= 10:
                // GIF width and height are little-endian 16-bit values placed right after the
                // six-byte signature.
                return new ImageSize(BinaryPrimitives.ReadUInt16LittleEndian(b[6..]), BinaryPrimitives.ReadUInt16LittleEndian(b[8..]));
            case "image/jpeg":
                return ReadJpeg(b);
            case "image/webp" when b.Length >= 30:
                return ReadWebp(b);
            default:
                return null;
        }
    }

    /// <summary>逐段跳过 JPEG 标记，直到帧头 SOFn（其中依次为高、宽）。</summary>
    private static ImageSize? ReadJpeg(ReadOnlySpan<byte> b)
    {
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        var i = 2;
        while (i + 9 < b.Length && b[i] == 0xFF)
        {
            var marker = b[i + 1];
            if (marker == 0xFF) { i++; continue; }
            // The SOF markers are C0 to CF, except C4, C8 and CC, which are not frame headers.
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
            {
                // Height sits at i+5 and width at i+7, after the marker, the length field and the
                // precision byte.
                return new ImageSize(BinaryPrimitives.ReadUInt16BigEndian(b[(i + 7)..]), BinaryPrimitives.ReadUInt16BigEndian(b[(i + 5)..]));
            }
            if (marker == 0xDA) return null; // 扫描数据之前未见帧头
            // The segment length includes its own two bytes, so an APP0 segment of length 16 at i
            // = 2 moves i to 20.
            i += 2 + BinaryPrimitives.ReadUInt16BigEndian(b[(i + 2)..]);
        }
        return null;
    }

    /// <summary>WebP 的三种首块：VP8（有损）、VP8L（无损）、VP8X（扩展）。</summary>
    private static ImageSize? ReadWebp(ReadOnlySpan<byte> b)
    {
        switch (System.Text.Encoding.ASCII.GetString(b[12..16]))
        {
            case "VP8 ":
                return new ImageSize(BinaryPrimitives.ReadUInt16LittleEndian(b[26..]) & 0x3FFF, BinaryPrimitives.ReadUInt16LittleEndian(b[28..]) & 0x3FFF);
            case "VP8L":
                var bits = BinaryPrimitives.ReadUInt32LittleEndian(b[21..]);
                // Width minus one and height minus one are packed as two 14-bit fields, so a low
                // field of 99 gives a width of 100.
                return new ImageSize((int)(bits & 0x3FFF) + 1, (int)((bits >> 14) & 0x3FFF) + 1);
            case "VP8X":
                return new ImageSize((b[24] | b[25] << 8 | b[26] << 16) + 1, (b[27] | b[28] << 8 | b[29] << 16) + 1);
            default:
                return null;
        }
    }
}
