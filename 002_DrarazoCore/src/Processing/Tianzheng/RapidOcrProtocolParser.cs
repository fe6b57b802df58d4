using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Drarazo.Core.Models.Tianzheng;

namespace Drarazo.Core.Processing.Tianzheng;

/// <summary>
/// Parses RapidOCR-json results for cropped candidate images. Recognized
/// fragments are joined left to right into a single line, and the lowest
/// fragment score is used as the overall confidence.
/// </summary>
public static class RapidOcrProtocolParser
{
    /// <summary>
    /// Engine name stamped on every result this parser builds.
    /// </summary>
    public const string EngineName = "RapidOCR-json";
    /// <summary>
    /// Same threshold as TianzhengRecognitionApplier.AutoAcceptMinConfidence. Keep the two in step,
    /// because the applier keeps the stricter of the two statuses.
    /// </summary>
    public const double SafeAutoAcceptConfidence = 0.995;
    public const double ReviewMinConfidence = 0.0;

    /// <summary>
    /// Parse a single RapidOCR result for one candidate. Malformed JSON,
    /// unexpected types and out-of-range scores yield a rejected result
    /// rather than throwing.
    /// </summary>
    public static TianzhengRecognitionResult Parse(string groupId, string rawJson)
    {
        // Starts rejected with empty text, so every early return below yields a rejection without
        // further setup.
        var result = new TianzhengRecognitionResult
        {
            GroupId = string.IsNullOrWhiteSpace(groupId) ? string.Empty : groupId.Trim(),
            Engine = EngineName,
            Text = string.Empty,
            Confidence = null,
            Status = TianzhengRecognitionStatus.Reject
        };

        if (string.IsNullOrWhiteSpace(rawJson)) return result;

        try
        {
            var serializer = new JavaScriptSerializer();
            var root = serializer.Deserialize<Dictionary<string, object>>(rawJson);
            if (root == null) return result;

            object codeObj;
            // Only a code of exactly 100 counts as a usable response. A non-numeric code throws
            // and lands in the catch, which also rejects.
            if (!root.TryGetValue("code", out codeObj) || Convert.ToInt32(codeObj) != 100)
                return result;

            object dataObj;
            // JavaScriptSerializer maps JSON arrays to ArrayList and objects to Dictionary<string,
            // object>. Any other shape for data is a rejection.
            if (!root.TryGetValue("data", out dataObj) || !(dataObj is ArrayList data))
                return result;

            if (data.Count == 0) return result;

            var entries = new List<Tuple<double, string, double>>();
            foreach (var item in data)
            {
                var entry = item as Dictionary<string, object>;
                if (entry == null) continue;

                string txt = entry.ContainsKey("text") ? Convert.ToString(entry["text"]) : string.Empty;
                // A missing score reads as 0.0, which caps the whole candidate at Review.
                // ParseMultiRow fails the batch in the same case.
                double score = entry.ContainsKey("score") ? Convert.ToDouble(entry["score"]) : 0.0;

                // The range check runs before the blank-text check, so one bad score, even on a
                // blank fragment, rejects the whole candidate.
                if (double.IsNaN(score) || double.IsInfinity(score) || score < 0.0 || score > 1.0)
                    return result;

                // Fragments without a usable box get x 0.0 and sort to the front.
                double x = ExtractTopLeftX(entry.ContainsKey("box") ? entry["box"] : null);
                if (!string.IsNullOrEmpty(txt))
                    entries.Add(Tuple.Create(x, txt, score));
            }

            if (entries.Count == 0) return result;

            // List.Sort is not stable, so fragments with equal x may join in any order.
            entries.Sort((a, b) => a.Item1.CompareTo(b.Item1));

            var sb = new StringBuilder();
            // The weakest fragment sets the score: 0.999 and 0.99 give 0.99, which is Review.
            double minConf = double.MaxValue;
            foreach (var e in entries)
            {
                sb.Append(e.Item2);
                if (e.Item3 < minConf) minConf = e.Item3;
            }

            // Normalization runs on the joined line, so a separator split across two fragments,
            // such as "1," and "200", is still removed.
            string normalized = NormalizeCadText(sb.ToString());
            if (string.IsNullOrWhiteSpace(normalized)) return result;

            double confidence = minConf;
            result.Text = normalized;
            result.Confidence = confidence;

            // Fragment scores are already checked to lie in [0, 1], so this yields AutoAccept or
            // Review.
            if (confidence >= SafeAutoAcceptConfidence)
                result.Status = TianzhengRecognitionStatus.AutoAccept;
            else if (confidence >= ReviewMinConfidence)
                result.Status = TianzhengRecognitionStatus.Review;
            else
            {
                result.Status = TianzhengRecognitionStatus.Reject;
                result.Text = string.Empty;
            }

            return result;
        }
        catch
        {
            // Any exception, from malformed JSON or a failed conversion, resets to a rejection so
            // the caller never sees partial text.
            result.Text = string.Empty;
            result.Confidence = null;
            result.Status = TianzhengRecognitionStatus.Reject;
            return result;
        }
    }

    /// <summary>
    /// Uses the x of the box's first point, given as ArrayList or object[]; any other shape gives
    /// 0.0. A non-numeric coordinate throws and is caught in Parse.
    /// </summary>
    private static double ExtractTopLeftX(object boxObj)
    {
        var arr = boxObj as ArrayList;
        if (arr != null && arr.Count > 0)
        {
            var p0 = arr[0];
            var p = p0 as ArrayList;
            if (p != null && p.Count > 0)
                return Convert.ToDouble(p[0]);
            var parr = p0 as object[];
            if (parr != null && parr.Length > 0)
                return Convert.ToDouble(parr[0]);
        }
        return 0.0;
    }

    /// <summary>
    /// Parses a RapidOCR response for a stacked multi-row batch image and
    /// returns one result per row. Each fragment is attributed to the band
    /// that contains its vertical center; a fragment that also overlaps an
    /// adjacent row marks both rows as unsafe. A row with no attributed
    /// fragment is simply absent from the returned dictionary.
    /// </summary>
    public static MultiRowParseResult ParseMultiRow(
        IList<RapidOcrRowBand> bands,
        string rawJson)
    {
        var result = new MultiRowParseResult();
        // Success stays false here, and every failure below also sets FailureReason.
        if (bands == null || bands.Count == 0 || string.IsNullOrWhiteSpace(rawJson))
        {
            result.FailureReason = "empty_input";
            return result;
        }

        try
        {
            var serializer = new JavaScriptSerializer();
            var root = serializer.Deserialize<Dictionary<string, object>>(rawJson);
            if (root == null) { result.FailureReason = "root_null"; return result; }

            object codeObj;
            if (!root.TryGetValue("code", out codeObj) || Convert.ToInt32(codeObj) != 100)
            { result.FailureReason = "code_not_100"; return result; }

            object dataObj;
            if (!root.TryGetValue("data", out dataObj) || !(dataObj is ArrayList data))
            { result.Success = true; return result; } // all-blank batch is valid, not a failure
            if (data.Count == 0)
            { result.Success = true; return result; }

            // Buckets exist only for bands with a non-empty id. Ids are compared ignoring case, so
            // two bands differing only by case share one bucket.
            var buckets = new Dictionary<string, List<Tuple<double, string, double>>>(StringComparer.OrdinalIgnoreCase);
            foreach (var band in bands)
            {
                if (band == null || string.IsNullOrEmpty(band.CandidateId)) continue;
                if (!buckets.ContainsKey(band.CandidateId))
                    buckets[band.CandidateId] = new List<Tuple<double, string, double>>();
            }

            foreach (var item in data)
            {
                var entry = item as Dictionary<string, object>;
                if (entry == null) continue;

                string txt = entry.ContainsKey("text") ? Convert.ToString(entry["text"]) : string.Empty;
                object scoreObj;
                // A missing score fails the whole batch here, not just one row.
                if (!entry.TryGetValue("score", out scoreObj) || scoreObj == null)
                {
                    // Never silently substitute an implicit best score.
                    result.Results.Clear();
                    result.Success = false;
                    result.FailureReason = "missing_score";
                    return result;
                }

                double score = Convert.ToDouble(scoreObj);
                // Score checks come before the blank-text skip, so a bad score on an empty
                // fragment still fails the batch.
                if (double.IsNaN(score) || double.IsInfinity(score) || score < 0.0 || score > 1.0)
                {
                    result.Results.Clear();
                    result.Success = false;
                    result.FailureReason = "invalid_score";
                    return result;
                }

                // Blank fragments are dropped before their box is read, so a blank fragment with a
                // bad box does not fail the batch.
                if (string.IsNullOrEmpty(txt)) continue;

                double xMin, xMax, yMin, yMax, fragmentYCenter;
                if (!TryExtractBoxGeometry(entry.ContainsKey("box") ? entry["box"] : null,
                        out xMin, out xMax, out yMin, out yMax, out fragmentYCenter))
                {
                    // A normally-formed JSON item whose box geometry is missing or
                    // malformed means the OCR layout information cannot be trusted:
                    // fail the whole batch instead of assigning it an implicit center.
                    result.Results.Clear();
                    result.Success = false;
                    result.FailureReason = "invalid_box_geometry";
                    return result;
                }

                int assigned = -1;
                // Bands are scanned in list order and the first hit wins, so overlapping bands
                // favour the earlier one. Intervals are half-open except for the last band in the
                // list, which also takes its bottom edge. With bands [0, 40) and [40, 80], a
                // center of 40 goes to the second band, and 80 still counts.
                for (int i = 0; i < bands.Count; i++)
                {
                    var band = bands[i];
                    if (band == null) continue;
                    bool inRange = i == bands.Count - 1
                        ? fragmentYCenter >= band.YMin && fragmentYCenter <= band.YMax
                        : fragmentYCenter >= band.YMin && fragmentYCenter < band.YMax;
                    if (inRange) { assigned = i; break; }
                }
                // A fragment whose center lies in no band is dropped without failing the batch.
                if (assigned < 0) continue;

                var band0 = bands[assigned];
                bool clippedByAdjacentRow = false;
                for (int i = 0; i < bands.Count; i++)
                {
                    if (i == assigned) continue;
                    var other = bands[i];
                    if (other == null) continue;
                    // Known crop bounds use an absolute tolerance. A fragment spanning y 38 to 52
                    // against a crop starting at 50 overlaps by 2 and is not clipped; against one
                    // starting at 49 it overlaps by 3 and is clipped. Crop bounds of 0 and 0 fall
                    // through to the relative test below.
                    if (other.CropBottom > other.CropTop)
                    {
                        double overlap = Math.Min(yMax, other.CropBottom) - Math.Max(yMin, other.CropTop);
                        if (overlap > 2)
                        {
                            clippedByAdjacentRow = true;
                            result.UnsafeRowIds.Add(other.CandidateId);
                        }
                    }
                    else
                    {
                        double overlap = Math.Min(yMax, other.YMax) - Math.Max(yMin, other.YMin);
                        double fragHeight = yMax - yMin;
                        // The fallback needs more than 35 percent of the fragment height, so a
                        // 20-unit fragment is clipped only when it overlaps the other band by more
                        // than 7. A zero-height fragment never is.
                        if (fragHeight > 0 && overlap > fragHeight * 0.35)
                        {
                            clippedByAdjacentRow = true;
                            result.UnsafeRowIds.Add(other.CandidateId);
                        }
                    }
                }
                if (clippedByAdjacentRow)
                {
                    // Any batch evidence intersecting an adjacent candidate
                    // taints that candidate too. The fragment is never accepted
                    // for the target row, so one clipped glyph cannot contribute
                    // to an AutoAccept result.
                    result.UnsafeRowIds.Add(band0.CandidateId);
                    continue;
                }

                List<Tuple<double, string, double>> rowItems;
                // A band with an empty id has no bucket, so fragments attributed to it are
                // dropped. Rows sort by the box's smallest x, while Parse uses the first point's
                // x.
                if (buckets.TryGetValue(band0.CandidateId, out rowItems))
                    rowItems.Add(Tuple.Create(xMin, txt, score));
            }

            // Build per-row results.
            foreach (var band in bands)
            {
                if (band == null || string.IsNullOrEmpty(band.CandidateId)) continue;
                // An unsafe row is left out entirely, even if its other fragments were clean.
                if (result.UnsafeRowIds.Contains(band.CandidateId)) continue;
                List<Tuple<double, string, double>> rowItems;
                if (!buckets.TryGetValue(band.CandidateId, out rowItems) || rowItems.Count == 0) continue;

                rowItems.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                var sb = new StringBuilder();
                double minConf = double.MaxValue;
                foreach (var e in rowItems)
                {
                    sb.Append(e.Item2);
                    if (e.Item3 < minConf) minConf = e.Item3;
                }

                string normalized = NormalizeCadText(sb.ToString());
                if (string.IsNullOrWhiteSpace(normalized)) continue;

                // As in Parse, the lowest fragment score becomes the row's confidence.
                double rowConf = minConf;
                var rowResult = new TianzhengRecognitionResult
                {
                    GroupId = band.CandidateId,
                    Engine = EngineName,
                    Text = normalized,
                    Confidence = rowConf,
                };

                if (rowConf >= SafeAutoAcceptConfidence)
                    rowResult.Status = TianzhengRecognitionStatus.AutoAccept;
                else if (rowConf >= ReviewMinConfidence)
                    rowResult.Status = TianzhengRecognitionStatus.Review;
                else
                {
                    rowResult.Status = TianzhengRecognitionStatus.Reject;
                    rowResult.Text = string.Empty;
                }

                result.Results[band.CandidateId] = rowResult;
            }
            result.Success = true;
            return result;
        }
        catch (Exception exception)
        {
            // Only Results is cleared on failure; UnsafeRowIds keeps the ids added before it.
            result.Results.Clear();
            result.Success = false;
            result.FailureReason = "exception:" + exception.Message;
            return result;
        }
    }

    /// <summary>
    /// Extracts the geometry (min/max on both axes plus the mean vertical
    /// coordinate of all points) from a RapidOCR box array. Returns false if
    /// the box is missing, has fewer than four points, a point is malformed,
    /// or any coordinate is NaN/Infinity.
    /// </summary>
    private static bool TryExtractBoxGeometry(
        object boxObj,
        out double xMin, out double xMax, out double yMin, out double yMax, out double yCenter)
    {
        // Minimums start at MaxValue and maximums at MinValue, so the first point sets both.
        xMin = double.MaxValue; xMax = double.MinValue;
        yMin = double.MaxValue; yMax = double.MinValue;
        yCenter = 0.0;

        var arr = boxObj as ArrayList;
        // Fewer than four points fails; more are accepted and all take part.
        if (arr == null || arr.Count < 4)
            return false;

        double sumY = 0.0;
        int pointCount = 0;
        for (int i = 0; i < arr.Count; i++)
        {
            double x, y;
            if (!TryExtractPoint(arr[i], out x, out y)) return false;
            if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y))
                return false;
            if (x < xMin) xMin = x;
            if (x > xMax) xMax = x;
            if (y < yMin) yMin = y;
            if (y > yMax) yMax = y;
            sumY += y;
            pointCount++;
        }

        if (pointCount == 0) return false;
        // The center is the mean of all point ys, not the midpoint of the extremes: ys 10, 10, 30
        // and 50 give 25, not 30.
        yCenter = sumY / pointCount;
        return true;
    }

    private static bool TryExtractPoint(object ptObj, out double x, out double y)
    {
        x = 0.0; y = 0.0;
        var p = ptObj as ArrayList;
        if (p != null && p.Count >= 2)
        {
            x = Convert.ToDouble(p[0]);
            y = Convert.ToDouble(p[1]);
            return true;
        }
        var parr = ptObj as object[];
        if (parr != null && parr.Length >= 2)
        {
            x = Convert.ToDouble(parr[0]);
            y = Convert.ToDouble(parr[1]);
            return true;
        }
        return false;
    }

    public static string NormalizeCadText(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        string cleaned = raw.Trim();
        // Drops a comma between digits when exactly three digits and a word boundary follow.
        // "1,200" and "1,234,567" lose their commas, while "12,34", "1,2345" and "3,600mm" keep
        // theirs, since a letter after the digits is no word boundary.
        cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"(?<=\d),(?=\d{3}\b)", string.Empty);
        return cleaned;
    }
}

/// <summary>
/// A candidate's row band in a stacked batch image. YMin/YMax attribute
/// recognized fragments to the candidate; CropTop/CropBottom give the
/// candidate's crop bounds in the same coordinate space (both 0 when unknown).
/// </summary>
public sealed class RapidOcrRowBand
{
    /// <summary>
    /// The constructor trims the id, but setting the property directly does not. Ids are matched
    /// ignoring case.
    /// </summary>
    public string CandidateId { get; set; }
    /// <summary>Outer top/bottom used to attribute recognized fragments to a row in the batch image.</summary>
    public double YMin { get; set; }
    public double YMax { get; set; }
    /// <summary>Candidate crop bounds in the same coordinate space, for overlap-with-adjacent-row detection.</summary>
    public double CropTop { get; set; }
    public double CropBottom { get; set; }

    public RapidOcrRowBand() { CandidateId = string.Empty; }

    /// <summary>
    /// Leaving cropTop and cropBottom at 0 marks the crop as unknown, which switches adjacent-row
    /// checks to the 35 percent band-overlap test.
    /// </summary>
    public RapidOcrRowBand(string candidateId, double yMin, double yMax, double cropTop = 0, double cropBottom = 0)
    {
        CandidateId = string.IsNullOrWhiteSpace(candidateId) ? string.Empty : candidateId.Trim();
        YMin = yMin;
        YMax = yMax;
        CropTop = cropTop;
        CropBottom = cropBottom;
    }
}

/// <summary>
/// Success starts false and FailureReason null. An all-blank batch returns Success true with no
/// results.
/// </summary>
public sealed class MultiRowParseResult
{
    /// <summary>
    /// False when the response itself could not be trusted (malformed JSON,
    /// unexpected type, missing/invalid score). Individual rows can still be
    /// absent from <see cref="Results"/> without failing the whole batch.
    /// </summary>
    public bool Success { get; set; }
    public string FailureReason { get; set; }

    /// <summary>Row id -> consolidated text/confidence; rows with no attributed fragments are simply absent.</summary>
    public Dictionary<string, TianzhengRecognitionResult> Results { get; } =
        new Dictionary<string, TianzhengRecognitionResult>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Candidates whose batch fragments overlap adjacent row crops. Their
    /// batch text cannot be trusted, so they are left out of the results.
    /// </summary>
    public HashSet<string> UnsafeRowIds { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
