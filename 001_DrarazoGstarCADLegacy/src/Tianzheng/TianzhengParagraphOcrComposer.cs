/*
 * Stacks two or more single-row images vertically onto one white page and records, for each row,
 * its pixel extent and a surrounding band, so that OCR output for the whole page can be assigned
 * back to rows. Compose first opens every image to check and collect its size, and it rejects
 * input that breaks the row, spacing or size limits. It then reopens each image, draws it at the
 * left padding and saves the page as PNG. Failures come back through ParagraphCompositionResult as
 * a reason code instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Drarazo.Core.Processing.Tianzheng;

namespace Drarazo.GstarCAD.Legacy.Tianzheng
{
    /// <summary>
    /// Success stays false unless Compose completes. FailureReason holds a short code, and RowBands
    /// is filled in row order while drawing.
    /// </summary>
    public sealed class ParagraphCompositionResult
    {
        public bool Success { get; set; }
        public string CompositeImagePath { get; set; }
        public string FailureReason { get; set; }
        public List<RapidOcrRowBand> RowBands { get; private set; }

        public ParagraphCompositionResult()
        {
            RowBands = new List<RapidOcrRowBand>();
        }
    }

    public static class TianzhengParagraphOcrComposer
    {
        public const int DefaultRowGap = 28;
        public const int DefaultPagePadding = 16;

        private const int MaxCompositeRows = 256;
        private const int MaxCompositeDimension = 4096;
        private const long MaxCompositePixels = 16777216L;

        /// <summary>
        /// Item1 of each tuple is the row id copied into its band, and Item2 is the image path.
        /// Fewer than two rows, more than 256 rows, or a gap or padding outside 0 to 512 fails
        /// before any file is read.
        /// </summary>
        public static ParagraphCompositionResult Compose(
            IList<Tuple<string, string>> rowImages, string outputPath,
            int rowGap = DefaultRowGap, int pagePadding = DefaultPagePadding)
        {
            ParagraphCompositionResult result = new ParagraphCompositionResult();
            if (rowImages == null || rowImages.Count < 2 || string.IsNullOrEmpty(outputPath))
            {
                result.FailureReason = "empty_input";
                return result;
            }

            if (rowImages.Count > MaxCompositeRows)
            {
                result.FailureReason = "row_count_limit";
                return result;
            }

            if (rowGap < 0 || rowGap > 512 || pagePadding < 0 || pagePadding > 512)
            {
                result.FailureReason = "invalid_spacing";
                return result;
            }

            try
            {
                List<Size> rowSizes = new List<Size>(rowImages.Count);
                int maxWidth = 0;
                // Height is summed as long: both paddings, every row height and one gap between
                // each pair of rows. For three rows of heights 20, 30 and 25 with gap 28 and
                // padding 16, this gives 32 + 75 + 56 = 163.
                long totalHeight = pagePadding * 2L;
                for (int i = 0; i < rowImages.Count; i++)
                {
                    string path = rowImages[i].Item2;
                    if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    {
                        result.FailureReason = "missing_row_image:" + rowImages[i].Item1;
                        return result;
                    }

                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (Image image = Image.FromStream(stream, false, false))
                    {
                        if (image.Width <= 0 || image.Height <= 0
                            || image.Width > MaxCompositeDimension || image.Height > MaxCompositeDimension)
                        {
                            result.FailureReason = "row_dimension_limit";
                            return result;
                        }

                        rowSizes.Add(new Size(image.Width, image.Height));
                        if (image.Width > maxWidth)
                        {
                            maxWidth = image.Width;
                        }
                        totalHeight += image.Height;
                        if (i > 0)
                        {
                            totalHeight += rowGap;
                        }
                    }
                }

                long totalWidth = maxWidth + pagePadding * 2L;
                if (totalWidth <= 0 || totalHeight <= 0
                    || totalWidth > MaxCompositeDimension || totalHeight > MaxCompositeDimension
                    || totalWidth * totalHeight > MaxCompositePixels)
                {
                    result.FailureReason = "composite_dimension_limit";
                    return result;
                }

                int compositeWidth = (int)totalWidth;
                int compositeHeight = (int)totalHeight;

                // An existing output file is removed first; if deletion fails, the error is
                // ignored and Save below decides the outcome.
                if (File.Exists(outputPath))
                {
                    try { File.Delete(outputPath); }
                    catch { }
                }

                using (Bitmap composite = new Bitmap(compositeWidth, compositeHeight, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(composite))
                    {
                        g.Clear(Color.White);
                        int yCursor = pagePadding;
                        for (int i = 0; i < rowImages.Count; i++)
                        {
                            Tuple<string, string> pair = rowImages[i];
                            Size size = rowSizes[i];
                            using (FileStream stream = new FileStream(pair.Item2, FileMode.Open, FileAccess.Read, FileShare.Read))
                            using (Bitmap source = new Bitmap(stream))
                            {
                                int xOffset = pagePadding;
                                int yOffset = yCursor;
                                // Each row is left-aligned at the padding and drawn at its
                                // recorded size, so narrower rows leave white space on the right.
                                g.DrawImage(source, xOffset, yOffset, size.Width, size.Height);

                                double top = yOffset;
                                double bottom = yOffset + size.Height;
                                // Bands split each gap in half, and the first and last bands reach
                                // the page edges, so the bands cover the full height without
                                // overlap. With the example above, the rows get bands 0–50, 50–108
                                // and 108–163 around ink extents 16–36, 64–94 and 122–147.
                                double bandTop = i == 0 ? 0 : (double)yOffset - rowGap / 2.0;
                                double bandBottom = i == rowImages.Count - 1
                                    ? compositeHeight
                                    : bottom + rowGap / 2.0;
                                result.RowBands.Add(new RapidOcrRowBand(
                                    pair.Item1, bandTop, bandBottom, top, bottom));

                                yCursor += size.Height + rowGap;
                            }
                        }
                    }

                    string dir = Path.GetDirectoryName(outputPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    composite.Save(outputPath, ImageFormat.Png);
                }

                result.Success = true;
                result.CompositeImagePath = outputPath;
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.FailureReason = "composition_exception:" + ex.Message;
                return result;
            }
        }
    }
}
