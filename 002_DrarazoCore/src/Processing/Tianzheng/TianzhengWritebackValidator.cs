/*
 * Checks a writeback plan before anything reaches the drawing, and collects every problem instead
 * of stopping at the first. It checks the plan id, that the plan belongs to the current drawing,
 * and for each item its id uniqueness, confidence range, finite geometry and stroke-handle format.
 * Errors block execution and warnings do not. IsValid and CanExecute are both set at the end from
 * whether any error was recorded. The low-confidence warning uses
 * TianzhengLayerPolicy.IsLowConfidence, the same test that turns the text red.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Drarazo.Core.Models.Tianzheng;

namespace Drarazo.Core.Processing.Tianzheng {
    /// <summary>
    /// 天正学习服务：写回前计划校验器
    /// 遵循 Fail-Closed 原则：任何丢失、重复、无效句柄或坐标异常均直接拒绝计划，绝不尝试盲写入 CAD。
    /// </summary>
    public static class TianzhengWritebackValidator
    {
        /// <summary>
        /// The whole string must be 1 to 16 hex digits, so a "0x" prefix or surrounding spaces are
        /// rejected.
        /// </summary>
        private static readonly Regex HexHandleRegex = new Regex("^[0-9a-fA-F]{1,16}$", RegexOptions.Compiled);

        /// <summary>对传入写回计划执行安全性、数据完整性与边界校验</summary>
        public static TianzhengValidationResult Validate(TianzhengWritebackPlan plan, string currentDrawingId)
        {
            var result = new TianzhengValidationResult();

            // 1. 顶层计划对象安全
            if (plan == null)
            {
                // A null plan returns at once, because none of the later checks could read it.
                result.Errors.Add("写回计划对象不能为 null");
                result.IsValid = false;
                result.CanExecute = false;
                return result;
            }

            if (string.IsNullOrWhiteSpace(plan.PlanId))
            {
                result.Errors.Add("写回计划 PlanId 不能为空");
            }

            // 2. 图纸 ID 匹配：防止将 A 图纸的计划写入 B 图纸 (Fail-closed)
            if (string.IsNullOrWhiteSpace(currentDrawingId))
            {
                result.Errors.Add("当前图纸 DrawingId 无效，无法执行安全写回 (Fail-closed)");
            }
            else if (!string.IsNullOrWhiteSpace(plan.DrawingId) && !string.Equals(plan.DrawingId, currentDrawingId, StringComparison.OrdinalIgnoreCase))
            {
                // This is reached only when the plan names a drawing: a blank plan DrawingId is
                // not compared at all, and ids that differ only in letter case count as the same.
                result.Errors.Add($"写回计划关联图纸 [{plan.DrawingId}] 与当前宿主图纸 [{currentDrawingId}] 不一致，拒绝执行");
            }

            // 3. 验证条目列表与数据结构
            if (plan.Items == null || plan.Items.Count == 0)
            {
                result.Errors.Add("写回计划包含 0 个待处理候选条目");
            }
            else
            {
                // CandidateIds are compared ignoring case, so "AB" and "ab" count as duplicates.
                var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var validTextCount = 0;

                for (var i = 0; i < plan.Items.Count; i++)
                {
                    var item = plan.Items[i];
                    // Item numbers in the messages are 1-based.
                    var itemPrefix = $"候选条目 #{i + 1}";

                    if (item == null)
                    {
                        result.Errors.Add($"{itemPrefix} 不能为 null");
                        // A null item skips every further check and is not counted in
                        // validTextCount.
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(item.CandidateId))
                    {
                        result.Errors.Add($"{itemPrefix} 缺失 CandidateId");
                    }
                    else
                    {
                        if (seenIds.Contains(item.CandidateId))
                        {
                            result.Errors.Add($"{itemPrefix} CandidateId [{item.CandidateId}] 重复");
                        }
                        // Every repeat after the first occurrence adds its own error, so a third
                        // copy is reported again.
                        seenIds.Add(item.CandidateId);
                    }

                    // 确认文本为空的条目仅告警并跳过
                    if (string.IsNullOrWhiteSpace(item.ConfirmedText))
                    {
                        result.Warnings.Add($"{itemPrefix} [{item.CandidateId}] 确认文本为空，写回时将自动忽略");
                        // Blank-text items produce only a warning. They leave before the
                        // confidence, geometry and handle checks, so bad coordinates on them are
                        // never reported, and they are not counted.
                        continue;
                    }

                    // 置信度为 Nullable，未知值不做检查；
                    // 仅当值真实存在时才执行 NaN/Infinity/范围检查（fail-closed）。
                    if (item.Confidence.HasValue)
                    {
                        var conf = item.Confidence.Value;
                        // The range check runs before the low-confidence test, so only values in
                        // [0, 1] can warn. For example, 0.6 warns and shows as 60%, while 1.2 is
                        // an error.
                        if (double.IsNaN(conf) || double.IsInfinity(conf) || conf < 0.0 || conf > 1.0)
                        {
                            result.Errors.Add($"{itemPrefix} [{item.CandidateId}] 置信度必须是 0 到 1 之间的有限数值");
                        }
                        else if (TianzhengLayerPolicy.IsLowConfidence(item.Confidence))
                        {
                            // 低置信度：允许执行，但会写入 1 号红色占位，并在 UI 中明示
                            result.Warnings.Add($"{itemPrefix} [{item.CandidateId}] 置信度 {conf:P0} 低于 85%，写回文字将标为 1 号红");
                        }
                    }

                    // WCS 坐标校验
                    if (double.IsNaN(item.CenterX) || double.IsInfinity(item.CenterX) ||
                        double.IsNaN(item.CenterY) || double.IsInfinity(item.CenterY))
                    {
                        result.Errors.Add($"{itemPrefix} [{item.CandidateId}] WCS 中心坐标非有限数值");
                    }

                    // A zero width or height is an error here, whereas GetOrientedBoxCorners would
                    // quietly raise it to 0.05.
                    if (double.IsNaN(item.Width) || double.IsInfinity(item.Width) || item.Width <= 0.0 ||
                        double.IsNaN(item.Height) || double.IsInfinity(item.Height) || item.Height <= 0.0)
                    {
                        result.Errors.Add($"{itemPrefix} [{item.CandidateId}] 尺寸非正数 (W={item.Width}, H={item.Height})");
                    }

                    // 句柄校验：如果缺少原始几何笔画句柄，写入时将无法移动/删除原线条
                    if (item.StrokeHandles == null || item.StrokeHandles.Count == 0)
                    {
                        // Missing handles only warn, so the plan can still run and will create
                        // text without moving the original strokes.
                        result.Warnings.Add($"{itemPrefix} [{item.CandidateId}] 缺失原始笔画句柄，写回将仅创建新文字而无法移动/清理原线条");
                    }
                    else
                    {
                        foreach (var h in item.StrokeHandles)
                        {
                            // Each bad handle is reported separately, and a null entry shows as
                            // empty brackets.
                            if (string.IsNullOrWhiteSpace(h) || !HexHandleRegex.IsMatch(h))
                            {
                                result.Errors.Add($"{itemPrefix} [{item.CandidateId}] 包含非法 CAD 句柄格式 [{h}]");
                            }
                        }
                    }

                    // This counts every non-null item with non-blank text, whether or not earlier
                    // checks added errors for it.
                    validTextCount++;
                }

                // For example, a plan whose two items both have blank text gets two warnings plus
                // this error, and is rejected.
                if (validTextCount == 0)
                {
                    result.Errors.Add("计划中所有候选条目的确认文本均为空，无任何可写回内容");
                }
            }

            result.IsValid = result.Errors.Count == 0;
            // CanExecute always mirrors IsValid, so warnings alone never block execution.
            result.CanExecute = result.IsValid;

            return result;
        }
    }
}
