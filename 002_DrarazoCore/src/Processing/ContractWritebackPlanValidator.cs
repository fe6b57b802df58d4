/*
 * Checks a writeback plan for consistency and collects string error and warning codes without
 * stopping at the first problem. Backup records are first indexed by operation id. Plan, manifest,
 * expected and target drawing ids are then cross-checked. Each operation is examined according to
 * its mode: executable modes are checked for targets, text, backup strategy pairing, merged
 * handles, destination layer, duplicate targets and a matching backup record, while Review and
 * Skip are only counted. Records naming no plan operation are reported as orphans, and IsValid and
 * CanExecute are derived from the collected errors and counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Drarazo.Core.Models.Contracts;

namespace Drarazo.Core.Processing
{
    /// <summary>
    /// <c>WritebackPlan</c> 的独立语义校验器。
    /// </summary>
    public static class ContractWritebackPlanValidator
    {
        /// <summary>
        /// 校验 <c>WritebackPlan</c> 的完整性、备份匹配、写回模式兼容性和目的地约束。
        /// </summary>
        /// <param name="plan">待校验的写回计划。</param>
        /// <param name="expectedDrawingId">调用方期望匹配的图纸 ID；为 null 或空时不做此项校验。</param>
        /// <returns>包含错误、警告、可执行性标志和操作计数的校验结果。</returns>
        public static ContractWritebackPlanValidationResult Validate(WritebackPlan plan, string expectedDrawingId = null)
        {
            ContractWritebackPlanValidationResult result = new ContractWritebackPlanValidationResult();
            // A null plan returns at once with both flags false, and no other check runs.
            if (plan == null)
            {
                result.Errors.Add("plan_null");
                result.IsValid = false;
                result.CanExecute = false;
                return result;
            }

            if (string.IsNullOrWhiteSpace(plan.PlanId))
            {
                result.Errors.Add("plan_id_missing");
            }

            if (plan.Operations == null)
            {
                result.Errors.Add("operations_null");
            }
            else
            {
                // TotalOperationCount is only set when the list exists; otherwise it keeps
                // whatever value the result started with.
                result.TotalOperationCount = plan.Operations.Count;
            }

            // Maps each operation id to every backup record that names it; later checks for an
            // operation read only the first record in its list.
            Dictionary<string, List<BackupRecord>> recordsByOp = new Dictionary<string, List<BackupRecord>>();
            if (plan.BackupManifest == null)
            {
                result.Errors.Add("backup_manifest_missing");
            }
            else if (plan.BackupManifest.Records == null)
            {
                result.Errors.Add("backup_records_null");
            }
            else
            {
                foreach (BackupRecord record in plan.BackupManifest.Records)
                {
                    // Null records and records with blank ids are reported and never enter the
                    // map, so the orphan pass at the end does not count them a second time.
                    if (record == null)
                    {
                        result.Errors.Add("backup_record_missing");
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(record.OperationId))
                    {
                        result.Errors.Add("backup_record_orphan");
                        continue;
                    }

                    List<BackupRecord> list;
                    if (!recordsByOp.TryGetValue(record.OperationId, out list))
                    {
                        list = new List<BackupRecord>();
                        recordsByOp[record.OperationId] = list;
                    }

                    list.Add(record);
                    // One error is added for each extra record beyond the first, so three records
                    // sharing an id give two duplicate errors.
                    if (list.Count > 1)
                    {
                        result.Errors.Add("backup_record_duplicate");
                    }
                }
            }

            // Plan and manifest ids are compared here with case, but later comparisons against the
            // expected id and target ids ignore case, so "dwg1" against "DWG1" fails only this
            // check.
            bool planDrawingIdMissing = string.IsNullOrWhiteSpace(plan.DrawingId);
            bool manifestDrawingIdMissing = plan.BackupManifest == null || string.IsNullOrWhiteSpace(plan.BackupManifest.DrawingId);
            if (planDrawingIdMissing || manifestDrawingIdMissing)
            {
                // A missing id here is only a warning; the same code becomes an error further down
                // when an expected id is supplied but the plan id is blank.
                if (!result.Warnings.Contains("drawing_id_missing"))
                {
                    result.Warnings.Add("drawing_id_missing");
                }
            }
            else if (!string.Equals(plan.DrawingId, plan.BackupManifest.DrawingId, StringComparison.Ordinal))
            {
                result.Errors.Add("drawing_id_mismatch");
            }

            // IsNullOrEmpty is used here, so an expected id consisting only of spaces still
            // triggers the comparison.
            if (!string.IsNullOrEmpty(expectedDrawingId))
            {
                if (planDrawingIdMissing)
                {
                    if (!result.Errors.Contains("drawing_id_missing"))
                    {
                        result.Errors.Add("drawing_id_missing");
                    }
                }
                else if (!string.Equals(plan.DrawingId, expectedDrawingId, StringComparison.OrdinalIgnoreCase)
                    && !result.Errors.Contains("drawing_id_mismatch"))
                {
                    result.Errors.Add("drawing_id_mismatch");
                }
            }

            // planOpIds takes every non-blank id, including those of Review and Skip operations,
            // so their backup records are not later treated as orphans; destinationKeys spans the
            // whole plan and ignores case.
            HashSet<string> planOpIds = new HashSet<string>();
            HashSet<string> destinationKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (plan.Operations != null)
            {
                HashSet<string> seenOpIds = new HashSet<string>();
                foreach (WritebackOperation op in plan.Operations)
                {
                    if (op == null)
                    {
                        result.Errors.Add("operation_null");
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(op.OperationId))
                    {
                        result.Errors.Add("operation_id_missing");
                    }
                    else
                    {
                        planOpIds.Add(op.OperationId);
                        // Each repeat of an id adds its own duplicate error, so an id used three
                        // times gives two.
                        if (!seenOpIds.Add(op.OperationId))
                        {
                            result.Errors.Add("operation_id_duplicate");
                        }
                    }

                    // This target drawing check applies to every mode, Review and Skip included,
                    // and the error is added at most once for the whole plan.
                    if (op.Target != null && !string.IsNullOrEmpty(op.Target.DrawingId))
                    {
                        if (!planDrawingIdMissing
                            && !string.Equals(op.Target.DrawingId, plan.DrawingId, StringComparison.OrdinalIgnoreCase)
                            && !result.Errors.Contains("target_drawing_id_mismatch"))
                        {
                            result.Errors.Add("target_drawing_id_mismatch");
                        }

                        if (!string.IsNullOrEmpty(expectedDrawingId)
                            && !string.Equals(op.Target.DrawingId, expectedDrawingId, StringComparison.OrdinalIgnoreCase)
                            && !result.Errors.Contains("target_drawing_id_mismatch"))
                        {
                            result.Errors.Add("target_drawing_id_mismatch");
                        }
                    }

                    if (IsExecutableMode(op.Mode))
                    {
                        result.ExecutableOperationCount++;
                        // Collects this operation's target handle plus, for MultiToOne, every
                        // merged handle in normalized form, so each one is checked for reuse
                        // across operations.
                        HashSet<string> normalizedTargetHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        if (string.IsNullOrWhiteSpace(op.UnitId))
                        {
                            result.Errors.Add("unit_id_missing");
                        }

                        if (op.Target == null)
                        {
                            result.Errors.Add("target_missing");
                        }
                        else
                        {
                            if (string.IsNullOrWhiteSpace(op.Target.Handle))
                            {
                                result.Errors.Add("target_handle_missing");
                            }

                            if (string.IsNullOrWhiteSpace(op.Target.DrawingId))
                            {
                                result.Errors.Add("target_drawing_id_missing");
                            }

                            if (!string.IsNullOrWhiteSpace(op.Target.Handle))
                            {
                                normalizedTargetHandles.Add(NormalizeHandle(op.Target.Handle));
                            }
                        }

                        if (string.IsNullOrWhiteSpace(op.TranslatedText))
                        {
                            result.Errors.Add("translated_text_missing");
                        }

                        // NoBackup fails three ways: it is reported here, and it also fails the
                        // supported-strategy check and the mode pairing check below.
                        if (op.BackupStrategy == BackupStrategy.NoBackup)
                        {
                            result.Errors.Add("backup_strategy_mismatch");
                        }

                        // CloneEntity and MoveToBackupLayer pass this check for any executable
                        // mode, while PreserveOriginal and SnapshotOnly pass only with
                        // BilingualAppend and AttributeInstance. The exact pairing is enforced
                        // separately, so InPlace with MoveToBackupLayer passes here but fails
                        // below.
                        bool bilingualOriginalStrategy = op.Mode == WritebackMode.BilingualAppend
                            && op.BackupStrategy == BackupStrategy.PreserveOriginal;
                        bool attributeSnapshotStrategy = op.Mode == WritebackMode.AttributeInstance
                            && op.BackupStrategy == BackupStrategy.SnapshotOnly;
                        if (!bilingualOriginalStrategy && !attributeSnapshotStrategy
                            && op.BackupStrategy != BackupStrategy.CloneEntity
                            && op.BackupStrategy != BackupStrategy.MoveToBackupLayer)
                        {
                            result.Errors.Add("backup_strategy_unsupported");
                        }

                        // Each executable mode accepts exactly one backup strategy; the resulting
                        // error is added once per plan.
                        bool compatible =
                            (op.Mode == WritebackMode.InPlace && op.BackupStrategy == BackupStrategy.CloneEntity) ||
                            (op.Mode == WritebackMode.MultiToOne && op.BackupStrategy == BackupStrategy.MoveToBackupLayer) ||
                            (op.Mode == WritebackMode.BlockDefinition && op.BackupStrategy == BackupStrategy.CloneEntity) ||
                            (op.Mode == WritebackMode.AttributeInstance && op.BackupStrategy == BackupStrategy.SnapshotOnly) ||
                            (op.Mode == WritebackMode.BilingualAppend && op.BackupStrategy == BackupStrategy.PreserveOriginal);

                        if (!compatible && !result.Errors.Contains("writeback_mode_strategy_unsupported"))
                        {
                            result.Errors.Add("writeback_mode_strategy_unsupported");
                        }

                        if (op.Mode == WritebackMode.MultiToOne)
                        {
                            // MultiToOne needs a comma-separated list of hex handles under the
                            // merged_handles key.
                            string mergedHandlesRaw;
                            if (op.StyleProperties == null
                                || !op.StyleProperties.TryGetValue("merged_handles", out mergedHandlesRaw)
                                || string.IsNullOrWhiteSpace(mergedHandlesRaw))
                            {
                                result.Errors.Add("merged_handles_missing");
                            }
                            else
                            {
                                HashSet<string> parsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                bool malformedHandle = false;
                                // Empty entries are dropped, so ",," yields no parts and counts as
                                // missing; a part made only of spaces survives the split but is
                                // skipped after trimming.
                                string[] handleParts = mergedHandlesRaw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                if (handleParts.Length == 0)
                                {
                                    result.Errors.Add("merged_handles_missing");
                                }
                                else
                                {
                                    foreach (string token in handleParts)
                                    {
                                        string part = token.Trim();
                                        if (part.Length == 0)
                                        {
                                            continue;
                                        }

                                        long parsedHandle;
                                        // The first token that is not a positive hex number ends
                                        // the loop with a single error. A value with the top bit
                                        // set, such as FFFFFFFFFFFFFFFF, parses as a negative long
                                        // and is rejected.
                                        if (!long.TryParse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsedHandle)
                                            || parsedHandle <= 0)
                                        {
                                            malformedHandle = true;
                                            break;
                                        }

                                        // The distinct count uses the uppercased token text, while
                                        // the duplicate check uses NormalizeHandle. For example,
                                        // "0A" and "A" count as two handles here but map to the
                                        // same normalized handle "A".
                                        parsed.Add(part.ToUpperInvariant());
                                        normalizedTargetHandles.Add(NormalizeHandle(part));
                                    }

                                    if (malformedHandle)
                                    {
                                        result.Errors.Add("merged_handles_invalid");
                                    }
                                    else
                                    {
                                        long primaryHandle;
                                        // The primary handle joins the set only when it parses as
                                        // a positive hex number. At least two distinct handles are
                                        // required: merged "1A" with target "1B" passes, while
                                        // merged "1a" with target "1A" gives one handle and fails.
                                        if (op.Target != null
                                            && !string.IsNullOrWhiteSpace(op.Target.Handle)
                                            && long.TryParse(
                                                op.Target.Handle.Trim(),
                                                NumberStyles.HexNumber,
                                                CultureInfo.InvariantCulture,
                                                out primaryHandle)
                                            && primaryHandle > 0)
                                        {
                                            parsed.Add(op.Target.Handle.Trim().ToUpperInvariant());
                                        }

                                        if (parsed.Count < 2)
                                        {
                                            result.Errors.Add("multi_to_one_handles_insufficient");
                                        }
                                    }
                                }
                            }

                            string destinationLayer;
                            if (op.StyleProperties != null
                                && op.StyleProperties.TryGetValue("LayerName", out destinationLayer)
                                && !string.IsNullOrWhiteSpace(destinationLayer))
                            {
                                // The default backup layer name applies unless the operation's
                                // first backup record names another layer. A destination that
                                // matches it after trimming, ignoring case, is rejected.
                                string backupLayerName = "DRARAZO_ORIG_BACKUP";
                                List<BackupRecord> opRecords;
                                if (!string.IsNullOrWhiteSpace(op.OperationId)
                                    && recordsByOp.TryGetValue(op.OperationId, out opRecords)
                                    && opRecords.Count > 0
                                    && !string.IsNullOrWhiteSpace(opRecords[0].BackupLayerName))
                                {
                                    backupLayerName = opRecords[0].BackupLayerName;
                                }

                                if (string.Equals(destinationLayer.Trim(), backupLayerName, StringComparison.OrdinalIgnoreCase))
                                {
                                    result.Errors.Add("target_layer_is_backup_layer");
                                }
                            }
                        }

                        if (op.Target != null && !string.IsNullOrWhiteSpace(op.Target.DrawingId))
                        {
                            string tableCell = string.Empty;
                            // A cell suffix is appended when either the row or the column is
                            // non-negative, for example "#2:-1". The same handle written into
                            // different cells therefore does not count as a duplicate.
                            if (op.Target.TableRow >= 0 || op.Target.TableColumn >= 0)
                            {
                                tableCell = "#" + op.Target.TableRow.ToString(CultureInfo.InvariantCulture)
                                    + ":" + op.Target.TableColumn.ToString(CultureInfo.InvariantCulture);
                            }

                            foreach (string normalizedHandle in normalizedTargetHandles)
                            {
                                // Every handle of a MultiToOne operation takes part, so two
                                // operations that share any merged handle in the same drawing and
                                // cell collide; the error is added once per plan.
                                if (!destinationKeys.Add(TargetKey(op.Target.DrawingId, normalizedHandle) + tableCell)
                                    && !result.Errors.Contains("target_duplicate"))
                                {
                                    result.Errors.Add("target_duplicate");
                                }
                            }
                        }

                        List<BackupRecord> records;
                        // Only the first backup record of the operation is compared, by strategy
                        // and by unit id, and the unit id comparison is case-sensitive.
                        if (!string.IsNullOrWhiteSpace(op.OperationId) && recordsByOp.TryGetValue(op.OperationId, out records) && records.Count > 0)
                        {
                            BackupRecord record = records[0];
                            if (record.Strategy != op.BackupStrategy)
                            {
                                result.Errors.Add("backup_strategy_mismatch");
                            }

                            if (!string.Equals(record.UnitId, op.UnitId, StringComparison.Ordinal))
                            {
                                result.Errors.Add("backup_unit_mismatch");
                            }
                        }
                        else
                        {
                            // Each executable operation without a backup record adds its own
                            // error.
                            result.Errors.Add("backup_record_missing");
                        }
                    }
                    else if (op.Mode == WritebackMode.Review)
                    {
                        // Review operations leave IsValid unchanged but make CanExecute false
                        // below; the warning is added once however many such operations there are.
                        result.ReviewOperationCount++;
                        if (!result.Warnings.Contains("review_required"))
                        {
                            result.Warnings.Add("review_required");
                        }
                    }
                    else if (op.Mode == WritebackMode.Skip)
                    {
                        result.SkipOperationCount++;
                    }
                    else
                    {
                        // Any mode other than the five executable ones, Review or Skip, gets this
                        // error once per operation.
                        result.Errors.Add("writeback_mode_unsupported");
                    }
                }
            }

            foreach (KeyValuePair<string, List<BackupRecord>> kvp in recordsByOp)
            {
                // Each record under an unknown id counts as its own orphan, so two records for an
                // id absent from the plan give two orphan errors plus the earlier duplicate error.
                if (!planOpIds.Contains(kvp.Key))
                {
                    for (int i = 0; i < kvp.Value.Count; i++)
                    {
                        result.Errors.Add("backup_record_orphan");
                    }
                }
            }

            result.IsValid = result.Errors.Count == 0;
            // Execution needs no errors, at least one executable operation and no Review
            // operations; a plan made only of Skip operations is valid but cannot execute.
            result.CanExecute = result.IsValid && result.ExecutableOperationCount > 0 && result.ReviewOperationCount == 0;
            return result;
        }

        /// <summary>
        /// 将句柄规范化为大写十六进制。遇到无法解析的输入时原样保留大写形式。
        /// </summary>
        private static string NormalizeHandle(string handle)
        {
            // Parses the handle as hex and reformats it, which removes leading zeros: " 00a1 "
            // becomes "A1". Text that fails to parse, or parses to zero or less, is returned
            // trimmed and uppercased, so "0" stays "0".
            string trimmed = handle.Trim().ToUpperInvariant();
            long v;
            if (!long.TryParse(trimmed, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v) || v <= 0)
            {
                return trimmed;
            }

            return v.ToString("X", CultureInfo.InvariantCulture);
        }

        private static string TargetKey(string drawingId, string handle)
        {
            // Length prefixes keep the joined key unambiguous: drawing "AB" with handle "C" gives
            // "2:AB;1:C", while "A" with "BC" gives "1:A;2:BC". The drawing id is trimmed and
            // uppercased here, while the handle is used as passed in.
            string normalizedDrawingId = drawingId.Trim().ToUpperInvariant();
            return normalizedDrawingId.Length.ToString(CultureInfo.InvariantCulture) + ":" + normalizedDrawingId
                + ";" + handle.Length.ToString(CultureInfo.InvariantCulture) + ":" + handle;
        }

        private static bool IsExecutableMode(WritebackMode mode)
        {
            // Review and Skip are not listed here; Validate handles them in separate branches, and
            // any other value is reported as unsupported.
            return mode == WritebackMode.InPlace
                || mode == WritebackMode.MultiToOne
                || mode == WritebackMode.BlockDefinition
                || mode == WritebackMode.AttributeInstance
                || mode == WritebackMode.BilingualAppend;
        }
    }
}
