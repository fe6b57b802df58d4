using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Drarazo.GstarCAD.Legacy;

internal sealed class ShxGlyphSet
{
    internal bool IsBigFont;
    internal readonly HashSet<int> Codes = new HashSet<int>();
}

/// <summary>
/// Reads the glyph-index tables of AutoCAD-86 SHX font files (unifont and
/// bigfont), so callers can see which codepoints the installed fonts can draw.
///
///   unifont: char-index entries = { ushort code, ushort byteLen }
///   bigfont: 8-byte entries = { ushort code, ..., uint pointer at +4 }
/// </summary>
internal static class ShxFontInspector
{
    private const long MaxFileBytes = 32L * 1024 * 1024;

    internal static ShxGlyphSet? Read(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            // Fonts are a few MB; cap the read so a hostile/odd file can't balloon us.
            if (new FileInfo(path).Length > MaxFileBytes)
            {
                return null;
            }

            return Parse(File.ReadAllBytes(path));
        }
        catch
        {
            return null;
        }
    }

    internal static ShxGlyphSet? Parse(byte[] bytes)
    {
        if (bytes is null)
        {
            return null;
        }

        int limit = Math.Min(bytes.Length, 64);
        // The header id ends at the first 0x1A within 64 bytes; a missing id or an empty one
        // rejects the file.
        int eof = Array.IndexOf(bytes, (byte)0x1A, 0, limit);
        if (eof <= 0)
        {
            return null;
        }

        // Trailing CR, LF and spaces are dropped so the id still compares equal.
        string id = Encoding.ASCII.GetString(bytes, 0, eof).TrimEnd('\r', '\n', ' ');
        // U16 and U32 throw on reads past the end, so a truncated file yields null.
        try
        {
            if (id == "AutoCAD-86 unifont 1.0")
            {
                return ParseUnifont(bytes, eof + 1);
            }

            if (id == "AutoCAD-86 bigfont 1.0")
            {
                return ParseBigfont(bytes, eof + 1);
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // truncated header or table
        }

        return null;
    }

    // header: uint entry count, ushort info length, {info bytes},
    //         then the char index of { ushort code, ushort byteLen } entries.
    private static ShxGlyphSet? ParseUnifont(byte[] b, int p)
    {
        uint entries = U32(b, p);
        if (entries == 0 || entries > 65536) // bigger than the whole charset: corrupt
        {
            return null;
        }

        int aboveLen = U16(b, p + 4);
        // Skips the 4-byte count, the 2-byte length and the info bytes; an info length of 10
        // advances p by 16.
        p += 6 + aboveLen;

        var set = new ShxGlyphSet();
        for (uint i = 1; i < entries; i++)
        {
            int code = U16(b, p);
            int len = U16(b, p + 2);
            // byteLen skips this glyph's shape bytes; one glyph running past the end rejects the
            // whole font.
            p += 4 + len;
            if (p > b.Length)
            {
                return null;                // truncated: don't invent coverage
            }

            if (code != 0)
            {
                set.Codes.Add(code);
            }
        }

        return set;
    }

    // header: ushort at +2 = entry count, ushort at +4 = info count,
    //         {info count x 4 bytes}, then entry count 8-byte entries of
    //         { ushort code at +0, uint pointer at +4 }.
    private static ShxGlyphSet? ParseBigfont(byte[] b, int p)
    {
        int uses = U16(b, p + 2);
        int infoLen = U16(b, p + 4);
        if (uses == 0 || infoLen > 64)
        {
            return null;
        }

        p += 6 + infoLen * 4;
        // The long arithmetic keeps the size check from overflowing int.
        if (p + (long)uses * 8 > b.Length)
        {
            return null;
        }

        var set = new ShxGlyphSet { IsBigFont = true };
        for (int i = 0; i < uses; i++, p += 8)
        {
            int code = U16(b, p);
            long ptr = U32(b, p + 4);
            if (code != 0)
            {
                // One out-of-file pointer rejects the whole font.
                if (ptr >= b.Length)
                {
                    return null;
                }

                set.Codes.Add(code);
            }
        }

        return set;
    }

    private static int U16(byte[] b, int p)
    {
        if (p < 0 || p + 2 > b.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(p));
        }

        // Little-endian.
        return b[p] | (b[p + 1] << 8);
    }

    private static uint U32(byte[] b, int p)
    {
        if (p < 0 || p + 4 > b.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(p));
        }

        return (uint)(b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24));
    }
}

/// <summary>
/// What one style CAN draw: characters come from the main font, or from the
/// big font through their two-byte encoding in the ansi codepage. Only
/// meaningful when that codepage is a double-byte one -- otherwise it is not
/// determinable, and callers must not "fix" on it.
/// </summary>
internal sealed class ShxStyleCoverage
{
    private readonly ShxGlyphSet? _main;
    private readonly ShxGlyphSet? _big;
    private readonly Encoding? _ansi;

    internal ShxStyleCoverage(ShxGlyphSet? main, ShxGlyphSet? big, int ansiCodePage)
    {
        _main = main;
        _big = big;
        try
        {
            // Encoding.GetEncoding(949) lives in the code-pages provider, which
            // modern .NET does not register on its own.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // ExceptionFallback makes an unencodable character throw instead of becoming '?',
            // which Covers relies on; a code page of zero or less leaves _ansi null.
            Encoding? cand = ansiCodePage > 0
                ? Encoding.GetEncoding(ansiCodePage,
                    EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)
                : null;
            // Single-byte codepages give a small high byte we cannot map onto
            // double-byte font indices, so demand a genuinely lead+trail decode.
            if (cand is not null && !cand.IsSingleByte && cand.CodePage != 65001)
            {
                _ansi = cand;
            }
        }
        catch
        {
            _ansi = null;
        }
    }

    /// <summary>
    /// Without a big font the main font alone decides; with one, a usable double-byte code page is
    /// required.
    /// </summary>
    internal bool IsDeterminable => _big is null || _ansi is not null;

    internal bool Covers(int code)
    {
        // Both glyph sets hold ushort codes, and the char cast below would truncate larger values.
        if (code > ushort.MaxValue)
        {
            return false;
        }

        // Codes up to 0x7F never go through the big font, only the main font.
        if (_big is not null && _ansi is not null && code > 0x7F)
        {
            byte[]? raw = null;
            try
            {
                raw = _ansi.GetBytes(new[] { (char)code });
            }
            catch (EncoderFallbackException)
            {
                // cannot encode: not reachable through the big font
            }

            // Big-font codes are stored as lead byte << 8 | trail byte, so the bytes B0 A1 look up
            // 0xB0A1; only two-byte encodings can match.
            if (raw is { Length: 2 } && _big.Codes.Contains((raw[0] << 8) | raw[1]))
            {
                return true;
            }
        }

        return _main is not null && _main.Codes.Contains(code);
    }

    internal List<int> Missing(IEnumerable<int> codes)
    {
        var result = new List<int>();
        foreach (int code in codes)
        {
            if (!Covers(code))
            {
                result.Add(code);
            }
        }

        return result;
    }
}
