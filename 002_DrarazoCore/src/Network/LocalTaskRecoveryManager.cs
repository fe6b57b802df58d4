/*
 * Keeps a JSON list of task recovery records in a file, by default under the user's roaming
 * AppData, so that cloud tasks in progress can be traced after a crash. Every operation reads the
 * whole file through LoadAll, changes the list in memory and writes it back through TrySaveAll by
 * way of a temporary file, all under one static lock. The intended order is RecordPending before a
 * request, RecordJobId once the server returns a job id, RecordCommitReceipt before confirming a
 * write-back, then UpdateStatus or TryRemove. LoadAll sets _legacySensitiveValuesCleared.
 * RecordPending, RecordJobId, RecordCommitReceipt and TryRemove check it and refuse to write when
 * the file could not be read or cleaned, which leaves the existing file in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
using System.Linq;

namespace Drarazo.Core.Network
{
    /// <summary>
    /// Manages a local JSON file to store translation task recovery information.
    /// Acts as a safety net if the CAD plugin crashes before receiving the jobId.
    /// </summary>
    public class LocalTaskRecoveryManager
    {
        private readonly string _storagePath;

        public string StoragePath => _storagePath;

        /// <summary>
        /// Reflects the outcome of the most recent LoadAll; it starts true before any load.
        /// </summary>
        public bool LegacySensitiveValuesCleared
        {
            get { lock (_syncLock) return _legacySensitiveValuesCleared; }
        }

        /// <summary>
        /// Static, so every instance serializes against the others even when they use different
        /// paths; C# locks are reentrant, which lets locked methods call LoadAll and TrySaveAll.
        /// </summary>
        private static readonly object _syncLock = new object();
        /// <summary>
        /// 33554432 is 32 × 1024 × 1024, raising the serializer's JSON length limit to 32 Mi
        /// characters.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 33554432 };
        private bool _legacySensitiveValuesCleared = true;

        /// <summary>
        /// A null or empty custom path falls back to the default file.
        /// </summary>
        public LocalTaskRecoveryManager(string customStoragePath = null)
        {
            if (!string.IsNullOrEmpty(customStoragePath))
            {
                _storagePath = customStoragePath;
            }
            else
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string dir = Path.Combine(appData, "Drarazo");
                _storagePath = Path.Combine(dir, "task_recovery.json");
            }
        }

        /// <summary>
        /// Missing file gives an empty list and true. An empty or non-list file, a null record, a
        /// blank key, or a repeated key or job id (case-insensitive) is caught, so the result is an
        /// empty list and false while the file stays untouched. Records that still hold AccountId
        /// are cleared and rewritten.
        /// </summary>
        public List<TaskRecoveryRecord> LoadAll()
        {
            lock (_syncLock)
            {
                try
                {
                    if (!File.Exists(_storagePath))
                    {
                        _legacySensitiveValuesCleared = true;
                        return new List<TaskRecoveryRecord>();
                    }
                    string json = File.ReadAllText(_storagePath, System.Text.Encoding.UTF8);
                    // An empty or whitespace file is treated as damaged rather than new, so no
                    // caller overwrites it as if it held nothing.
                    if (string.IsNullOrEmpty(json) || json.Trim().Length == 0)
                        throw new InvalidDataException("现有任务恢复记录为空，不能当作新文件覆盖。");
                    List<TaskRecoveryRecord> list = _json.Deserialize<List<TaskRecoveryRecord>>(json);
                    if (list == null)
                        throw new InvalidDataException("现有任务恢复记录不是有效列表。");
                    bool cleanedLegacyBearer = false;
                    var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var jobs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (TaskRecoveryRecord r in list) {
                        if (r == null || string.IsNullOrWhiteSpace(r.IdempotencyKey)) throw new InvalidDataException("现有任务恢复记录含无效任务项。");
                        // Job ids need only be unique when set, so many records may still lack
                        // one.
                        if (!keys.Add(r.IdempotencyKey) || (!string.IsNullOrWhiteSpace(r.JobId) && !jobs.Add(r.JobId)))
                            throw new InvalidDataException("现有任务恢复记录含重复的幂等编号或服务端任务号。");
                        if (!string.IsNullOrEmpty(r.AccountId)) { r.AccountId = null; cleanedLegacyBearer = true; }
                    }
                    // Nothing is saved unless an AccountId was cleared; when one was, the flag is
                    // true only if that rewrite succeeded.
                    _legacySensitiveValuesCleared = !cleanedLegacyBearer || TrySaveAll(list);
                    return list;
                }
                catch
                {
                    // Callers that write must check the flag first, because saving this empty list
                    // would replace every stored record.
                    _legacySensitiveValuesCleared = false;
                    return new List<TaskRecoveryRecord>();
                }
            }
        }

        /// <summary>
        /// Same as TrySaveAll but drops the success result.
        /// </summary>
        public void SaveAll(List<TaskRecoveryRecord> records)
        {
            TrySaveAll(records);
        }

        /// <summary>
        /// A null list is saved as an empty JSON array. The directory is created if needed, and any
        /// failure returns false after the temporary file is deleted.
        /// </summary>
        public bool TrySaveAll(List<TaskRecoveryRecord> records)
        {
            lock (_syncLock)
            {
                string tempPath = null;
                try
                {
                    string dir = Path.GetDirectoryName(_storagePath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    string json = _json.Serialize(records ?? new List<TaskRecoveryRecord>());
                    tempPath = _storagePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    File.WriteAllText(tempPath, json, System.Text.Encoding.UTF8);
                    // File.Replace swaps in the new content when a file already exists; on the
                    // first save the temporary file is simply moved into place.
                    if (File.Exists(_storagePath)) File.Replace(tempPath, _storagePath, null);
                    else File.Move(tempPath, _storagePath);
                    return true;
                }
                catch
                {
                    if (!string.IsNullOrEmpty(tempPath)) { try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { } }
                    return false;
                }
            }
        }

        /// <summary>
        /// Must succeed before the cloud request is sent: every failure throws, so the caller never
        /// starts a task without a saved record. The idempotency key is matched case-insensitively,
        /// and a new record starts as "pending" with task type "translation" when none is given.
        /// </summary>
        public TaskRecoveryRecord RecordPending(
            string taskType,
            string quoteId,
            string idempotencyKey,
            string drawingFingerprint,
            string accountId = null,
            int itemCount = 0,
            int quotedPoints = 0)
        {
            if (string.IsNullOrWhiteSpace(idempotencyKey))
                throw new ArgumentNullException(nameof(idempotencyKey));

            lock (_syncLock)
            {
                List<TaskRecoveryRecord> list = LoadAll();
                if (!_legacySensitiveValuesCleared)
                    throw new IOException("本地任务恢复记录无法安全读取；原文件已保留，未发起云端任务。");
                TaskRecoveryRecord existing = list.Find(r =>
                    r != null && string.Equals(r.IdempotencyKey, idempotencyKey, StringComparison.OrdinalIgnoreCase));
                string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

                if (existing == null)
                {
                    existing = new TaskRecoveryRecord
                    {
                        IdempotencyKey = idempotencyKey,
                        TaskType = taskType ?? "translation",
                        QuoteId = quoteId,
                        AccountId = null,
                        DrawingFingerprint = drawingFingerprint,
                        Status = "pending",
                        ItemCount = itemCount,
                        QuotedPoints = quotedPoints,
                        CreatedAtUtc = now,
                        UpdatedAtUtc = now
                    };
                    list.Add(existing);
                }
                else
                {
                    // Any value already stored must match the new one ordinally, so a null
                    // argument conflicts with a stored value. Item counts are compared only when
                    // both are positive: stored 12 with new 0 passes and keeps 12, while new 13
                    // throws.
                    if ((!string.IsNullOrEmpty(existing.TaskType) && !string.Equals(existing.TaskType, taskType, StringComparison.Ordinal))
                        || (!string.IsNullOrEmpty(existing.QuoteId) && !string.Equals(existing.QuoteId, quoteId, StringComparison.Ordinal))
                        || (!string.IsNullOrEmpty(existing.DrawingFingerprint) && !string.Equals(existing.DrawingFingerprint, drawingFingerprint, StringComparison.Ordinal))
                        || (existing.ItemCount > 0 && itemCount > 0 && existing.ItemCount != itemCount))
                    {
                        throw new InvalidOperationException("同一任务编号已绑定其他报价、图纸或条目数；原恢复记录未覆盖，未发起云端任务。");
                    }
                    // Null arguments and zero counts or points keep the stored values; AccountId
                    // is always cleared.
                    existing.TaskType = taskType ?? existing.TaskType;
                    existing.QuoteId = quoteId ?? existing.QuoteId;
                    existing.AccountId = null;
                    existing.DrawingFingerprint = drawingFingerprint ?? existing.DrawingFingerprint;
                    existing.ItemCount = itemCount > 0 ? itemCount : existing.ItemCount;
                    existing.QuotedPoints = quotedPoints > 0 ? quotedPoints : existing.QuotedPoints;
                    existing.UpdatedAtUtc = now;
                }

                if (!TrySaveAll(list))
                    throw new IOException("本地任务恢复记录保存失败，未发起云端任务。请检查当前 Windows 用户配置目录权限。");
                return existing;
            }
        }

        /// <summary>
        /// Binds the server job id to the record saved by RecordPending. Repeating the same job id
        /// is accepted, but a missing record, a different job id (ordinal) or a job id already held
        /// by another record (case-insensitive) throws. Status changes only when a non-empty one is
        /// given.
        /// </summary>
        public void RecordJobId(string idempotencyKey, string jobId, string status)
        {
            if (string.IsNullOrWhiteSpace(idempotencyKey) || string.IsNullOrWhiteSpace(jobId))
                throw new ArgumentException("任务编号与幂等编号不能为空。");
            lock (_syncLock)
            {
                List<TaskRecoveryRecord> list = LoadAll();
                if (!_legacySensitiveValuesCleared)
                    throw new IOException("本地任务恢复记录无法安全读取，服务端可能已接单；请勿重新提交。");
                TaskRecoveryRecord record = list.Find(r =>
                    r != null && string.Equals(r.IdempotencyKey, idempotencyKey, StringComparison.OrdinalIgnoreCase));
                if (record == null)
                    throw new IOException("找不到请求前保存的本地任务恢复记录，服务端可能已接单；请勿重新提交。");
                if (!string.IsNullOrEmpty(record.JobId) && !string.Equals(record.JobId, jobId, StringComparison.Ordinal))
                    throw new InvalidOperationException("同一幂等编号已绑定其他服务端任务；原恢复记录未覆盖，请勿重新提交。");
                if (list.Exists(r => !ReferenceEquals(r, record) && string.Equals(r.JobId, jobId, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("服务端任务号已绑定其他本地任务；原恢复记录未覆盖，请勿重新提交。");
                record.JobId = jobId;
                if (!string.IsNullOrEmpty(status)) record.Status = status;
                record.UpdatedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                if (!TrySaveAll(list))
                    throw new IOException("服务端任务号未能保存到本地恢复记录；服务端可能已接单，请勿重新提交。");
            }
        }

        /// <summary>
        /// Passes null item ids, so no per-item list is stored or compared.
        /// </summary>
        public TaskRecoveryRecord RecordCommitReceipt(string jobId, string clientCommitId,
            int appliedItemCount, string drawingFingerprint)
        {
            return RecordCommitReceipt(jobId, clientCommitId, appliedItemCount, drawingFingerprint, null);
        }

        /// <summary>
        /// Item ids must be at most 50,000 in number, each non-blank, at most 160 characters and
        /// unique (ordinal). They are sorted ordinally so input order doesn't matter. With ids
        /// ["b","a"] and appliedItemCount 1, sorting gives ["a","b"], and 2 &gt; 1 throws.
        /// </summary>
        public TaskRecoveryRecord RecordCommitReceipt(string jobId, string clientCommitId,
            int appliedItemCount, string drawingFingerprint, IList<string> appliedItemIds)
        {
            if (string.IsNullOrWhiteSpace(jobId)) throw new ArgumentNullException(nameof(jobId));
            if (string.IsNullOrWhiteSpace(drawingFingerprint)) throw new ArgumentException("写回图纸指纹不能为空", nameof(drawingFingerprint));
            if (appliedItemCount < 0) throw new ArgumentOutOfRangeException(nameof(appliedItemCount));
            List<string> normalized = null;
            if (appliedItemIds != null)
            {
                if (appliedItemIds.Count > 50000) throw new ArgumentException("逐项写回编号超过上限", nameof(appliedItemIds));
                normalized = new List<string>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (string item in appliedItemIds)
                {
                    if (string.IsNullOrWhiteSpace(item) || item.Length > 160 || !seen.Add(item))
                        throw new ArgumentException("实际写回条目编号无效或重复", nameof(appliedItemIds));
                    normalized.Add(item);
                }
                normalized.Sort(StringComparer.Ordinal);
                if (normalized.Count > appliedItemCount)
                    throw new ArgumentException("实际写回条目数不能超过 CAD 写回对象数", nameof(appliedItemIds));
            }
            lock (_syncLock)
            {
                var list = LoadAll();
                if (!_legacySensitiveValuesCleared)
                    throw new IOException("本地恢复记录无法安全读取或清理，未发送写回确认。");
                // When no record holds this job id, one is created under key "commit-recovery:"
                // plus the job id, so the receipt is kept even without a pending record.
                var record = list.Find(r => r != null && string.Equals(r.JobId, jobId, StringComparison.OrdinalIgnoreCase));
                string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                if (record == null)
                {
                    record = new TaskRecoveryRecord
                    {
                        IdempotencyKey = "commit-recovery:" + jobId,
                        JobId = jobId,
                        TaskType = "translation",
                        AccountId = null,
                        Status = "commit_pending",
                        CreatedAtUtc = now
                    };
                    list.Add(record);
                }
                // Once any receipt field exists, the stored receipt must be complete and match:
                // same count, same fingerprint and, when both sides have id lists, the same sorted
                // ids. A matching replay keeps the first receipt id and ignores the clientCommitId
                // passed in.
                if (!string.IsNullOrEmpty(record.CommitReceiptId) || record.AppliedItemCount.HasValue || record.CommitAppliedItemIds != null || !string.IsNullOrEmpty(record.CommitDrawingFingerprint))
                {
                    if (string.IsNullOrEmpty(record.CommitReceiptId) || !record.AppliedItemCount.HasValue || string.IsNullOrEmpty(record.CommitDrawingFingerprint))
                        throw new InvalidOperationException("该任务的本地写回回执字段不完整，已阻止覆盖或重放。");
                    if (record.AppliedItemCount.Value != appliedItemCount || !string.Equals(record.CommitDrawingFingerprint, drawingFingerprint, StringComparison.Ordinal))
                        throw new InvalidOperationException("该任务已有不同的本地写回回执，已阻止覆盖或重复确认。");
                    if (record.CommitAppliedItemIds != null && normalized != null && !record.CommitAppliedItemIds.SequenceEqual(normalized, StringComparer.Ordinal))
                        throw new InvalidOperationException("该任务已有不同的逐项写回回执，已阻止覆盖或重复确认。");
                }
                else
                {
                    // A blank clientCommitId is replaced by a new GUID in "D" format.
                    record.CommitReceiptId = string.IsNullOrWhiteSpace(clientCommitId) ? Guid.NewGuid().ToString("D") : clientCommitId;
                    record.AppliedItemCount = appliedItemCount;
                    record.CommitAppliedItemIds = normalized;
                    record.CommitDrawingFingerprint = drawingFingerprint;
                }
                // Status is reset to "commit_pending" and the job id is set on every call, replays
                // included.
                record.JobId = jobId;
                record.AccountId = null;
                record.Status = "commit_pending";
                record.UpdatedAtUtc = now;
                if (!TrySaveAll(list))
                    throw new IOException("本地写回回执保存失败，未向服务端发送确认。请检查当前 Windows 用户配置目录权限。");
                return record;
            }
        }

        /// <summary>
        /// Matches either the idempotency key or the job id. The load flag is not checked and the
        /// save result is ignored, and nothing happens when no record matches.
        /// </summary>
        public void UpdateStatus(string identifier, string status)
        {
            if (string.IsNullOrEmpty(identifier)) return;
            lock (_syncLock)
            {
                var list = LoadAll();
                var rec = list.Find(r => string.Equals(r.IdempotencyKey, identifier, StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(r.JobId, identifier, StringComparison.OrdinalIgnoreCase));
                if (rec != null)
                {
                    rec.Status = status;
                    rec.UpdatedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                    SaveAll(list);
                }
            }
        }

        public void Remove(string identifier)
        {
            TryRemove(identifier);
        }

        /// <summary>
        /// Returns false for an empty identifier or a failed load. Returns true when nothing
        /// matched, with no write, or when the save succeeded. Every record whose key or job id
        /// matches is removed.
        /// </summary>
        public bool TryRemove(string identifier)
        {
            if (string.IsNullOrEmpty(identifier)) return false;
            lock (_syncLock)
            {
                var list = LoadAll();
                if (!_legacySensitiveValuesCleared) return false;
                int removed = list.RemoveAll(r => string.Equals(r.IdempotencyKey, identifier, StringComparison.OrdinalIgnoreCase) ||
                                                  string.Equals(r.JobId, identifier, StringComparison.OrdinalIgnoreCase));
                return removed == 0 || TrySaveAll(list);
            }
        }

        /// <summary>
        /// Any status other than "committed" or "cancelled" (case-insensitive) counts as unsettled,
        /// including a null status.
        /// </summary>
        public List<TaskRecoveryRecord> GetUnsettledRecords()
        {
            lock (_syncLock)
            {
                var list = LoadAll();
                return list.FindAll(r => !string.Equals(r.Status, "committed", StringComparison.OrdinalIgnoreCase) &&
                                         !string.Equals(r.Status, "cancelled", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Selects records with a job id and a complete receipt, whatever their status.
        /// </summary>
        public List<TaskRecoveryRecord> GetPendingCommitReceipts()
        {
            lock (_syncLock)
            {
                return LoadAll().FindAll(r => r != null && !string.IsNullOrWhiteSpace(r.JobId)
                    && !string.IsNullOrWhiteSpace(r.CommitReceiptId) && r.AppliedItemCount.HasValue
                    && !string.IsNullOrWhiteSpace(r.CommitDrawingFingerprint));
            }
        }

        /// <summary>
        /// Returns the first record matching either the key or the job id; null for an empty
        /// identifier, for no match, or when the load failed and gave an empty list.
        /// </summary>
        public TaskRecoveryRecord Find(string identifier)
        {
            if (string.IsNullOrEmpty(identifier)) return null;
            lock (_syncLock)
            {
                var list = LoadAll();
                return list.Find(r => string.Equals(r.IdempotencyKey, identifier, StringComparison.OrdinalIgnoreCase) ||
                                      string.Equals(r.JobId, identifier, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
