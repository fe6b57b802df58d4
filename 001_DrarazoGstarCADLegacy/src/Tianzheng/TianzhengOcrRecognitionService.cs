/*
 * Runs OCR over Tianzheng text candidates from a drawing database and returns one recognition
 * result for each usable candidate. Each candidate's strokes are rendered to a PNG in a temp
 * directory made for this call. With two or more images, the rows are stacked into one composite
 * page, recognized in a single OCR request and split back per row by their vertical bands. Any
 * candidate that the composite pass leaves without text falls back to OCR on its own image, and a
 * candidate with no image is returned as rejected. The temp directory is deleted, with errors
 * ignored, before the OCR client is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using Gssoft.Gscad.DatabaseServices;
using Drarazo.Core.Models.Tianzheng;

namespace Drarazo.GstarCAD.Legacy.Tianzheng
{
    public static class TianzhengOcrRecognitionService
    {
        /// <summary>
        /// Returns an empty list, not null, when the input is empty or the OCR process is
        /// unavailable or fails to start. Items that are null or have no CandidateId are skipped,
        /// so the result can be shorter than items; its order follows items.
        /// </summary>
        public static List<TianzhengRecognitionResult> RecognizeCandidates(Database db, IList<TianzhengWritebackItem> items)
        {
            List<TianzhengRecognitionResult> results = new List<TianzhengRecognitionResult>();
            if (db == null || items == null || items.Count == 0)
            {
                return results;
            }

            using (RapidOcrProcessClient client = new RapidOcrProcessClient())
            {
                if (!client.IsAvailable)
                {
                    return results;
                }

                if (!client.EnsureStarted(15000))
                {
                    return results;
                }

                // The directory name carries a new GUID, so separate calls never write into the
                // same folder.
                string tempRoot = GetSafeTempDirectory();
                try
                {
                    Directory.CreateDirectory(tempRoot);

                    // A single candidate skips compositing, because Compose refuses fewer than two
                    // rows. A failed rasterization becomes a rejected result, and a null or
                    // id-less single item yields an empty list.
                    if (items.Count == 1)
                    {
                        TianzhengWritebackItem single = items[0];
                        if (single != null && !string.IsNullOrEmpty(single.CandidateId))
                        {
                            string singleImage = TianzhengStrokeRasterizer.RasterizeCandidate(db, single, tempRoot);
                            if (string.IsNullOrEmpty(singleImage) || !File.Exists(singleImage))
                            {
                                results.Add(CreateRejectResult(single.CandidateId));
                            }
                            else
                            {
                                results.Add(client.Recognize(single.CandidateId, singleImage, 6000));
                            }
                        }
                        return results;
                    }

                    List<Tuple<string, string>> rowImages = new List<Tuple<string, string>>();
                    // Keyed case-insensitively, so ids differing only in case share one entry and
                    // the later image path wins here, while rowImages keeps both rows.
                    var rasterByCandidate = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < items.Count; i++)
                    {
                        TianzhengWritebackItem item = items[i];
                        if (item == null || string.IsNullOrEmpty(item.CandidateId))
                        {
                            continue;
                        }
                        string imagePath = TianzhengStrokeRasterizer.RasterizeCandidate(db, item, tempRoot);
                        if (!string.IsNullOrEmpty(imagePath) && File.Exists(imagePath))
                        {
                            rowImages.Add(Tuple.Create(item.CandidateId, imagePath));
                            rasterByCandidate[item.CandidateId] = imagePath;
                        }
                    }

                    Dictionary<string, TianzhengRecognitionResult> paragraphResults = null;
                    // The composite pass runs only with at least two rasterized rows. Any failure
                    // along it (composition, empty JSON or an unsuccessful parse) leaves
                    // paragraphResults null, and every candidate then falls back to single-image
                    // OCR below.
                    if (rowImages.Count > 1)
                    {
                        string compositePath = Path.Combine(tempRoot, "drarazo_tz_paragraph_composite.png");
                        ParagraphCompositionResult compositeResult =
                            TianzhengParagraphOcrComposer.Compose(rowImages, compositePath);
                        if (compositeResult.Success && File.Exists(compositePath))
                        {
                            string rawJson = client.RecognizeRawJson(compositePath, 6000);
                            if (!string.IsNullOrEmpty(rawJson))
                            {
                                Drarazo.Core.Processing.Tianzheng.MultiRowParseResult multiRow =
                                    Drarazo.Core.Processing.Tianzheng.RapidOcrProtocolParser.ParseMultiRow(
                                        compositeResult.RowBands, rawJson);
                                if (multiRow != null && multiRow.Success)
                                {
                                    paragraphResults = multiRow.Results;
                                }
                            }
                        }
                    }

                    for (int i = 0; i < items.Count; i++)
                    {
                        TianzhengWritebackItem item = items[i];
                        if (item == null || string.IsNullOrEmpty(item.CandidateId))
                        {
                            continue;
                        }

                        TianzhengRecognitionResult paragraphResult;
                        // A paragraph result counts only when its text is non-empty. An empty or
                        // missing row falls through to a separate OCR call on that candidate's own
                        // image, and only a candidate with no image at all is rejected.
                        if (paragraphResults != null &&
                            paragraphResults.TryGetValue(item.CandidateId, out paragraphResult) &&
                            paragraphResult != null &&
                            !string.IsNullOrEmpty(paragraphResult.Text))
                        {
                            results.Add(paragraphResult);
                            continue;
                        }

                        string imagePath;
                        if (rasterByCandidate.TryGetValue(item.CandidateId, out imagePath) && File.Exists(imagePath))
                        {
                            TianzhengRecognitionResult ocr =
                                client.Recognize(item.CandidateId, imagePath, 6000);
                            results.Add(ocr);
                            continue;
                        }

                        results.Add(CreateRejectResult(item.CandidateId));
                    }
                }
                finally
                {
                    // Deleting the whole tree removes every candidate PNG and the composite.
                    // Exceptions are swallowed, so cleanup never replaces the results or an
                    // exception already in flight.
                    try
                    {
                        if (Directory.Exists(tempRoot))
                        {
                            Directory.Delete(tempRoot, true);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Placeholder for a candidate that produced no usable image: empty text, no confidence and
        /// Rejected status, with the candidate id stored as GroupId.
        /// </summary>
        static TianzhengRecognitionResult CreateRejectResult(string candidateId)
        {
            return new TianzhengRecognitionResult
            {
                GroupId = candidateId,
                Engine = "RapidOCR-json",
                Text = string.Empty,
                Confidence = null,
                Status = TianzhengRecognitionStatus.Rejected
            };
        }

        /// <summary>
        /// Uses the system temp path unless it contains any character above 0x7F. In that case it
        /// switches to a Temp folder at the root of the system directory's drive, creating it if
        /// needed, and keeps the original path if that fails. Either way a new subfolder name built
        /// from a hyphenless GUID is appended, but the subfolder is not created here.
        /// </summary>
        static string GetSafeTempDirectory()
        {
            string temp = Path.GetTempPath();
            bool hasCjk = false;
            for (int i = 0; i < temp.Length; i++)
            {
                if (temp[i] > 0x7F) { hasCjk = true; break; }
            }
            if (hasCjk)
            {
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                string altTemp = Path.Combine(root, "Temp");
                try
                {
                    if (!Directory.Exists(altTemp)) Directory.CreateDirectory(altTemp);
                    temp = altTemp;
                }
                catch { }
            }
            return Path.Combine(temp, "drarazo_tz_ocr_" + Guid.NewGuid().ToString("N"));
        }
    }
}
