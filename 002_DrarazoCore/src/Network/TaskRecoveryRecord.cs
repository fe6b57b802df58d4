/*
 * Holds one record as plain settable properties with no logic, so each string and the id list
 * start as null and the counts as zero; nothing checks the values a caller sets.
 */
using System.Collections.Generic;

namespace Drarazo.Core.Network
{
    /// <summary>
    /// 本地任务恢复日志中的一条记录：请求前保存的任务、服务端任务号与 CAD 写回回执。
    /// 时间为 ISO 8601（"o"）格式的 UTC 字符串。
    /// </summary>
    public class TaskRecoveryRecord
    {
        public string IdempotencyKey { get; set; }
        public string TaskType { get; set; }
        public string QuoteId { get; set; }
        public string JobId { get; set; }
        public string AccountId { get; set; }
        public string DrawingFingerprint { get; set; }
        public string Status { get; set; }
        public int ItemCount { get; set; }
        public int QuotedPoints { get; set; }
        public string CommitReceiptId { get; set; }
        /// <summary>
        /// Nullable, unlike ItemCount and QuotedPoints, so a value that was never set stays
        /// distinct from zero.
        /// </summary>
        public int? AppliedItemCount { get; set; }
        public List<string> CommitAppliedItemIds { get; set; }
        public string CommitDrawingFingerprint { get; set; }
        public string CreatedAtUtc { get; set; }
        public string UpdatedAtUtc { get; set; }
    }
}
