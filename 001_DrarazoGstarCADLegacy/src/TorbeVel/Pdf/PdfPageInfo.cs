/*
 * Counts the pages of a PDF by reading the whole file into memory and following its
 * cross-reference data to the page tree, returning -1 whenever no count can be found. ParsePdfTree
 * starts at the last startxref offset and follows /Prev links through classic xref tables and
 * compressed xref streams, filling one shared map from object number to location. The first
 * trailer it meets supplies /Root, the catalog supplies /Pages, and GetPagesNodeCount reads /Count
 * or sums the kids. ReadObjectDict fetches dictionaries either at a byte offset or from inside a
 * compressed object stream. Dictionary text is matched with regular expressions after # escapes in
 * names are undone, and a whole-file regex scan is the fallback when the tree walk yields no
 * positive count.
 */
using System;
using System.IO;

namespace TorbeVel.Pdf
{
    public static class PdfPageInfo
    {
        public static int GetPageCount(string pdfPath)
        {
            // A null or empty path and a missing file both give -1, the same value as any parse
            // failure.
            if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath)) return -1;
            try
            {
                byte[] bytes;
                // FileShare.ReadWrite lets the file be read while another process still holds it
                // open for writing.
                using (var fs = new FileStream(pdfPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    bytes = new byte[fs.Length];
                    int pos = 0;
                    while (pos < bytes.Length)
                    {
                        // Read may return fewer bytes than asked for, so the loop continues until
                        // the buffer is full; a zero read before that means the file ended early
                        // and is treated as a failure.
                        int read = fs.Read(bytes, pos, bytes.Length - pos);
                        if (read <= 0) return -1;
                        pos += read;
                    }
                }
                if (bytes.Length < 32) return -1;

                // Only a positive tree count is accepted; -1 or 0 falls through to the raw-text
                // scan.
                int count = ParsePdfTree(bytes);
                if (count > 0) return count;

                // Fallback: scan for /Count or /Type/Page
                return FallbackScan(bytes);
            }
            catch
            {
                // Any exception from reading or parsing collapses to -1.
                return -1;
            }
        }

        public static System.Threading.Tasks.Task<int> GetPageCountAsync(string pdfPath)
        {
            // Runs the same synchronous count on a task, so the result, including -1, is
            // identical.
            return System.Threading.Tasks.Task.Factory.StartNew(() => GetPageCount(pdfPath));
        }

        /// <summary>
        /// Type 1 means Offset is the object's byte position in the file; Type 2 means Offset holds
        /// the object number of the object stream that contains it.
        /// </summary>
        private class XrefEntry
        {
            public int Type;
            public long Offset;
            public int Index;
        }

        // PDF name escape: #hexhex -> character (e.g. /T#6F#KEN)
        public static string UnescapePdfName(string text)
        {
            // Text without '#' is returned unchanged, without allocating.
            if (string.IsNullOrEmpty(text) || text.IndexOf('#') < 0) return text;
            var sb = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                byte b;
                // A '#' followed by two hex digits becomes one character, e.g. "A#20B" gives "A
                // B"; a '#' with invalid hex after it is copied literally.
                if (text[i] == '#' && i + 2 < text.Length && byte.TryParse(text.Substring(i + 1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out b))
                {
                    sb.Append((char)b);
                    i += 2;
                }
                else
                {
                    sb.Append(text[i]);
                }
            }
            return sb.ToString();
        }

        private static int ParsePdfTree(byte[] bytes)
        {
            try
            {
                long startXref = FindStartXref(bytes);
                // The startxref value must point inside the file before it is used as a position.
                if (startXref < 0 || startXref >= bytes.Length) return -1;

                var xrefMap = new System.Collections.Generic.Dictionary<int, XrefEntry>();
                string trailerDict = null;
                long pos = startXref;
                // Remembering every visited section offset stops a /Prev chain that loops back on
                // itself.
                var visited = new System.Collections.Generic.HashSet<long>();

                // Both parsers return -1 when there is no /Prev, and pos > 0 then ends the loop.
                while (pos > 0 && pos < bytes.Length && visited.Add(pos))
                {
                    long prev = -1;
                    string tDict = null;
                    // Check if classic xref table or stream xref
                    if (ReadAscii(bytes, (int)pos, Math.Min(30, bytes.Length - (int)pos)).TrimStart().StartsWith("xref"))
                    {
                        // A section whose first 30 bytes, after leading whitespace, begin with
                        // "xref" is a classic table; anything else is treated as an xref stream
                        // object.
                        prev = ParseClassicXref(bytes, (int)pos, xrefMap, out tDict);
                    }
                    else
                    {
                        prev = ParseStreamXref(bytes, (int)pos, xrefMap, out tDict);
                    }

                    // Only the first trailer found, the one reached from startxref, is kept; older
                    // sections reached through /Prev only add xref entries that are not yet
                    // mapped.
                    if (trailerDict == null && !string.IsNullOrEmpty(tDict)) trailerDict = tDict;
                    pos = prev;
                }

                if (string.IsNullOrEmpty(trailerDict)) return -1;
                // Names are unescaped before matching so that a /Root written with # escapes is
                // still found.
                trailerDict = UnescapePdfName(trailerDict);

                // Find /Root
                var rootMatch = System.Text.RegularExpressions.Regex.Match(trailerDict, @"/Root\s+(\d+)\s+(\d+)\s+R");
                if (!rootMatch.Success) return -1;
                // Only the object number is used; the generation number is ignored.
                int rootObjId = int.Parse(rootMatch.Groups[1].Value);

                string rootDict = ReadObjectDict(bytes, rootObjId, xrefMap);
                if (string.IsNullOrEmpty(rootDict)) return -1;
                rootDict = UnescapePdfName(rootDict);

                var pagesMatch = System.Text.RegularExpressions.Regex.Match(rootDict, @"/Pages\s+(\d+)\s+(\d+)\s+R");
                if (!pagesMatch.Success) return -1;
                int pagesObjId = int.Parse(pagesMatch.Groups[1].Value);

                // A fresh visited set is used for the page tree, separate from the section
                // offsets.
                int count = GetPagesNodeCount(bytes, pagesObjId, xrefMap, new System.Collections.Generic.HashSet<int>());
                // A total of zero is turned into -1 so GetPageCount tries the fallback scan.
                return count > 0 ? count : -1;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Returns the node's own positive /Count, else the sum of its kids, else 1 if it is a page
        /// leaf, else 0. An object already visited counts 0, which stops reference cycles.
        /// </summary>
        private static int GetPagesNodeCount(byte[] bytes, int objId, System.Collections.Generic.Dictionary<int, XrefEntry> xrefMap, System.Collections.Generic.HashSet<int> visited)
        {
            if (!visited.Add(objId)) return 0;
            string dict = ReadObjectDict(bytes, objId, xrefMap);
            if (string.IsNullOrEmpty(dict)) return 0;
            dict = UnescapePdfName(dict);

            // This takes the first /Count anywhere in the dictionary text, including text in
            // nested dictionaries.
            var countMatch = System.Text.RegularExpressions.Regex.Match(dict, @"/Count\s+(\d+)");
            if (countMatch.Success && int.TryParse(countMatch.Groups[1].Value, out int cnt) && cnt > 0)
                return cnt;

            // The kids array is taken up to the first ']' after /Kids.
            var kidsMatch = System.Text.RegularExpressions.Regex.Match(dict, @"/Kids\s*\[([^\]]+)\]");
            if (kidsMatch.Success)
            {
                int total = 0;
                // Each "number generation R" reference in the array is a child that is counted
                // recursively.
                foreach (System.Text.RegularExpressions.Match kidM in System.Text.RegularExpressions.Regex.Matches(kidsMatch.Groups[1].Value, @"(\d+)\s+\d+\s+R"))
                {
                    int kidId = int.Parse(kidM.Groups[1].Value);
                    total += GetPagesNodeCount(bytes, kidId, xrefMap, visited);
                }
                if (total > 0) return total;
            }

            // The \b makes "/Type/Pages" fail here, because "s" continues the word, so an
            // intermediate node with no countable kids counts 0, not 1.
            if (System.Text.RegularExpressions.Regex.IsMatch(dict, @"/Type\s*/Page\b")) return 1;
            return 0;
        }

        private static long FindStartXref(byte[] bytes)
        {
            // Only the last 64 KiB are searched, and LastIndexOf picks the final startxref, the
            // one written last when sections are appended.
            int tail = Math.Min(bytes.Length, 65536);
            string txt = System.Text.Encoding.ASCII.GetString(bytes, bytes.Length - tail, tail);
            int idx = txt.LastIndexOf("startxref", StringComparison.Ordinal);
            if (idx < 0) return -1;
            int p = idx + "startxref".Length;
            while (p < txt.Length && (txt[p] == ' ' || txt[p] == '\r' || txt[p] == '\n')) p++;
            int end = p;
            while (end < txt.Length && char.IsDigit(txt[end])) end++;
            if (end > p && long.TryParse(txt.Substring(p, end - p), out long val)) return val;
            return -1;
        }

        /// <summary>
        /// Reads subsections of the form "firstId count" followed by fixed 20-byte entries until
        /// the "trailer" keyword, then returns the trailer's /Prev offset or -1. Entries never
        /// overwrite ones already mapped, so the newer sections read first take precedence.
        /// </summary>
        private static long ParseClassicXref(byte[] bytes, int pos, System.Collections.Generic.Dictionary<int, XrefEntry> xrefMap, out string trailerDict)
        {
            trailerDict = null;
            // Find "xref" within next 64KB
            int xLen = ReadAscii(bytes, pos, Math.Min(bytes.Length - pos, 65536)).IndexOf("xref", StringComparison.Ordinal);
            if (xLen < 0) return -1;
            pos += xLen + "xref".Length;

            while (pos < bytes.Length)
            {
                SkipWhitespace(bytes, ref pos);
                if (pos >= bytes.Length) break;
                if (pos + 7 <= bytes.Length && ReadAscii(bytes, pos, 7).StartsWith("trailer"))
                {
                    pos += 7;
                    break;
                }

                int headerStart = pos;
                int startId = ReadInt(bytes, ref pos);
                SkipWhitespace(bytes, ref pos);
                int count = ReadInt(bytes, ref pos);
                SkipWhitespace(bytes, ref pos);
                // If neither number consumed any input, the header is unreadable and parsing
                // stops, which prevents an endless loop.
                if (pos == headerStart) break;

                for (int i = 0; i < count; i++)
                {
                    int objId = startId + i;
                    if (pos + 20 > bytes.Length) break;
                    // Each entry is exactly 20 bytes, e.g. "0000000017 00000 n\r\n" splits into
                    // "0000000017", "00000" and "n", which maps this object to offset 17; "f"
                    // (free) entries are skipped.
                    string entry = ReadAscii(bytes, pos, 20);
                    pos += 20;
                    string[] parts = entry.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    long offset;
                    if (parts.Length >= 3 && long.TryParse(parts[0], out offset) && parts[2] == "n")
                    {
                        if (!xrefMap.ContainsKey(objId))
                            xrefMap[objId] = new XrefEntry { Type = 1, Offset = offset };
                    }
                }
            }

            // Read trailer dict
            int dictStart = FindByteSequence(bytes, pos, "<<");
            if (dictStart >= 0)
            {
                int dictEnd = FindMatchingDictEnd(bytes, dictStart);
                if (dictEnd > dictStart)
                {
                    trailerDict = ReadAscii(bytes, dictStart, dictEnd - dictStart);
                    // /Prev in the trailer gives the offset of the previous, older xref section.
                    var prevM = System.Text.RegularExpressions.Regex.Match(UnescapePdfName(trailerDict), @"/Prev\s+(\d+)");
                    if (prevM.Success) return long.Parse(prevM.Groups[1].Value);
                }
            }
            return -1;
        }

        /// <summary>
        /// The xref stream's own dictionary serves as the trailer. /W gives the byte widths of each
        /// entry's three fields; for example /W [1 2 1] makes 4-byte entries, and the bytes 01 00
        /// 11 00 mean type 1 at offset 0x11 = 17.
        /// </summary>
        private static long ParseStreamXref(byte[] bytes, int pos, System.Collections.Generic.Dictionary<int, XrefEntry> xrefMap, out string trailerDict)
        {
            trailerDict = null;
            int dictStart = FindByteSequence(bytes, pos, "<<");
            if (dictStart < 0) return -1;
            int dictEnd = FindMatchingDictEnd(bytes, dictStart);
            if (dictEnd <= dictStart) return -1;
            string dictRaw = ReadAscii(bytes, dictStart, dictEnd - dictStart);
            trailerDict = dictRaw;
            string dictText = UnescapePdfName(dictRaw);

            var wMatch = System.Text.RegularExpressions.Regex.Match(dictText, @"/W\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s*\]");
            if (!wMatch.Success) return -1;
            int w0 = int.Parse(wMatch.Groups[1].Value);
            int w1 = int.Parse(wMatch.Groups[2].Value);
            int w2 = int.Parse(wMatch.Groups[3].Value);
            int entrySize = w0 + w1 + w2;
            if (entrySize <= 0) return -1;

            int size = 0;
            var sizeM = System.Text.RegularExpressions.Regex.Match(dictText, @"/Size\s+(\d+)");
            if (sizeM.Success) size = int.Parse(sizeM.Groups[1].Value);
            var indPairs = new System.Collections.Generic.List<int[]>();
            var idxM = System.Text.RegularExpressions.Regex.Match(dictText, @"/Index\s*\[([^\]]+)\]");
            // /Index holds (first object, count) pairs; without it, one run from object 0 of /Size
            // entries is assumed, and with neither no entries are read.
            if (idxM.Success)
            {
                string[] parts = idxM.Groups[1].Value.Trim().Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // An odd trailing number in /Index has no partner and is ignored.
                for (int i = 0; i + 1 < parts.Length; i += 2)
                    indPairs.Add(new[] { int.Parse(parts[i]), int.Parse(parts[i + 1]) });
            }
            else if (size > 0)
            {
                indPairs.Add(new[] { 0, size });
            }

            // Predictor 1 means no prediction; Columns defaults to the entry size, which is one
            // row per entry.
            int predictor = 1;
            int columns = entrySize;
            var predM = System.Text.RegularExpressions.Regex.Match(dictText, @"/Predictor\s+(\d+)");
            if (predM.Success) predictor = int.Parse(predM.Groups[1].Value);
            var colM = System.Text.RegularExpressions.Regex.Match(dictText, @"/Columns\s+(\d+)");
            if (colM.Success) columns = int.Parse(colM.Groups[1].Value);

            // Find stream data
            int streamStart = FindByteSequence(bytes, dictEnd, "stream");
            if (streamStart < 0) return -1;
            int dataStart = streamStart + 6;
            // The CR and/or LF end-of-line after the "stream" keyword is not part of the data.
            if (dataStart < bytes.Length && bytes[dataStart] == 13) dataStart++;
            if (dataStart < bytes.Length && bytes[dataStart] == 10) dataStart++;
            // The data runs up to the next "endstream" bytes; /Length is not read.
            int dataEnd = FindByteSequence(bytes, dataStart, "endstream");
            if (dataEnd < dataStart) return -1;

            int streamLen = dataEnd - dataStart;
            byte[] rawData = new byte[streamLen];
            Array.Copy(bytes, dataStart, rawData, 0, streamLen);

            byte[] decoded = DecompressZlib(rawData, 0, rawData.Length);
            // If inflating fails, the bytes are used exactly as stored.
            if (decoded == null) decoded = rawData; // might be uncompressed

            // Predictor values of 10 and above select PNG row filters, which must be undone before
            // the fields are read.
            if (predictor >= 10)
            {
                decoded = ApplyPngPredictor(decoded, columns);
            }

            int pos2 = 0;
            foreach (var pair in indPairs)
            {
                int startObj = pair[0];
                int cnt = pair[1];
                for (int i = 0; i < cnt; i++)
                {
                    int objId = startObj + i;
                    // Running out of decoded bytes ends the current run early.
                    if (pos2 + entrySize > decoded.Length) break;
                    long f2 = ReadBigEndian(decoded, pos2, w0);
                    long f3 = ReadBigEndian(decoded, pos2 + w0, w1);
                    long f4 = ReadBigEndian(decoded, pos2 + w0 + w1, w2);
                    pos2 += entrySize;

                    // With a zero-width type field every entry is type 1; type 0 (free) and other
                    // types add nothing.
                    int type = w0 == 0 ? 1 : (int)f2;
                    if (!xrefMap.ContainsKey(objId))
                    {
                        if (type == 1) xrefMap[objId] = new XrefEntry { Type = 1, Offset = f3 };
                        else if (type == 2) xrefMap[objId] = new XrefEntry { Type = 2, Offset = f3, Index = (int)f4 };
                    }
                }
            }

            var prevM = System.Text.RegularExpressions.Regex.Match(dictText, @"/Prev\s+(\d+)");
            if (prevM.Success) return long.Parse(prevM.Groups[1].Value);
            return -1;
        }

        /// <summary>
        /// Each row is one filter byte followed by Columns data bytes, decoded with the PNG filters
        /// using one byte per pixel; the first row's "up" bytes are zero and any partial row at the
        /// end is dropped. For example, with Columns 4, Up filter 2, the previous row 00 00 11 00
        /// and the raw bytes 00 00 05 00, the decoded row is 00 00 16 00.
        /// </summary>
        private static byte[] ApplyPngPredictor(byte[] data, int columns)
        {
            int rowBytes = columns + 1;
            int rows = data.Length / rowBytes;
            byte[] result = new byte[rows * columns];
            byte[] prev = new byte[columns]; // previous decoded row
            for (int row = 0; row < rows; row++)
            {
                int srcOff = row * rowBytes;
                int dstOff = row * columns;
                byte filter = data[srcOff];
                for (int i = 0; i < columns; i++)
                {
                    byte raw = data[srcOff + 1 + i];
                    byte left = i > 0 ? result[dstOff + i - 1] : (byte)0;
                    byte up = prev[i];
                    byte upLeft = (i > 0) ? prev[i - 1] : (byte)0;
                    byte decoded;
                    switch (filter)
                    {
                        case 0: decoded = raw; break;
                        case 1: decoded = (byte)(raw + left); break;
                        case 2: decoded = (byte)(raw + up); break;
                        // Average uses the integer mean of left and up, rounded down.
                        case 3: decoded = (byte)(raw + ((left + up) >> 1)); break;
                        case 4:
                            {
                                // Paeth predicts left + up - upLeft and picks whichever of left,
                                // up and upLeft is closest to that value, breaking ties in that
                                // order.
                                int pa = Math.Abs(up - upLeft);
                                int pb = Math.Abs(left - upLeft);
                                int pc = Math.Abs(left + up - upLeft * 2);
                                byte paeth;
                                if (pa <= pb && pa <= pc) paeth = left;
                                else if (pb <= pc) paeth = up;
                                else paeth = upLeft;
                                decoded = (byte)(raw + paeth);
                                break;
                            }
                        // An unknown filter byte copies the raw byte.
                        default: decoded = raw; break;
                    }
                    result[dstOff + i] = decoded;
                }
                // The decoded row becomes the "up" row for the next one.
                Array.Copy(result, dstOff, prev, 0, columns);
            }
            return result;
        }

        /// <summary>
        /// Returns the first &lt;&lt; &gt;&gt; dictionary found at or after the object's location,
        /// as ASCII text, or null. For an object inside an object stream, it inflates that stream
        /// and reads its header of "objectNumber offset" pairs; offsets count from /First, so with
        /// /First 10 and the header "12 0 13 45", object 13 starts at decoded byte 55.
        /// </summary>
        private static string ReadObjectDict(byte[] bytes, int objId, System.Collections.Generic.Dictionary<int, XrefEntry> xrefMap)
        {
            XrefEntry entry;
            if (!xrefMap.TryGetValue(objId, out entry)) return null;
            if (entry.Type == 1)
            {
                int pos = (int)entry.Offset;
                int dictStart = FindByteSequence(bytes, pos, "<<");
                if (dictStart < 0) return null;
                int dictEnd = FindMatchingDictEnd(bytes, dictStart);
                if (dictEnd <= dictStart) return null;
                return ReadAscii(bytes, dictStart, dictEnd - dictStart);
            }
            else if (entry.Type == 2)
            {
                int streamObjId = (int)entry.Offset;
                XrefEntry streamEntry;
                // The containing object stream must itself be stored directly at a file offset.
                if (!xrefMap.TryGetValue(streamObjId, out streamEntry) || streamEntry.Type != 1) return null;
                int pos = (int)streamEntry.Offset;
                int dictStart = FindByteSequence(bytes, pos, "<<");
                if (dictStart < 0) return null;
                int dictEnd = FindMatchingDictEnd(bytes, dictStart);
                if (dictEnd <= dictStart) return null;
                string dictText = UnescapePdfName(ReadAscii(bytes, dictStart, dictEnd - dictStart));
                var firstM = System.Text.RegularExpressions.Regex.Match(dictText, @"/First\s+(\d+)");
                if (!firstM.Success) return null;
                int first = int.Parse(firstM.Groups[1].Value);
                int streamStart = FindByteSequence(bytes, dictEnd, "stream");
                if (streamStart < 0) return null;
                int dataStart = streamStart + 6;
                if (dataStart < bytes.Length && bytes[dataStart] == 13) dataStart++;
                if (dataStart < bytes.Length && bytes[dataStart] == 10) dataStart++;
                int dataEnd = FindByteSequence(bytes, dataStart, "endstream");
                if (dataEnd < dataStart) return null;
                byte[] raw = DecompressZlib(bytes, dataStart, dataEnd - dataStart);
                if (raw == null) return null;
                // The pair header occupies the first /First bytes of the decoded data.
                string text = System.Text.Encoding.ASCII.GetString(raw, 0, Math.Min(raw.Length, first));
                string[] tokens = text.Trim().Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                int foundIndex = -1;
                for (int i = 0; i + 1 < tokens.Length; i += 2)
                {
                    int oid;
                    // Tokens are read in pairs, and the first pair whose object number matches
                    // gives the offset.
                    if (int.TryParse(tokens[i], out oid) && oid == objId) { foundIndex = int.Parse(tokens[i + 1]); break; }
                }
                if (foundIndex >= 0)
                {
                    int relStart = first + foundIndex;
                    // Searching for "<<" from the computed start tolerates whitespace before the
                    // dictionary.
                    int d = FindByteSequence(raw, relStart, "<<");
                    if (d >= 0)
                    {
                        int dEnd = FindMatchingDictEnd(raw, d);
                        if (dEnd > d) return ReadAscii(raw, d, dEnd - d);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Treats the whole file as ASCII and returns the largest /Count value anywhere, or failing
        /// that the number of "/Type /Page" occurrences, or -1.
        /// </summary>
        private static int FallbackScan(byte[] bytes)
        {
            string txt = UnescapePdfName(System.Text.Encoding.ASCII.GetString(bytes));
            int maxCount = 0;
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(txt, @"/Count\s+(\d+)"))
            {
                int c;
                if (int.TryParse(m.Groups[1].Value, out c) && c > maxCount) maxCount = c;
            }
            if (maxCount > 0) return maxCount;
            var kids = System.Text.RegularExpressions.Regex.Matches(txt, @"/Type\s*/Page\b");
            if (kids.Count > 0) return kids.Count;
            return -1;
        }

        /// <summary>
        /// Combines len bytes, most significant first: 01 02 with len 2 gives 0x0102 = 258. A
        /// length of 0 gives 0, and bytes past the end of the array are skipped.
        /// </summary>
        private static long ReadBigEndian(byte[] b, int offset, int len)
        {
            long val = 0;
            for (int i = 0; i < len; i++)
            {
                if (offset + i < b.Length)
                    val = (val << 8) | b[offset + i];
            }
            return val;
        }

        /// <summary>
        /// Returns the index of the first occurrence at or after start, or -1, including when start
        /// is beyond the last possible match.
        /// </summary>
        private static int FindByteSequence(byte[] b, int start, string str)
        {
            byte[] needle = System.Text.Encoding.ASCII.GetBytes(str);
            for (int i = start; i <= b.Length - needle.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < needle.Length; j++)
                {
                    if (b[i + j] != needle[j]) { match = false; break; }
                }
                if (match) return i;
            }
            return -1;
        }

        /// <summary>
        /// Counts nested &lt;&lt; and &gt;&gt; pairs from the opening "&lt;&lt;" and returns the
        /// index just past the "&gt;&gt;" that brings the depth back to zero, or -1; for "&lt;&lt;
        /// /A &lt;&lt; /B 1 &gt;&gt; &gt;&gt;" that is the end of the text.
        /// </summary>
        private static int FindMatchingDictEnd(byte[] b, int start)
        {
            int depth = 0;
            for (int i = start; i < b.Length - 1; i++)
            {
                if (b[i] == '<' && b[i + 1] == '<') { depth++; i++; }
                else if (b[i] == '>' && b[i + 1] == '>')
                {
                    depth--;
                    i++;
                    if (depth == 0) return i + 1;
                }
            }
            return -1;
        }

        private static void SkipWhitespace(byte[] b, ref int pos)
        {
            // Only space, tab, CR and LF are skipped.
            while (pos < b.Length && (b[pos] == '\x20' || b[pos] == '\t' || b[pos] == '\r' || b[pos] == '\n'))
                pos++;
        }

        /// <summary>
        /// Reads a run of decimal digits; with no digits pos stays put and the result is 0, and a
        /// number too large for int also gives 0.
        /// </summary>
        private static int ReadInt(byte[] b, ref int pos)
        {
            int start = pos;
            while (pos < b.Length && char.IsDigit((char)b[pos])) pos++;
            int val = 0;
            int.TryParse(ReadAscii(b, start, pos - start), out val);
            return val;
        }

        private static string ReadAscii(byte[] b, int start, int len)
        {
            // Out-of-range requests return an empty string instead of throwing, so callers' prefix
            // and search checks simply fail.
            if (start < 0 || len <= 0 || start + len > b.Length) return string.Empty;
            return System.Text.Encoding.ASCII.GetString(b, start, len);
        }

        /// <summary>
        /// The input is expected in zlib format. The 2-byte header is skipped and the rest is
        /// inflated with DeflateStream, without checking the trailing Adler-32 checksum. Corrupt
        /// data, and a length of two bytes or less, give null.
        /// </summary>
        private static byte[] DecompressZlib(byte[] input, int offset, int length)
        {
            if (length <= 2) return null;
            try
            {
                using (var ms = new MemoryStream(input, offset + 2, length - 2)) // skip 2-byte zlib header
                using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
                using (var outStream = new MemoryStream())
                {
                    ds.CopyTo(outStream);
                    return outStream.ToArray();
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
