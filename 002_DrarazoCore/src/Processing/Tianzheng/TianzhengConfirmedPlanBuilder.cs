using System;
using System.Collections.Generic;
using Drarazo.Core.Models.Tianzheng;

namespace Drarazo.Core.Processing.Tianzheng;

/// <summary>
/// Assembles the final write-back plan from user-confirmed texts.
/// </summary>
public static class TianzhengConfirmedPlanBuilder
{
    /// <summary>
    /// Picks the enabled items, stamps each with its trimmed confirmed text, replaces the plan's
    /// items and backup settings, then validates. The plan and the picked items change in place
    /// before validation, so a false return still leaves them modified.
    /// </summary>
    public static bool TryConfirm(
        TianzhengWritebackPlan plan,
        IList<TianzhengWritebackItem> sourceItems,
        IList<bool> selected,
        IList<string> texts,
        string backupLayerName,
        TianzhengBackupMode backupMode,
        out string error)
    {
        error = null;
        if (plan == null)
        {
            error = "写回计划为空";
            return false;
        }

        var picked = new List<TianzhengWritebackItem>();
        // A null source list counts as empty and fails with the "at least one item" error rather
        // than throwing.
        var count = sourceItems == null ? 0 : sourceItems.Count;
        for (int i = 0; i < count; i++)
        {
            // Only an explicit false deselects. A null selection list, or one shorter than the
            // items, leaves the remaining items enabled.
            if (selected != null && i < selected.Count && !selected[i])
                continue;

            var item = sourceItems[i];
            // Null entries are skipped whether or not they are selected.
            if (item == null) continue;

            // A missing or null text gives an empty confirmed text, but the item is still picked.
            // Any earlier ConfirmedText, such as one set from OCR, is overwritten.
            item.ConfirmedText = texts != null && i < texts.Count && texts[i] != null
                ? texts[i].Trim()
                : string.Empty;
            picked.Add(item);
        }

        if (picked.Count == 0)
        {
            error = "请至少启用一个待置换的有效文本条目。";
            return false;
        }

        // Items keep their source order. Indexes into selected and texts follow the source list,
        // not this one.
        plan.Items = picked;
        // The fallback is the name the plan constructor assigns, so a blank input and an untouched
        // plan end up on the same layer.
        plan.BackupLayerName = string.IsNullOrWhiteSpace(backupLayerName)
            ? "DRARAZO_TZ_BACKUP"
            : backupLayerName.Trim();
        plan.BackupMode = backupMode;

        // Validation runs after items and backup settings are replaced, so it sees exactly what
        // will be written.
        var validation = TianzhengWritebackValidator.Validate(plan, plan.DrawingId);
        if (!validation.IsValid)
        {
            error = "写回计划校验未通过: " + string.Join("; ", validation.Errors);
            return false;
        }

        return true;
    }
}

/// <summary>
/// Applies RapidOCR results back onto writeback items with a conservative
/// confidence gate: an invalid score never enables an item for automatic
/// acceptance, and a rejected result clears the item's confirmed text.
/// </summary>
public static class TianzhengRecognitionApplier
{
    /// <summary>
    /// Kept equal to RapidOcrProtocolParser.SafeAutoAcceptConfidence. ResolveStatus takes the
    /// stricter of a result's own status and the one derived here. Raising this value therefore
    /// also demotes results the parser marked AutoAccept, while lowering it promotes no result that
    /// carries a parser status.
    /// </summary>
    public const double AutoAcceptMinConfidence = 0.995;
    /// <summary>
    /// With a floor of 0.0, every valid score reaches at least Review. Reject comes only from blank
    /// text or an invalid score.
    /// </summary>
    public const double ReviewMinConfidence = 0.0;

    /// <summary>
    /// Backwards-compatible entry point: returns only the applied count.
    /// Callers that need to abort on duplicate candidate ids
    /// should call <see cref="TryApply"/> instead.
    /// </summary>
    public static int Apply(
        IList<TianzhengWritebackItem> items,
        IList<TianzhengRecognitionResult> results)
    {
        // A duplicate-id error and "nothing matched" both return 0 here.
        int applied;
        string error;
        if (!TryApply(items, results, out applied, out error))
            return 0;
        return applied;
    }

    /// <summary>
    /// Validates and applies results one-to-one by CandidateId. A duplicate
    /// candidate id or result group id (also when differing only by case) is
    /// treated as an error; results without a matching item are ignored.
    /// </summary>
    public static bool TryApply(
        IList<TianzhengWritebackItem> items,
        IList<TianzhengRecognitionResult> results,
        out int applied,
        out string error)
    {
        applied = 0;
        error = string.Empty;
        // Empty input is a success with nothing applied.
        if (items == null || items.Count == 0 || results == null || results.Count == 0)
            return true;

        // Both id sets are checked before any item is touched, so a duplicate error leaves every
        // item unchanged. Ids are trimmed and compared ignoring case, so "A1" and " a1" collide.
        // Blank ids are skipped and never count as duplicates.
        var itemIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (item == null || string.IsNullOrWhiteSpace(item.CandidateId)) continue;
            var key = item.CandidateId.Trim();
            if (!itemIds.Add(key))
            {
                error = "候选 CandidateId 重复或仅大小写不同: " + key;
                return false;
            }
        }

        var resultById = new Dictionary<string, TianzhengRecognitionResult>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < results.Count; i++)
        {
            var r = results[i];
            if (r == null || string.IsNullOrWhiteSpace(r.GroupId)) continue;
            var key = r.GroupId.Trim();
            if (resultById.ContainsKey(key))
            {
                error = "识别结果 GroupId 重复或仅大小写不同: " + key;
                return false;
            }

            resultById.Add(key, r);
        }

        // Ids are unique by now, so each item and each result is applied at most once.
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (item == null || string.IsNullOrWhiteSpace(item.CandidateId)) continue;

            TianzhengRecognitionResult r;
            if (!resultById.TryGetValue(item.CandidateId.Trim(), out r) || r == null) continue;

            ApplyOne(item, r);
            applied++;
        }

        return true;
    }

    /// <summary>
    /// The range is closed: 0.0 and 1.0 are valid, while null, NaN and infinities are not.
    /// </summary>
    public static bool IsValidConfidence(double? confidence)
    {
        if (!confidence.HasValue) return false;
        double c = confidence.Value;
        return !double.IsNaN(c) && !double.IsInfinity(c) && c >= 0.0 && c <= 1.0;
    }

    /// <summary>
    /// Resolves the effective status for a result. A missing score yields at
    /// most Review, a malformed one Reject, and an explicit caller-provided
    /// Status can only make the confidence-derived status stricter.
    /// </summary>
    public static TianzhengRecognitionStatus ResolveStatus(TianzhengRecognitionResult result)
    {
        if (result == null) return TianzhengRecognitionStatus.Reject;

        var derived = DeriveStatus(result);
        if (!result.Status.HasValue) return derived;
        // For example, a caller AutoAccept with confidence 0.99 resolves to Review, and a caller
        // Review with 0.999 stays Review.
        return Stricter(result.Status.Value, derived);
    }

    /// <summary>
    /// Default selection state for a recognized item. Only AutoAccept results
    /// stay selected; anything lower needs manual review first. A missing
    /// status defaults to selected.
    /// </summary>
    public static bool DefaultSelected(TianzhengRecognitionStatus? status)
    {
        if (!status.HasValue) return true;
        return status.Value == TianzhengRecognitionStatus.AutoAccept;
    }

    /// <summary>
    /// Order matters here. Blank text rejects before the score is read, and a missing score caps at
    /// Review. AutoAccept therefore needs non-blank text and a valid score of at least 0.995.
    /// </summary>
    private static TianzhengRecognitionStatus DeriveStatus(TianzhengRecognitionResult result)
    {
        string text = (result.Text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(text))
            return TianzhengRecognitionStatus.Reject;

        if (!result.Confidence.HasValue)
            return TianzhengRecognitionStatus.Review;

        if (!IsValidConfidence(result.Confidence))
            return TianzhengRecognitionStatus.Reject;

        double c = result.Confidence.Value;
        if (c >= AutoAcceptMinConfidence)
            return TianzhengRecognitionStatus.AutoAccept;
        if (c >= ReviewMinConfidence)
            return TianzhengRecognitionStatus.Review;
        return TianzhengRecognitionStatus.Reject;
    }

    private static TianzhengRecognitionStatus Stricter(TianzhengRecognitionStatus a, TianzhengRecognitionStatus b)
    {
        // On equal rank the first argument, the caller's status, is returned.
        return Rank(a) <= Rank(b) ? a : b;
    }

    /// <summary>
    /// Any status other than AutoAccept or Review ranks lowest, so Stricter always prefers it.
    /// </summary>
    private static int Rank(TianzhengRecognitionStatus status)
    {
        switch (status)
        {
            case TianzhengRecognitionStatus.AutoAccept: return 2;
            case TianzhengRecognitionStatus.Review: return 1;
            default: return 0;
        }
    }

    private static void ApplyOne(TianzhengWritebackItem item, TianzhengRecognitionResult result)
    {
        var resolved = ResolveStatus(result);

        item.RecognitionStatus = resolved;
        // A null Confidence on the item may mean the score was missing or out of range; the two
        // cases are not told apart.
        item.Confidence = IsValidConfidence(result.Confidence) ? result.Confidence : (double?)null;
        // A blank engine keeps the item's previous engine instead of clearing it.
        item.RecognitionEngine = string.IsNullOrWhiteSpace(result.Engine)
            ? item.RecognitionEngine
            : result.Engine.Trim();
        // The raw text is stored untrimmed, also for rejected results.
        item.RawOcrText = result.Text ?? string.Empty;

        // Rejecting clears any earlier confirmed text, so a rejected item never keeps a value from
        // a previous pass.
        if (resolved == TianzhengRecognitionStatus.Reject)
        {
            item.ConfirmedText = string.Empty;
            return;
        }

        item.ConfirmedText = (result.Text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(item.ConfirmedText))
        {
            item.RecognitionStatus = TianzhengRecognitionStatus.Reject;
        }
    }
}
