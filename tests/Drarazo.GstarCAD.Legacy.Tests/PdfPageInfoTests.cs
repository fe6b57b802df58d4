/*
 * Checks PdfPageInfo.GetPageCount on PDF files built byte by byte: a classic cross-reference
 * table, an incremental update, a compressed cross-reference stream with an object stream, broken
 * cross-references, and files that are missing, empty, too short or not PDFs. ClassicPdf and
 * FlatTree write the classic layout with exact offsets, Zlib produces the compressed streams, and
 * Count writes the bytes to a temporary file and asks for the count. Several files carry a stray
 * or misleading object, so only a reader that follows the tables and the page tree from the root
 * gets the expected number. UnescapePdfName is checked on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using TorbeVel.Pdf;
using Xunit;

namespace Drarazo.GstarCAD.Legacy.Tests
{
    public class PdfPageInfoTests
    {
        /// <summary>
        /// Latin-1 turns each char into exactly one byte, so a StringBuilder length is also the
        /// byte offset the tables must hold.
        /// </summary>
        static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        /// <summary>
        /// A PDF with a classic cross-reference table: objects 1..n get correct offsets; the
        /// orphan text is written between the objects and the table and is listed nowhere.
        /// </summary>
        static byte[] ClassicPdf(IList<string> objects, string orphan = "")
        {
            // The header line takes the first 9 bytes, so object 1 starts at offset 9.
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                // The offset is taken before the n 0 obj line, which is where a table entry must
                // point; objects are numbered from 1 in list order.
                offsets.Add(sb.Length);
                sb.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            // The orphan lies after the last listed object and before the table, so no entry
            // reaches it.
            sb.Append(orphan);
            int xref = sb.Length;
            // One subsection from object 0 with Count+1 entries; entry 0 is the free-list head
            // with generation 65535. Each entry is 20 bytes: ten digits, space, five digits,
            // space, type letter, CR LF.
            sb.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f\r\n");
            foreach (int o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n\r\n");
            // /Root is fixed to object 1, so objects[0] must be the catalog; startxref holds the
            // offset of the xref keyword.
            sb.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Latin1.GetBytes(sb.ToString());
        }

        /// <summary>Catalog, a page tree without /Count, and the leaf pages.</summary>
        static List<string> FlatTree(int pages)
        {
            // Objects 1 and 2 are the catalog and the tree, so leaves start at 3: for 3 pages the
            // kids are 3 0 R 4 0 R 5 0 R.
            var kids = string.Join(" ", Enumerable.Range(3, pages).Select(n => n + " 0 R"));
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [" + kids + "] >>" };
            objects.AddRange(Enumerable.Range(0, pages).Select(_ => "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>"));
            return objects;
        }

        static int Count(TempDir dir, byte[] bytes)
        {
            // A fresh name per call lets several counts share one folder.
            string path = dir.File(Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(path, bytes);
            return PdfPageInfo.GetPageCount(path);
        }

        /// <summary>
        /// DeflateStream writes raw deflate, so the two-byte zlib header and the big-endian
        /// Adler-32 trailer are added by hand to make a FlateDecode stream.
        /// </summary>
        static byte[] Zlib(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(0x78); ms.WriteByte(0x9C);
                // leaveOpen is true so disposing the deflater flushes its last block into ms
                // without closing it, and the trailer can follow.
                using (var ds = new DeflateStream(ms, CompressionMode.Compress, true)) ds.Write(data, 0, data.Length);
                uint a = 1, b = 0;
                // Adler-32: a starts at 1 and b at 0, both kept modulo 65521; b goes in the high
                // 16 bits.
                foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
                uint adler = (b << 16) | a;
                ms.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
                return ms.ToArray();
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(3)]
        public void ClassicXref_CountsOnlyPagesReachableFromTheRoot(int pages)
        {
            // A stale page object left outside the cross-reference table would be counted by a
            // plain text scan, so the count proves the table and tree were walked.
            using (var dir = new TempDir())
                Assert.Equal(pages, Count(dir, ClassicPdf(FlatTree(pages), "99 0 obj\n<< /Type /Page >>\nendobj\n")));
        }

        [Fact]
        public void ClassicXrefWithACommentLine_StopsReadingTheTableInsteadOfHanging()
        {
            // A comment line goes right after the xref keyword, where a reader expects the
            // subsection header.
            string text = Latin1.GetString(ClassicPdf(FlatTree(2))).Replace("\nxref\n", "\nxref\n% written by hand\n");
            using (var dir = new TempDir())
            {
                // Counted on a worker task and waited on for 10 seconds, so a reader that loops
                // fails the test instead of stalling the run.
                var count = System.Threading.Tasks.Task.Run(() => Count(dir, Latin1.GetBytes(text)));
                Assert.True(count.Wait(TimeSpan.FromSeconds(10)), "the page count did not return");
                Assert.Equal(2, count.Result);
            }
        }

        [Fact]
        public void IncrementalUpdate_NewestSectionOverridesTheOlderObjects()
        {
            // A one-page file, then an update that replaces the page tree (object 2) with two kids.
            var sb = new StringBuilder(Latin1.GetString(ClassicPdf(FlatTree(1))));
            string tail = sb.ToString();
            // The old table's offset, read from the number after the last startxref (10 characters
            // long), becomes the new trailer's /Prev.
            int oldXref = int.Parse(tail.Substring(tail.LastIndexOf("startxref\n") + 10).Split('\n')[0]);
            // The replacement object 2 begins at the current end of the text.
            int pages = sb.Length;
            sb.Append("2 0 obj\n<< /Type /Pages /Kids [3 0 R 4 0 R] >>\nendobj\n");
            int page = sb.Length;
            sb.Append("4 0 obj\n<< /Type /Page /Parent 2 0 R >>\nendobj\n");
            int xref = sb.Length;
            // Two one-entry subsections list only the new objects 2 and 4; objects 1 and 3 are
            // still found through /Prev in the old table, so the new tree's kids 3 and 4 give 2
            // pages.
            sb.Append("xref\n2 1\n").Append(pages.ToString("D10")).Append(" 00000 n\r\n")
              .Append("4 1\n").Append(page.ToString("D10")).Append(" 00000 n\r\n")
              .Append("trailer\n<< /Size 5 /Root 1 0 R /Prev ").Append(oldXref).Append(" >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");

            using (var dir = new TempDir())
                Assert.Equal(2, Count(dir, Latin1.GetBytes(sb.ToString())));
        }

        [Fact]
        public void PageTree_TrustsEachNodesCountAndAddsTheSubtrees()
        {
            // Root without /Count; kid nodes say 2 and 3. Their leaves are not in the table, so
            // only trusting /Count gives 5 (a text scan would give the largest /Count, 3).
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R] >>",
                "<< /Type /Pages /Parent 2 0 R /Kids [20 0 R 21 0 R] /Count 2 >>",
                "<< /Type /Pages /Parent 2 0 R /Kids [22 0 R 23 0 R 24 0 R] /Count 3 >>",
            };
            using (var dir = new TempDir())
                Assert.Equal(5, Count(dir, ClassicPdf(objects)));
        }

        [Fact]
        public void XrefStreamWithPngPredictor_FindsThePageTreeInsideACompressedObjectStream()
        {
            // Objects 2 (pages) and 3..5 (leaves) live only in compressed object stream 6, so a
            // text scan sees no page at all.
            var inner = new[]
            {
                "<< /Type /Pages /Kids [3 0 R 4 0 R 5 0 R] >>",
                "<< /Type /Page /Parent 2 0 R >>", "<< /Type /Page /Parent 2 0 R >>", "<< /Type /Page /Parent 2 0 R >>",
            };
            var header = new StringBuilder();
            var body = new StringBuilder();
            for (int i = 0; i < inner.Length; i++)
            {
                // The object stream header pairs each object number with its offset from /First,
                // so the first pair is 2 0.
                header.Append(i + 2).Append(' ').Append(body.Length).Append(' ');
                body.Append(inner[i]).Append('\n');
            }
            // /First is the header's length, which is its byte length since every char is one
            // Latin-1 byte.
            byte[] objStm = Zlib(Latin1.GetBytes(header.ToString() + body));

            var file = new MemoryStream();
            void Put(string s) { var b = Latin1.GetBytes(s); file.Write(b, 0, b.Length); }
            Put("%PDF-1.5\n");
            long catalog = file.Length;
            Put("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            long stream = file.Length;
            // /N 4 matches the four inner objects.
            Put("6 0 obj\n<< /Type /ObjStm /N 4 /First " + header.Length + " /Length " + objStm.Length + " /Filter /FlateDecode >>\nstream\n");
            file.Write(objStm, 0, objStm.Length);
            Put("\nendstream\nendobj\n");
            long xref = file.Length;

            // Entries for objects 0..7 with /W [1 2 1], each row PNG "Up"-filtered against the last.
            var rows = new List<byte[]>
            {
                new byte[] { 0, 0, 0, 0 },
                new byte[] { 1, (byte)(catalog >> 8), (byte)catalog, 0 },
                new byte[] { 2, 0, 6, 0 }, new byte[] { 2, 0, 6, 1 }, new byte[] { 2, 0, 6, 2 }, new byte[] { 2, 0, 6, 3 },
                new byte[] { 1, (byte)(stream >> 8), (byte)stream, 0 },
                new byte[] { 1, (byte)(xref >> 8), (byte)xref, 0 },
            };
            // With /W [1 2 1] each row holds a type byte, a two-byte big-endian field and a
            // one-byte field: type 1 gives file offset and generation, type 2 gives object stream
            // 6 and the index inside it. Two bytes hold offsets only below 65536.
            var raw = new List<byte>();
            var prev = new byte[4];
            foreach (var row in rows)
            {
                // Every row starts with PNG filter byte 2 (Up) and stores each byte minus the one
                // above it, modulo 256, the first row against zeros; the row for object 3, 2 0 6
                // 1, under object 2's 2 0 6 0 becomes 0 0 0 1.
                raw.Add(2);
                for (int j = 0; j < 4; j++) raw.Add((byte)(row[j] - prev[j]));
                prev = row;
            }
            byte[] xrefData = Zlib(raw.ToArray());
            // /Predictor 12 with /Columns 4 tells the reader to undo that Up filter on 4-byte
            // rows; /Size 8 covers objects 0 to 7.
            Put("7 0 obj\n<< /Type /XRef /Size 8 /W [1 2 1] /Root 1 0 R /Filter /FlateDecode /DecodeParms << /Columns 4 /Predictor 12 >> /Length " + xrefData.Length + " >>\nstream\n");
            file.Write(xrefData, 0, xrefData.Length);
            // startxref points at object 7, the cross-reference stream itself.
            Put("\nendstream\nendobj\nstartxref\n" + xref + "\n%%EOF\n");

            using (var dir = new TempDir())
                Assert.Equal(3, Count(dir, file.ToArray()));
        }

        /// <summary>
        /// In the first file startxref points far past the end, so the reader falls back and takes
        /// 7, the larger /Count; the second has no /Count, and both /Type /Page spellings count as
        /// leaves while /Pages does not.
        /// </summary>
        [Theory]
        [InlineData("%PDF-1.4\n1 0 obj << /Type /Pages /Count 2 >> endobj 5 0 obj << /Type /Pages /Count 7 >> endobj\nstartxref\n99999\n%%EOF", 7)]
        [InlineData("%PDF-1.4\n<< /Type /Pages /Kids [2 0 R 3 0 R] >> << /Type /Page >> << /Type/Page >>\n%%EOF", 2)]
        public void BrokenCrossReference_FallsBackToTheLargestCountOrTheLeafPages(string content, int expected)
        {
            using (var dir = new TempDir())
                Assert.Equal(expected, Count(dir, Latin1.GetBytes(content)));
        }

        [Theory]
        [InlineData(null)]                       // no file
        [InlineData("")]                         // empty file
        [InlineData("%PDF-1.4\n/Count 3\n")]     // under 32 bytes
        [InlineData("This is a plain text file, not a PDF at all.\n")]
        public void MissingShortOrNonPdfFiles_Give_MinusOne(string content)
        {
            // null writes no file at all; every case also checks an empty path.
            using (var dir = new TempDir())
            {
                string path = dir.File("x.pdf");
                if (content != null) File.WriteAllText(path, content);
                Assert.Equal(-1, PdfPageInfo.GetPageCount(path));
                Assert.Equal(-1, PdfPageInfo.GetPageCount(""));
            }
        }

        /// <summary>
        /// #6F decodes to o, while #KE stays as written because K is not a hex digit; #75 gives u
        /// and #20 a space.
        /// </summary>
        [Theory]
        [InlineData("/T#6F#KEN", "/To#KEN")]   // '#' without two hex digits stays literal
        [InlineData("/Co#75nt#20", "/Count ")]
        [InlineData("/Plain", "/Plain")]
        public void UnescapePdfName_DecodesHashHexPairs(string input, string expected)
        {
            Assert.Equal(expected, PdfPageInfo.UnescapePdfName(input));
        }
    }
}
