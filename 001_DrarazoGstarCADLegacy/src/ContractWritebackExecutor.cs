/*
 * Applies a validated writeback plan of translated text to a CAD drawing in one database
 * transaction, backing up what it changes. Execute resolves the drawing identity, runs the core
 * validator, then resolves each operation's target by hex handle, skips targets on locked layers
 * and branches by mode. Bilingual append adds a translated copy on a translation layer.
 * Multi-to-one moves members to a backup layer and adds one merged MText. In-place modes back up
 * the target, then call ApplyOperation, which picks a writer per entity type. Backup layers are
 * prepared first and locked before commit, and any exception aborts everything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Drarazo.Core.Models.Contracts;
using Drarazo.Core.Processing;

namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>
    /// Holds no fields. Every helper gets the transaction and database it works on as arguments.
    /// Per-run state (counters, moved entity ids, table clones) lives in locals of Execute, so
    /// concurrent plans share nothing here.
    /// </summary>
    public static class ContractWritebackExecutor
    {
        /// <summary>
        /// Returns the visible text of an attribute so callers can compare it ordinally without
        /// null checks. A multiline attribute yields its MText contents and any other attribute
        /// yields TextString. A null attribute or null text becomes an empty string.
        /// </summary>
        internal static string ReadAttributeText(AttributeReference attribute)
        {
            if (attribute == null) return string.Empty;
            // If the multiline flag is set but MTextAttribute comes back null, this falls through
            // and reads TextString instead, matching the same test in WriteAttributeText.
            if (attribute.IsMTextAttribute && attribute.MTextAttribute != null)
                return attribute.MTextAttribute.Contents ?? string.Empty;
            return attribute.TextString ?? string.Empty;
        }

        /// <summary>
        /// Writes text into an attribute using the same representation test as ReadAttributeText,
        /// so a value written here reads back the same way. Null text is written as an empty
        /// string. A null attribute throws instead of being ignored, because callers rely on the
        /// write having happened.
        /// </summary>
        internal static void WriteAttributeText(AttributeReference attribute, string text)
        {
            if (attribute == null) { throw new ArgumentNullException(nameof(attribute)); }
            var requested = text ?? string.Empty;

            if (attribute.IsMTextAttribute && attribute.MTextAttribute != null)
            {
                // The MText is edited and then assigned back through the MTextAttribute setter, so
                // the change goes through the attribute instead of relying on the returned object
                // being live.
                var mtext = attribute.MTextAttribute;
                mtext.Contents = requested;
                attribute.MTextAttribute = mtext;
                // TextString is then synced to the plain text of the new contents so both
                // representations agree. A failure in this sync is swallowed, leaving only the
                // MText contents updated.
                try { attribute.TextString = mtext.Text; } catch { }
            }
            else
            {
                attribute.TextString = requested;
            }
        }

        /// <summary>
        /// Stores the attribute's pre-translation text in an Xrecord in the attribute's extension
        /// dictionary before an AttributeInstance write. The record holds four text values in a
        /// fixed order: the first original text, the tag, the owner block reference handle and the
        /// text about to be written. RestoreSingleLineAttribute later checks the last three before
        /// writing the first back. Every refusal throws, which inside Execute aborts the whole
        /// plan.
        /// </summary>
        internal static void BackupSingleLineAttribute(
            Transaction tr,
            AttributeReference attribute,
            string original,
            string translated)
        {
            // A null attribute or a null original or translated text fails immediately, with the
            // same refusal message used by the checks below.
            if (attribute == null || original == null || translated == null)
                throw new InvalidOperationException("属性文字已变化或不支持多行属性，拒绝写回。");
            // The length limit is 500 characters for multiline attributes and 200 otherwise, so a
            // 201-character single-line value is refused. A CR or LF in either string is also
            // refused, so even multiline attributes are only backed up while their content is a
            // single line.
            int maximum = attribute.IsMTextAttribute ? 500 : 200;
            if (original.Length > maximum
                || translated.Length > maximum
                || original.IndexOfAny(new[] { '\r', '\n' }) >= 0
                || translated.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                throw new InvalidOperationException("属性文字已变化或不支持多行属性，拒绝写回。");
            if (attribute.IsMTextAttribute && attribute.MTextAttribute == null)
                throw new InvalidOperationException("属性文字已变化或不支持多行属性，拒绝写回。");
            // The attribute's current text must still equal the plan's original exactly (ordinal
            // comparison). This keeps a value edited after the plan was built from being
            // overwritten.
            if (!string.Equals(ReadAttributeText(attribute), original, StringComparison.Ordinal))
                throw new InvalidOperationException("属性文字已变化或不支持多行属性，拒绝写回。");

            // The extension dictionary is created on demand for attributes that have none. It is
            // then opened for write so the backup entry can be added or replaced.
            if (attribute.ExtensionDictionary.IsNull)
                attribute.CreateExtensionDictionary();
            var dictionary = (DBDictionary)tr.GetObject(
                attribute.ExtensionDictionary, OpenMode.ForWrite);
            Xrecord backup;
            // This defaults to the text being replaced. It is overwritten below when an earlier
            // backup exists, so the very first original survives repeated translations.
            string backupOriginal = original;
            // An existing backup is reused only while it still describes this attribute. Example:
            // a first run translating A to B stores (A, TAG, owner, B). A second run translating B
            // to C finds the last slot equal to B and writes (A, TAG, owner, C), so a restore
            // still returns to A.
            if (dictionary.Contains("DRARAZO_ATTRIBUTE_BACKUP_V1"))
            {
                backup = (Xrecord)tr.GetObject(
                    dictionary.GetAt("DRARAZO_ATTRIBUTE_BACKUP_V1"), OpenMode.ForWrite);
                var ownedValues = backup.Data == null ? null : backup.Data.AsArray();
                // A record of any other length, or with a different tag, owner handle or recorded
                // translation, throws instead of being replaced, since replacing it would drop the
                // earlier original it holds.
                if (ownedValues == null || ownedValues.Length != 4
                    || (string)ownedValues[1].Value != attribute.Tag
                    || (string)ownedValues[2].Value != attribute.OwnerId.Handle.ToString()
                    || (string)ownedValues[3].Value != original)
                    throw new InvalidOperationException("属性备份与当前值不一致，拒绝覆盖。");
                backupOriginal = (string)ownedValues[0].Value;
            }
            else
            {
                // For a first backup, a new Xrecord is stored under the key and registered with
                // the transaction, so an abort discards it along with everything else.
                backup = new Xrecord();
                dictionary.SetAt("DRARAZO_ATTRIBUTE_BACKUP_V1", backup);
                tr.AddNewlyCreatedDBObject(backup, true);
            }
            // The values are written in the same slot order that the reuse check above and
            // RestoreSingleLineAttribute read: original, tag, owner handle, translation.
            backup.Data = new ResultBuffer(
                new TypedValue((int)LispDataType.Text, backupOriginal),
                new TypedValue((int)LispDataType.Text, attribute.Tag),
                new TypedValue(
                    (int)LispDataType.Text, attribute.OwnerId.Handle.ToString()),
                new TypedValue((int)LispDataType.Text, translated));
        }

        /// <summary>
        /// Undoes BackupSingleLineAttribute inside the caller's transaction. It returns false with
        /// no change when there is no backup or when the record's shape, tag, owner handle or
        /// recorded translation disagree with the attribute. Otherwise it writes the stored
        /// original back, removes the entry, erases the Xrecord and returns true. A multiline
        /// attribute whose MText is missing also returns false.
        /// </summary>
        internal static bool RestoreSingleLineAttribute(Transaction tr, AttributeReference attribute)
        {
            if (attribute == null
                || attribute.ExtensionDictionary.IsNull
                || (attribute.IsMTextAttribute && attribute.MTextAttribute == null))
                return false;
            var dictionary = tr.GetObject(
                attribute.ExtensionDictionary, OpenMode.ForWrite) as DBDictionary;
            if (dictionary == null || !dictionary.Contains("DRARAZO_ATTRIBUTE_BACKUP_V1"))
                return false;
            var backup = tr.GetObject(
                dictionary.GetAt("DRARAZO_ATTRIBUTE_BACKUP_V1"), OpenMode.ForWrite) as Xrecord;
            var values = backup == null || backup.Data == null
                ? null : backup.Data.AsArray();
            // The type tests come before the string casts, so the casts cannot fail here. The
            // current-text comparison means that any manual edit of the translated value after
            // writeback blocks the restore.
            if (values == null || values.Length != 4 || !(values[0].Value is string)
                || !(values[1].Value is string) || !(values[2].Value is string)
                || !(values[3].Value is string) || (string)values[1].Value != attribute.Tag
                || (string)values[2].Value != attribute.OwnerId.Handle.ToString()
                || (string)values[3].Value != ReadAttributeText(attribute))
                return false;
            // The restore goes through WriteAttributeText, so a multiline attribute has both its
            // MText contents and TextString updated.
            WriteAttributeText(attribute, (string)values[0].Value);
            // Removing the dictionary entry and erasing the record means a second restore call
            // finds nothing and returns false.
            dictionary.Remove("DRARAZO_ATTRIBUTE_BACKUP_V1");
            backup!.Erase();
            return true;
        }

        /// <summary>
        /// 执行写回计划 — 基于持久 Handle 直接打开图元并修改，零 XData 依赖
        /// </summary>
        public static ContractWritebackExecutionResult Execute(Database db, WritebackPlan plan)
        {
            // Without the flag, edits to dynamic block definitions shared by more than one
            // top-level reference are refused. Callers must use the overload to consent
            // explicitly.
            return Execute(db, plan, false);
        }

        /// <summary>
        /// 执行写回计划，支持通过参数显式授予动态块同意权。
        /// </summary>
        public static ContractWritebackExecutionResult Execute(
            Database db, WritebackPlan plan, bool allowSharedDynamic)
        {
            // Null arguments throw. Every later refusal is reported through the returned result
            // instead of an exception.
            db = db ?? throw new ArgumentNullException("db");
            plan = plan ?? throw new ArgumentNullException("plan");

            var result = new ContractWritebackExecutionResult();

            // Fail-Closed 身份闸门
            string drawingId = CadDrawingIdentity.ResolveDrawingId(db, null);
            // An empty identity stops the run before validation, because each operation's target
            // drawing id is matched against this value further down.
            if (string.IsNullOrWhiteSpace(drawingId))
            {
                result.Success = false;
                result.ErrorMessage = "无法可靠识别当前图纸唯一身份标识 (未保存图纸或无持久指纹)，写回执行器已安全拒绝执行 (Fail-closed)";
                return result;
            }

            // 统一调用 Core 的安全验证器进行 Fail-Closed 拦截
            var validationResult = Drarazo.Core.Processing.ContractWritebackPlanValidator.Validate(plan, drawingId);
            // Errors and warnings are copied into the result even when validation passes, so
            // callers also see warnings from a successful run.
            if (validationResult.Errors != null)
            {
                result.ValidationErrors.AddRange(validationResult.Errors);
            }
            if (validationResult.Warnings != null)
            {
                result.ValidationWarnings.AddRange(validationResult.Warnings);
            }

            // Both flags must hold. A plan can be valid and still be blocked from execution, and
            // the validator's block reason is included in the message.
            if (!validationResult.IsValid || !validationResult.CanExecute)
            {
                result.Success = false;
                result.ErrorMessage = string.Format("写回计划安全预检未通过 (IsValid={0}, CanExecute={1})。错误数: {2} [{3}]", validationResult.IsValid, validationResult.CanExecute, validationResult.Errors != null ? validationResult.Errors.Count : 0, validationResult.GetExecutionBlockReason());
                return result;
            }

            // An empty plan-level DrawingId skips this comparison, but each operation's
            // Target.DrawingId is still checked against the current id inside the loop. Both
            // checks ignore case.
            if (!string.IsNullOrEmpty(plan.DrawingId) && !string.Equals(plan.DrawingId, drawingId, StringComparison.OrdinalIgnoreCase))
            {
                result.Success = false;
                result.ErrorMessage = string.Format("写回计划图纸标识 [{0}] 与当前图纸 [{1}] 不一致，已拒绝执行以防句柄串改", plan.DrawingId, drawingId);
                return result;
            }

            // 构建 OperationId 到 BackupRecord 的映射索引
            var operationToBackupIndex = new Dictionary<string, BackupRecord>();
            // Records without an OperationId are left out of the index. If two records share an
            // id, the later one wins because the indexer overwrites.
            if (plan.BackupManifest != null && plan.BackupManifest.Records != null)
            {
                foreach (var backupRecord in plan.BackupManifest.Records)
                {
                    if (backupRecord != null && !string.IsNullOrEmpty(backupRecord.OperationId))
                    {
                        operationToBackupIndex[backupRecord.OperationId] = backupRecord;
                    }
                }
            }

            // These counters are copied into the result only after commit. On failure the applied
            // and backed-up counts are reset to zero. skippedCount counts only operations left
            // alone because of a locked layer.
            int appliedCount = 0;
            int backedUpCount = 0;
            int skippedCount = 0;
            // movedEntityIds stops an entity that appears in several MultiToOne operations from
            // being moved and counted twice. tableClones maps a table's handle, ignoring case, to
            // its one backup clone, so several cell operations on one table share a single
            // full-table backup.
            var movedEntityIds = new HashSet<ObjectId>();
            var tableClones = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

            // One transaction covers the whole plan. Any exception inside the try aborts it, so
            // the operations either land together or not at all.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // 先建立全部备份图层
                    var backupLayers = new HashSet<string>();
                    // Backup layers are gathered from every indexed record that uses a clone or
                    // split-proxy strategy, even if that record's operation is later skipped. A
                    // missing layer name falls back to the default backup layer name.
                    foreach (var b in operationToBackupIndex.Values)
                    {
                        if (b.Strategy == BackupStrategy.FullEntityClone ||
                            b.Strategy == BackupStrategy.SplitProxy)
                        {
                            var layerName = !string.IsNullOrEmpty(b.BackupLayerName)
                                ? b.BackupLayerName : "DRARAZO_ORIG_BACKUP";
                            backupLayers.Add(layerName);
                        }
                    }
                    // The layers are created or reset before any entity is moved, so later layer
                    // assignments find them and LockBackupLayers finds every name in this set at
                    // commit.
                    foreach (var layerName in backupLayers)
                    {
                        EnsureBackupLayer(tr, db, layerName);
                    }

                    if (plan.Operations != null)
                    {
                        foreach (var op in plan.Operations)
                        {
                            // Null, group-only and reference-modification operations are passed
                            // over without a warning and are not counted as skipped.
                            if (op == null) continue;
                            if (op.Mode == WritebackMode.GroupOnly ||
                                op.Mode == WritebackMode.ReferenceModification)
                                continue;

                            // A blank translation is not written. The original stays, a warning is
                            // recorded and skippedCount does not change.
                            if (string.IsNullOrWhiteSpace(op.TranslatedText))
                            {
                                result.ValidationWarnings.Add(string.Format("操作 {0} 译文为空，已保留原文并跳过写回", op.OperationId));
                                continue;
                            }

                            // A translation the core helper judges unchanged is treated the same
                            // way: the entity is left alone and only a warning is recorded.
                            if (TranslationDeliveryQuality.IsUnchanged(op.OriginalText, op.TranslatedText))
                            {
                                result.ValidationWarnings.Add(string.Format("操作 {0} 与原文相同，已保留原文并跳过写回", op.OperationId));
                                continue;
                            }

                            // Only five mode-and-strategy pairs are accepted. Any other pair
                            // throws, and because this runs inside the try it aborts the entire
                            // plan, not just this operation. Example: InPlace with SnapshotOnly
                            // throws.
                            if (!((op.Mode == WritebackMode.InPlace &&
                                    op.BackupStrategy == BackupStrategy.FullEntityClone) ||
                                  (op.Mode == WritebackMode.MultiToOne &&
                                    op.BackupStrategy == BackupStrategy.SplitProxy) ||
                                  (op.Mode == WritebackMode.BlockDefinition &&
                                    op.BackupStrategy == BackupStrategy.FullEntityClone) ||
                                  (op.Mode == WritebackMode.AttributeInstance &&
                                    op.BackupStrategy == BackupStrategy.SnapshotOnly) ||
                                  (op.Mode == WritebackMode.BilingualAppend &&
                                    op.BackupStrategy == BackupStrategy.PreserveOriginal)))
                            {
                                throw new NotSupportedException(string.Format("操作 {0} 的模式 [{1}] 与灾备策略 [{2}] 组合不合法（当前仅允许 InPlace+CloneEntity、MultiToOne+MoveToBackupLayer、BlockDefinition+CloneEntity、AttributeInstance+SnapshotOnly 或 BilingualAppend+PreserveOriginal）", op.OperationId, op.Mode, op.BackupStrategy));
                            }

                            // HandleRequired 身份强制约束与防伪造校验
                            if (op.Target == null || string.IsNullOrWhiteSpace(op.Target.Handle) || string.IsNullOrWhiteSpace(op.Target.DrawingId))
                            {
                                throw new System.InvalidOperationException(string.Format("操作 {0} 缺失目标 Handle 或 DrawingId", op.OperationId));
                            }

                            // The operation's own drawing id must match the resolved id (ignoring
                            // case), so handles taken from another drawing are not applied here.
                            if (!string.Equals(op.Target.DrawingId, drawingId, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new System.InvalidOperationException(string.Format("操作 {0} 的目标图纸标识 [{1}] 与当前图纸 [{2}] 不一致", op.OperationId, op.Target.DrawingId, drawingId));
                            }

                            // Handles are parsed as hexadecimal. A malformed string makes Convert
                            // throw, which aborts the transaction. Example: "2F" becomes 47.
                            long rawHandle = System.Convert.ToInt64(op.Target.Handle, 16);
                            Handle targetHandle = new Handle(rawHandle);

                            ObjectId entId;
                            // A handle that does not resolve, or resolves to an erased object,
                            // aborts the whole plan instead of skipping the operation.
                            if (!db.TryGetObjectId(targetHandle, out entId) || entId.IsNull || entId.IsErased)
                            {
                                throw new System.InvalidOperationException(string.Format("目标图元句柄 {0} 不存在或已被删除", op.Target.Handle));
                            }

                            // 以写入模式（ForWrite）直接开启目标图元
                            DBObject dbObj = tr.GetObject(entId, OpenMode.ForWrite);
                            // The object is opened for write up front because each mode either
                            // edits it or moves it. A non-entity object leaves baseEnt null, and
                            // each branch below handles that case in its own way.
                            if (dbObj == null)
                            {
                                throw new System.InvalidOperationException(string.Format("无法以写入模式打开图元 {0}", op.Target.Handle));
                            }

                            Entity? baseEnt = dbObj as Entity;

                            // 块定义写回前核验块引用身份及动态块共享同意
                            if (op.Mode == WritebackMode.BlockDefinition)
                            {
                                // A block-definition write edits an entity inside a block. The
                                // plan must therefore also name a live block reference whose
                                // definition is the block that owns the target.
                                long blockReferenceHandle;
                                ObjectId blockReferenceId;
                                // The reference handle is parsed with TryParse, and a failure
                                // produces a refusal. The target handle above is parsed
                                // differently: Convert throws on bad input.
                                if (baseEnt == null || string.IsNullOrWhiteSpace(op.Target.BlockReferenceHandle) ||
                                    !long.TryParse(
                                        op.Target.BlockReferenceHandle,
                                        NumberStyles.HexNumber,
                                        CultureInfo.InvariantCulture,
                                        out blockReferenceHandle) ||
                                    !db.TryGetObjectId(new Handle(blockReferenceHandle), out blockReferenceId)
                                    || blockReferenceId.IsNull
                                    || blockReferenceId.IsErased)
                                    throw new InvalidOperationException("块引用身份无法核验，已取消写回。");
                                var reference = tr.GetObject(
                                    blockReferenceId, OpenMode.ForRead) as BlockReference;
                                // Comparing the reference's BlockTableRecord with the target's
                                // BlockId confirms that the reference instances the very
                                // definition being changed.
                                if (reference == null || reference.IsErased
                                    || reference.BlockTableRecord != baseEnt.BlockId)
                                    throw new InvalidOperationException(
                                        "块定义与引用已变化，已取消写回。");
                                // For a dynamic block, the top-level references sharing its
                                // definition are counted. More than one needs allowSharedDynamic,
                                // and a count that cannot be made refuses outright.
                                if (reference.IsDynamicBlock)
                                {
                                    int topLevel;
                                    if (!SelectionTextExtractor.TryCountTopLevelDynamicReferences(
                                        db, tr, reference, out topLevel)
                                        || (topLevel > 1 && !allowSharedDynamic))
                                        throw new InvalidOperationException(
                                            "动态块引用无法核验或未经同意共享修改，已取消写回。");
                                }
                            }
                            // A target on a locked layer is skipped with a warning and counted,
                            // and the rest of the plan still runs.
                            if (baseEnt != null)
                            {
                                var boundaryLayer = tr.GetObject(baseEnt.LayerId, OpenMode.ForRead) as LayerTableRecord;
                                if (boundaryLayer != null && boundaryLayer.IsLocked)
                                {
                                    skippedCount++;
                                    result.ValidationWarnings.Add(string.Format(
                                        "操作 {0} 的图元 {1} 所在图层 [{2}] 已锁定，已跳过（解锁后重翻该条）",
                                        op.OperationId, op.Target.Handle, boundaryLayer.Name));
                                    continue;
                                }
                            }
                            // For a dimension, the persistent reactors, the style and the
                            // measurement are captured before any change so the in-place write can
                            // be checked against them afterwards. A null reactor collection is
                            // treated as empty.
                            var targetDimension = dbObj as Dimension;
                            var expectedDimensionReactors = targetDimension == null
                                ? null : targetDimension.GetPersistentReactorIds() ?? new ObjectIdCollection();
                            var expectedDimensionStyle = targetDimension != null
                                ? targetDimension.DimensionStyle : ObjectId.Null;
                            var expectedMeasurement = targetDimension != null
                                ? targetDimension.Measurement : 0d;

                            // An operation without a backup record still runs. In-place modes then
                            // make no entity backup, and MultiToOne falls back to the default
                            // backup layer name.
                            BackupRecord? backupRecord;
                            operationToBackupIndex.TryGetValue(op.OperationId, out backupRecord);

                            // Bilingual append leaves the original entity untouched. It adds a
                            // translated copy beside it on the translation layer, so this branch
                            // makes no entity backup.
                            if (op.Mode == WritebackMode.BilingualAppend)
                            {
                                EnsureTransLayer(tr, db);
                                // baseEnt is assumed non-null here. A target that is not
                                // single-line text or MText makes the builder return null, which
                                // throws and aborts the plan.
                                var clone = BuildBilingualTransEntity(tr, db, baseEnt!, op);
                                if (clone == null)
                                {
                                    throw new System.InvalidOperationException(string.Format("操作 {0} 为 BilingualAppend 模式但目标不是 DBText/MText", op.OperationId));
                                }

                                // Caller style overrides go on after the builder has copied height
                                // and style from the source, so the overrides win.
                                ApplyStyleProperties(clone, op);

                                // The copy is appended to the same block table record as the
                                // source, so it lands in the same space or block definition.
                                BlockTableRecord? ownerBtrForClone =
                                    tr.GetObject(baseEnt!.BlockId, OpenMode.ForWrite) as BlockTableRecord;
                                if (ownerBtrForClone == null)
                                {
                                    throw new System.InvalidOperationException(string.Format("操作 {0} 无法打开所属块表记录", op.OperationId));
                                }

                                ownerBtrForClone.AppendEntity(clone);
                                tr.AddNewlyCreatedDBObject(clone, true);

                                // Single-line text with non-default justification needs
                                // AdjustAlignment once it is in the database before its alignment
                                // point takes effect. A failure aborts the plan and reports the
                                // modes in the message.
                                var cdt = clone as DBText;
                                if (cdt != null && (cdt.HorizontalMode != TextHorizontalMode.TextLeft
                                    || cdt.VerticalMode != TextVerticalMode.TextBase))
                                {
                                    try { cdt.AdjustAlignment(db); }
                                    catch (Exception ex)
                                    {
                                        throw new System.InvalidOperationException(string.Format("双语译文图元对齐重算失败 (OperationId={0}, HorizontalMode={1}, VerticalMode={2}): {3}", op.OperationId, cdt.HorizontalMode, cdt.VerticalMode, ex.Message), ex);
                                    }
                                }
                                appliedCount++;
                                // A unit id is recorded once, even when several operations belong
                                // to the same unit.
                                if (!string.IsNullOrWhiteSpace(op.UnitId) && !result.AppliedUnitIds.Contains(op.UnitId))
                                {
                                    result.AppliedUnitIds.Add(op.UnitId);
                                }
                            }
                            else if (op.Mode == WritebackMode.MultiToOne)
                            {
                                // MultiToOne moves every member entity to the backup layer, where
                                // the members serve as the backup. It then inserts one new MText
                                // holding the merged translation.
                                var backupLayerName = backupRecord != null && !string.IsNullOrEmpty(backupRecord.BackupLayerName)
                                    ? backupRecord.BackupLayerName : "DRARAZO_ORIG_BACKUP";

                                // The target's layer is read before the member loop moves the
                                // target too. It is used later when choosing the layer for the new
                                // MText.
                                var originalLayerName = baseEnt != null ? baseEnt.Layer : "0";
                                string? mergedHandlesStr;
                                // merged_handles is a comma-separated list of hex handles. Empty
                                // entries are dropped and each entry is trimmed before it is added
                                // to the set.
                                if (op.StyleProperties == null || !op.StyleProperties.TryGetValue("merged_handles", out mergedHandlesStr) || string.IsNullOrWhiteSpace(mergedHandlesStr))
                                {
                                    throw new System.InvalidOperationException(string.Format("操作 {0} 为 MultiToOne 模式但缺失 merged_handles 属性", op.OperationId));
                                }

                                // The set ignores case, so "2f" and "2F" count once. The target's
                                // own handle is included as a member.
                                var allMemberHandleStrings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                if (!string.IsNullOrWhiteSpace(op.Target.Handle))
                                {
                                    allMemberHandleStrings.Add(op.Target.Handle.Trim());
                                }

                                foreach (var h in mergedHandlesStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    var trimmedHandle = h.Trim();
                                    if (!string.IsNullOrEmpty(trimmedHandle))
                                    {
                                        allMemberHandleStrings.Add(trimmedHandle);
                                    }
                                }

                                // At least two distinct handles are required. Example: target "2F"
                                // with merged_handles "2f," yields one handle and throws.
                                if (allMemberHandleStrings.Count < 2)
                                {
                                    throw new System.InvalidOperationException(string.Format("操作 {0} 的聚合句柄数量不足（唯一去重句柄数={1}），不能将单目标伪装为多对一", op.OperationId, allMemberHandleStrings.Count));
                                }

                                // 锁层预检：扫一遍全部成员，任一成员图层已锁就整段跳过。
                                string? lockedLayerHit = null;
                                // This read-only pass checks every member's layer before anything
                                // is moved. Malformed, missing or erased handles are passed over
                                // here and only fail in the next pass.
                                foreach (var hs in allMemberHandleStrings)
                                {
                                    long rh;
                                    try { rh = System.Convert.ToInt64(hs, 16); }
                                    catch { continue; }
                                    ObjectId eid;
                                    if (!db.TryGetObjectId(new Handle(rh), out eid)
                                        || eid.IsNull || eid.IsErased)
                                        continue;
                                    var pe = tr.GetObject(eid, OpenMode.ForRead) as Entity;
                                    if (pe == null) continue;
                                    var pl = tr.GetObject(pe.LayerId, OpenMode.ForRead) as LayerTableRecord;
                                    if (pl != null && pl.IsLocked) { lockedLayerHit = pl.Name; break; }
                                }
                                // One member on a locked layer skips the whole operation, with a
                                // single warning and a single count.
                                if (lockedLayerHit != null)
                                {
                                    skippedCount++;
                                    result.ValidationWarnings.Add(string.Format(
                                        "操作 {0} 有聚合成员在锁定图层 [{1}]，整条已跳过（解锁后重翻该段）",
                                        op.OperationId, lockedLayerHit));
                                    continue;
                                }

                                // The second pass opens each member for write and moves it to the
                                // backup layer, stopping at the first member on a locked layer. A
                                // bad handle now throws and aborts the plan.
                                string? memberLockedLayer = null;
                                foreach (var handleStr in allMemberHandleStrings)
                                {
                                    long rawMemberHandle;
                                    try
                                    {
                                        rawMemberHandle = System.Convert.ToInt64(handleStr, 16);
                                    }
                                    catch (Exception ex)
                                    {
                                        throw new System.InvalidOperationException(string.Format("操作 {0} 的聚合成员句柄 [{1}] 格式无效: {2}", op.OperationId, handleStr, ex.Message));
                                    }

                                    ObjectId memberEntId;
                                    if (!db.TryGetObjectId(new Handle(rawMemberHandle), out memberEntId) ||
                                        memberEntId.IsNull || memberEntId.IsErased)
                                    {
                                        throw new System.InvalidOperationException(string.Format("操作 {0} 的聚合成员图元句柄 [{1}] 不存在或已被删除", op.OperationId, handleStr));
                                    }

                                    DBObject memberDbObj = tr.GetObject(memberEntId, OpenMode.ForWrite);
                                    if (memberDbObj == null)
                                    {
                                        throw new System.InvalidOperationException(string.Format("操作 {0} 无法以写入模式打开聚合成员图元 [{1}]", op.OperationId, handleStr));
                                    }

                                    Entity? memberEnt = memberDbObj as Entity;
                                    if (memberEnt == null)
                                    {
                                        throw new System.InvalidOperationException(string.Format("操作 {0} 的聚合成员图元 [{1}] 不是有效的 CAD 实体", op.OperationId, handleStr));
                                    }

                                    var memberLayer = tr.GetObject(memberEnt.LayerId, OpenMode.ForRead) as LayerTableRecord;
                                    if (memberLayer != null && memberLayer.IsLocked)
                                    {
                                        memberLockedLayer = memberLayer.Name;
                                        break;
                                    }

                                    // A member already moved by an earlier MultiToOne operation in
                                    // this run is not moved or counted again.
                                    if (!movedEntityIds.Contains(memberEntId))
                                    {
                                        SetLayerSafe(tr, db, memberEnt, backupLayerName);
                                        movedEntityIds.Add(memberEntId);
                                        backedUpCount++;
                                    }
                                }

                                if (memberLockedLayer != null)
                                {
                                    skippedCount++;
                                    result.ValidationWarnings.Add(string.Format(
                                        "操作 {0} 有聚合成员在锁定图层 [{1}]，整条已跳过（解锁后重翻该段）",
                                        op.OperationId, memberLockedLayer));
                                    continue;
                                }

                                // The merged translation becomes a new MText. Its contents are set
                                // here and replaced below with the normalized text.
                                var clone = new MText();
                                clone.Contents = op.TranslatedText ?? string.Empty;

                                // The position starts from the plan's transform, or the origin if
                                // there is none. Parsable bbox_min_x and bbox_max_y values
                                // (invariant culture) replace X and Y, so the text anchors at the
                                // top-left corner of the merged bounding box. Z comes only from
                                // the transform.
                                double originalX = op.Transform != null ? op.Transform.PositionX : 0.0;
                                double originalY = op.Transform != null ? op.Transform.PositionY : 0.0;
                                double originalZ = op.Transform != null ? op.Transform.PositionZ : 0.0;

                                string? minXText;
                                string? maxYText;
                                if (op.StyleProperties != null)
                                {
                                    double parsed;
                                    if (op.StyleProperties.TryGetValue("bbox_min_x", out minXText) && double.TryParse(minXText, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) { originalX = parsed; }
                                    if (op.StyleProperties.TryGetValue("bbox_max_y", out maxYText) && double.TryParse(maxYText, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) { originalY = parsed; }
                                }

                                // 以合并包围盒左上角为锚点，TopLeft 对齐插入
                                clone.Location = new Point3d(originalX, originalY, originalZ);
                                // The attachment is set after the location. If setting it fails,
                                // the error is ignored and the default attachment stays.
                                try { clone.Attachment = AttachmentPoint.TopLeft; }
                                catch { }

                                // A LayerName style property chooses the output layer unless it
                                // names the backup layer. Otherwise the target's original layer is
                                // used, or layer 0 when that was blank or equal to the backup
                                // layer. This keeps the visible translation off the hidden backup
                                // layer.
                                string? targetLayer = null;
                                if (op.StyleProperties != null)
                                {
                                    op.StyleProperties.TryGetValue("LayerName", out targetLayer);
                                }

                                string effectiveTargetLayer;
                                if (!string.IsNullOrWhiteSpace(targetLayer) && !string.Equals(targetLayer.Trim(), backupLayerName, StringComparison.OrdinalIgnoreCase))
                                {
                                    effectiveTargetLayer = targetLayer.Trim();
                                }
                                else
                                {
                                    effectiveTargetLayer = !string.IsNullOrWhiteSpace(originalLayerName) && !string.Equals(originalLayerName, backupLayerName, StringComparison.OrdinalIgnoreCase) ? originalLayerName : "0";
                                }

                                // The named layer is created if it is missing. The MText is not in
                                // the database yet when it gets the layer.
                                SetLayerSafe(tr, db, clone, effectiveTargetLayer);

                                if (baseEnt != null)
                                {
                                    clone.Color = baseEnt.Color;
                                }

                                // Height, style and rotation are copied only when the target is
                                // single-line text with a finite positive height. Otherwise the
                                // height defaults to 2.5, and style and rotation keep their
                                // defaults.
                                var baseTextForMerged = baseEnt as DBText;
                                double appliedHeightMerged = 2.5;
                                if (baseTextForMerged != null && TranslationTextHeightNormalizer.IsFinitePositive(baseTextForMerged.Height))
                                {
                                    appliedHeightMerged = baseTextForMerged.Height;
                                    clone.TextHeight = baseTextForMerged.Height;
                                    clone.TextStyleId = baseTextForMerged.TextStyleId;
                                    clone.Rotation = baseTextForMerged.Rotation;
                                }
                                else
                                {
                                    clone.TextHeight = 2.5;
                                }

                                // callerHeight is the TextHeight style property when it parses as
                                // finite positive, else the applied height. Both heights are
                                // passed to the normalizer along with the translated text.
                                double callerHeight = appliedHeightMerged;
                                string? tHeightMerged;
                                double callerParsedHeight;
                                if (op.StyleProperties != null && op.StyleProperties.TryGetValue("TextHeight", out tHeightMerged) && TranslationTextHeightNormalizer.TryParseFinitePositiveHeight(tHeightMerged, out callerParsedHeight))
                                {
                                    callerHeight = callerParsedHeight;
                                }

                                string mergedTranslation = op.TranslatedText ?? string.Empty;
                                // CJK text gets the dedicated translation style. If no usable font
                                // can be found, this throws and aborts the plan.
                                if (ContainsCjk(mergedTranslation))
                                {
                                    AssignCjkStyleIfPossible(clone, tr, db);
                                }

                                // This assignment replaces the plain contents set earlier with the
                                // normalized text.
                                clone.Contents = TranslationTextHeightNormalizer.NormalizeMTextContents(mergedTranslation, appliedHeightMerged, callerHeight);

                                ApplyStyleProperties(clone, op);

                                // The MText is appended to the target's owner record. The
                                // operation counts as applied only if that record opens.
                                if (baseEnt != null)
                                {
                                    var ownerBtrForMerged =
                                        tr.GetObject(baseEnt.BlockId, OpenMode.ForWrite) as BlockTableRecord;
                                    if (ownerBtrForMerged != null)
                                    {
                                        ownerBtrForMerged.AppendEntity(clone);
                                        tr.AddNewlyCreatedDBObject(clone, true);

                                        appliedCount++;
                                        if (!string.IsNullOrWhiteSpace(op.UnitId) && !result.AppliedUnitIds.Contains(op.UnitId))
                                        {
                                            result.AppliedUnitIds.Add(op.UnitId);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // In-place modes (InPlace, BlockDefinition, AttributeInstance)
                                // make their entity backup first. A missing backup record or a
                                // non-entity target skips this block.
                                if (backupRecord != null && baseEnt != null)
                                {
                                    var backupLayerName = !string.IsNullOrEmpty(backupRecord.BackupLayerName) ? backupRecord.BackupLayerName : "DRARAZO_ORIG_BACKUP";

                                    // 核心无损备份机制
                                    if (backupRecord.Strategy == BackupStrategy.FullEntityClone)
                                    {
                                        // A table gets one verified full-table clone per run.
                                        // Later operations on the same table reuse that clone's
                                        // handle in their backup locator instead of cloning again.
                                        var originalTableForReadback = baseEnt as Table;
                                        var originalTableHandle = originalTableForReadback != null ? baseEnt.Handle.ToString() : null;
                                        var cloneId = ObjectId.Null;
                                        if (originalTableForReadback != null
                                            && tableClones.TryGetValue(originalTableHandle!, out cloneId)
                                            && !cloneId.IsNull)
                                        {
                                            if (backupRecord.BackupLocator == null)
                                            {
                                                backupRecord.BackupLocator = new EntityLocator();
                                            }
                                            backupRecord.BackupLocator.Handle = cloneId.Handle.ToString();
                                            backupRecord.BackupLocator.DrawingId = !string.IsNullOrEmpty(drawingId) ? drawingId : plan.DrawingId;
                                            backupRecord.BackupLocator.OwnerHandle = baseEnt.Handle.ToString();
                                        }
                                        else
                                        {
                                            // Non-table entities are cloned through
                                            // RXObject.Clone. The clone has no handle until it is
                                            // appended to a block table record below.
                                            Entity? backupEntity = originalTableForReadback != null
                                                ? CloneTableForBackup(originalTableForReadback)
                                                : ((Gssoft.Gscad.Runtime.RXObject)baseEnt).Clone() as Entity;
                                            if (backupEntity != null)
                                            {
                                                SetLayerSafe(tr, db, backupEntity, backupLayerName);

                                                // Block-definition backups go to model space instead
                                                // of into the block, so the definition is not given
                                                // an extra entity. If getting model space throws,
                                                // the clone goes into the target's own block.
                                                ObjectId cloneTargetBlockId = baseEnt.BlockId;
                                                if (op.Mode == WritebackMode.BlockDefinition)
                                                {
                                                    try
                                                    {
                                                        cloneTargetBlockId = SymbolUtilityServices.GetBlockModelSpaceId(db);
                                                    }
                                                    catch { }
                                                }

                                                var cloneTargetBtr =
                                                    tr.GetObject(cloneTargetBlockId, OpenMode.ForWrite) as BlockTableRecord;
                                                // Once the clone is in the database it has a handle.
                                                // The handle is recorded on the plan's backup record
                                                // with the drawing id, the original's handle and,
                                                // when valid, its block handle. These locator
                                                // changes live on the in-memory plan, so the caller
                                                // can find the clone after commit.
                                                if (cloneTargetBtr != null)
                                                {
                                                    cloneTargetBtr.AppendEntity(backupEntity);
                                                    tr.AddNewlyCreatedDBObject(backupEntity, true);
                                                    backedUpCount++;

                                                    if (originalTableForReadback != null)
                                                    {
                                                        tableClones[originalTableHandle!] = backupEntity.ObjectId;
                                                    }

                                                    if (backupRecord.BackupLocator == null)
                                                    {
                                                        backupRecord.BackupLocator = new EntityLocator();
                                                    }
                                                    backupRecord.BackupLocator.Handle = backupEntity.Handle.ToString();
                                                    backupRecord.BackupLocator.DrawingId = !string.IsNullOrEmpty(drawingId) ? drawingId : plan.DrawingId;
                                                    backupRecord.BackupLocator.OwnerHandle = baseEnt.Handle.ToString();
                                                    if (baseEnt.BlockId.IsValid)
                                                    {
                                                        backupRecord.BackupLocator.BlockDefinitionHandle = baseEnt.BlockId.Handle.ToString();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else if (backupRecord.Strategy == BackupStrategy.SplitProxy)
                                    {
                                        // 克隆原图元作为写回对象，原图元移入备份图层
                                        var clonedOrig = ((Gssoft.Gscad.Runtime.RXObject)baseEnt).Clone() as Entity;
                                        // Split proxy swaps roles. The clone stays on the original
                                        // layer and takes the translation, while the original
                                        // entity moves untouched to the backup layer.
                                        if (clonedOrig != null)
                                        {
                                            try
                                            {
                                                // The layer is copied explicitly onto the clone. If
                                                // the copy fails, the clone keeps whatever layer it
                                                // came out of Clone with.
                                                clonedOrig.LayerId = baseEnt.LayerId;
                                            }
                                            catch { }

                                            var ownerBtrForClone =
                                                tr.GetObject(baseEnt.BlockId, OpenMode.ForWrite) as BlockTableRecord;
                                            if (ownerBtrForClone != null)
                                            {
                                                ownerBtrForClone.AppendEntity(clonedOrig);
                                                tr.AddNewlyCreatedDBObject(clonedOrig, true);

                                                SetLayerSafe(tr, db, baseEnt, backupLayerName);
                                                backedUpCount++;

                                                // 后续写入以克隆图元为操作对象
                                                dbObj = clonedOrig;
                                                // From here on, dbObj and baseEnt point at the
                                                // clone, so ApplyOperation writes the translation
                                                // into the clone and not the backed-up original.
                                                baseEnt = clonedOrig;
                                            }
                                        }
                                    }
                                }

                                // 属性块原位仅替换 AttributeReference 实例内容，绝不修改块定义。
                                if (op.Mode == WritebackMode.AttributeInstance)
                                {
                                    // AttributeInstance requires an attribute reference target. It
                                    // snapshots the text into the extension dictionary before
                                    // writing, and the snapshot throws if the attribute no longer
                                    // holds the plan's original.
                                    var attr = dbObj as AttributeReference;
                                    if (attr == null)
                                    {
                                        throw new System.InvalidOperationException(
                                            "目标不是属性引用。");
                                    }
                                    BackupSingleLineAttribute(
                                        tr, attr, op.OriginalText, op.TranslatedText);
                                    backedUpCount++;
                                }

                                // 应用原地责任写回
                                ApplyOperation(tr, db, dbObj, op);

                                // An associative dimension must keep its exact reactors, style, and numeric measurement.
                                if (targetDimension != null)
                                {
                                    // After the write, a dimension must keep the same reactor
                                    // count and style, and a finite measurement within a relative
                                    // tolerance of 1e-9 (absolute below 1). Example: an expected
                                    // measurement of 1000 allows drift up to 1e-6.
                                    var currentReactors = targetDimension.GetPersistentReactorIds()
                                        ?? new ObjectIdCollection();
                                    if (expectedDimensionReactors!.Count != currentReactors.Count
                                        || targetDimension.DimensionStyle != expectedDimensionStyle
                                        || double.IsNaN(targetDimension.Measurement)
                                        || double.IsInfinity(targetDimension.Measurement)
                                        || Math.Abs(targetDimension.Measurement - expectedMeasurement)
                                            > 1e-9 * Math.Max(1.0, Math.Abs(expectedMeasurement)))
                                        throw new System.InvalidOperationException(
                                            "尺寸标注的关联、样式或测量值异常，已回滚。");
                                    // Every original reactor must still be present, since equal
                                    // counts alone would not show a reactor that was replaced.
                                    foreach (ObjectId owner in expectedDimensionReactors)
                                    {
                                        if (!currentReactors.Contains(owner))
                                            throw new System.InvalidOperationException(
                                                "尺寸标注关联发生变化，已回滚。");
                                    }
                                }

                                // An in-place operation counts as applied only after its
                                // type-specific write and the dimension checks succeed.
                                appliedCount++;
                                if (!string.IsNullOrWhiteSpace(op.UnitId) && !result.AppliedUnitIds.Contains(op.UnitId))
                                {
                                    result.AppliedUnitIds.Add(op.UnitId);
                                }
                            }
                        }
                    }

                    // 所有备份图元已写入完成，对备份图层执行锁定并关闭，确保安全
                    LockBackupLayers(tr, db, backupLayers);

                    // The backup layers are locked before commit, so a failure while locking them
                    // still aborts the writeback.
                    tr.Commit();
                    result.Success = true;
                    result.AppliedCount = appliedCount;
                    result.BackedUpCount = backedUpCount;
                    result.SkippedCount = skippedCount;
                }
                catch (Exception ex)
                {
                    // On any exception the transaction is aborted, undoing every database change
                    // made in it, and the counts and unit ids are cleared. Backup locators already
                    // written onto the plan's records are in-memory objects and are not reset
                    // here.
                    tr.Abort();

                    result.Success = false;
                    result.AppliedCount = 0;
                    result.AppliedUnitIds.Clear();
                    result.BackedUpCount = 0;
                    result.ErrorMessage = ex.Message;
                    try
                    {
                        // The full exception is appended, with a time stamp, to a log file in the
                        // temp folder. A failure to write the log is ignored so it cannot replace
                        // the original error.
                        var dbgPath = Path.Combine(Path.GetTempPath(), "drarazo-batch-debug.log");
                        File.AppendAllText(dbgPath, string.Format("[{0}] WRITEBACK-FAIL {1}: {2}{3}", DateTime.Now.ToString("HH:mm:ss"), db != null ? db.Filename : "?", ex.GetType().FullName, Environment.NewLine + ex.ToString() + Environment.NewLine));
                    }
                    catch { }
                }
            }
            return result;
        }

        /// <summary>
        /// Reports whether a table cell belongs to a merged region spanning more than one cell. It
        /// tries the cell's GetMergeRange first, then IsMergedCell if that throws. readable says
        /// whether either call gave an answer, so a false return with readable false means unknown,
        /// not unmerged.
        /// </summary>
        internal static bool TryReadMergeRange(Table table, int row, int col, out CellRange range, out bool readable)
        {
            range = null;
            readable = false;
            try
            {
                range = table.Cells[row, col].GetMergeRange();
                readable = true;
            }
            catch
            {
                range = null;
                readable = false;
            }

            // In the fallback, a merged answer with a non-null range is used, and a plain
            // not-merged answer counts as readable with no range. A merged answer without a usable
            // range stays unreadable.
            if (!readable)
            {
                try
                {
                    CellRange currentRange;
                    bool isMerged = table.IsMergedCell(row, col, out currentRange);
                    if (isMerged && currentRange != null && !currentRange.IsNull)
                    {
                        range = currentRange;
                        readable = true;
                    }
                    else if (!isMerged)
                    {
                        range = null;
                        readable = true;
                    }
                }
                catch
                {
                    range = null;
                    readable = false;
                }
            }

            if (!readable || range == null) return false;
            // A range counts as merged only if it covers more than one row or column. Example:
            // rows 2 to 2 and columns 1 to 3 is merged, while a one-cell range is not.
            return range.BottomRow > range.TopRow || range.RightColumn > range.LeftColumn;
        }

        /// <summary>
        /// Clones a table and checks that the clone matches the source in row and column counts,
        /// row heights, column widths, cell text, content types, content counts and merge ranges
        /// before it is used as a backup. Any difference, or an unreadable merge state, disposes
        /// the clone and throws, which aborts the whole writeback.
        /// </summary>
        private static Table CloneTableForBackup(Table source)
        {
            if (source == null)
                throw new System.InvalidOperationException("备份克隆的源表格为空");
            var clone = ((Gssoft.Gscad.Runtime.RXObject)source).Clone() as Table;
            if (clone == null)
                throw new System.InvalidOperationException("整表实体克隆失败，拒绝写回");
            try
            {
                if (clone.Rows.Count != source.Rows.Count || clone.Columns.Count != source.Columns.Count)
                    throw new System.InvalidOperationException("整表备份尺寸不一致");
                for (int row = 0; row < source.Rows.Count; row++)
                {
                    if (clone.Rows[row].Height != source.Rows[row].Height)
                        throw new System.InvalidOperationException("整表备份行高不一致");
                    for (int col = 0; col < source.Columns.Count; col++)
                    {
                        // Column widths are compared inside the row loop, so they are checked once
                        // per row along with each cell's text, content types and content count.
                        if (clone.Columns[col].Width != source.Columns[col].Width
                            || clone.Cells[row, col].TextString != source.Cells[row, col].TextString
                            || clone.Cells[row, col].ContentTypes != source.Cells[row, col].ContentTypes
                            || clone.Cells[row, col].Contents.Count != source.Cells[row, col].Contents.Count)
                            throw new System.InvalidOperationException("整表备份单元格内容不一致");
                        CellRange spoilt, line;
                        bool spoiltReadable, lineReadable;
                        bool spoiltMerged = TryReadMergeRange(source, row, col, out spoilt, out spoiltReadable);
                        bool lineMerged = TryReadMergeRange(clone, row, col, out line, out lineReadable);
                        // Both tables must give a readable merge state for every cell. Range
                        // bounds are compared only when both report the cell as merged.
                        if (!spoiltReadable || !lineReadable)
                            throw new System.InvalidOperationException("整表备份合并状态不可读取");
                        if (spoiltMerged != lineMerged || (spoiltMerged
                            && (spoilt.TopRow != line.TopRow || spoilt.LeftColumn != line.LeftColumn
                                || spoilt.BottomRow != line.BottomRow || spoilt.RightColumn != line.RightColumn)))
                            throw new System.InvalidOperationException("整表备份合并范围不一致");
                    }
                }
            }
            catch { clone.Dispose(); throw; }
            return clone;
        }

        /// <summary>
        /// Chooses the in-place writer by entity type. Attribute references and plain single-line
        /// text share one writer, which tests for attributes itself. MText and multileaders have
        /// their own writers, dimensions and table cells are written inline, and any other type
        /// throws NotSupportedException.
        /// </summary>
        private static void ApplyOperation(Transaction tr, Database db, DBObject dbObj, WritebackOperation op)
        {
            var attr = dbObj as AttributeReference;
            if (attr != null)
            {
                ApplyDbTextOrAttributeOperation(tr, db, attr, op);
            }
            else
            {
                var dt = dbObj as DBText;
                if (dt != null)
                {
                    ApplyDbTextOrAttributeOperation(tr, db, dt, op);
                }
                else
                {
                    var mt = dbObj as MText;
                    if (mt != null)
                    {
                        ApplyMTextOperation(tr, db, mt, op);
                    }
                    else
                    {
                        var ml = dbObj as MLeader;
                        if (ml != null)
                        {
                            ApplyMLeaderOperation(tr, db, ml, op);
                        }
                        else
                        {
                            var table = dbObj as Table;
                            var dim = dbObj as Dimension;
                            if (dim != null)
                            {
                                // A dimension is rewritten only for InPlace with a full clone,
                                // only while its text still equals the plan's original, and only
                                // when the core composer rebuilds exactly the planned translation
                                // from the original and the two annotation style properties.
                                if (op.Mode != WritebackMode.InPlace ||
                                    op.BackupStrategy != BackupStrategy.FullEntityClone ||
                                    dim.DimensionText != op.OriginalText ||
                                    op.StyleProperties == null ||
                                    !op.StyleProperties.TryGetValue("DimensionAnnotationSource", out var source) ||
                                    !op.StyleProperties.TryGetValue("DimensionAnnotationTranslation", out var translation) ||
                                    !DimensionAnnotation.TryCompose(op.OriginalText, source, translation, out var composed) ||
                                    composed != op.TranslatedText)
                                    throw new System.InvalidOperationException("尺寸标注已变化或说明无法安全重组，已取消写回。");
                                // The measurement is captured, the text is set and the dimension
                                // block is recomputed. A measurement that is not finite before or
                                // after, or that moves beyond the 1e-9 relative tolerance, throws.
                                var measurement = dim.Measurement;
                                dim.DimensionText = composed;
                                dim.RecomputeDimensionBlock(true);
                                if (double.IsNaN(measurement) || double.IsInfinity(measurement) ||
                                    double.IsNaN(dim.Measurement) || double.IsInfinity(dim.Measurement) ||
                                    Math.Abs(dim.Measurement - measurement) > 1e-9 * Math.Max(1.0, Math.Abs(measurement)))
                                    throw new System.InvalidOperationException("尺寸测量值异常，已回滚标注写回。");
                            }
                            else if (table != null)
                            {
                                // Row and column come from the target locator. A missing locator
                                // gives -1, which fails the bounds check.
                                int row = op.Target != null ? op.Target.TableRow : -1;
                                int col = op.Target != null ? op.Target.TableColumn : -1;
                                if (row < 0 || row >= table.Rows.Count || col < 0 || col >= table.Columns.Count)
                                    throw new System.InvalidOperationException(string.Format("表格单元格定位越界 (OperationId={0}, Row={1}, Col={2}, Rows={3}, Cols={4})", op.OperationId, row, col, table.Rows.Count, table.Columns.Count));

                                CellRange mergeRange;
                                bool mergeReadable;
                                bool merged = TryReadMergeRange(table, row, col, out mergeRange, out mergeReadable);
                                // An unknown merge state is refused, and so is any cell of a
                                // merged region other than its top-left anchor.
                                if (!mergeReadable)
                                    throw new System.InvalidOperationException(string.Format("表格合并状态不可读取，拒绝写回 (OperationId={0}, Row={1}, Col={2})", op.OperationId, row, col));
                                if (merged && (mergeRange.TopRow != row || mergeRange.LeftColumn != col))
                                    throw new System.InvalidOperationException(string.Format("表格单元格是合并区的非锚点位置，拒绝写回 (OperationId={0}, Row={1}, Col={2})", op.OperationId, row, col));

                                var cell = table.Cells[row, col];
                                // The cell must report itself editable (a null answer counts as
                                // not editable), hold exactly one content, and have content type
                                // Value only.
                                bool? editable = cell.IsContentEditable;
                                int contentCount = cell.Contents.Count;
                                if (!editable.GetValueOrDefault() || cell.ContentTypes != CellContentTypes.Value || contentCount != 1)
                                    throw new System.InvalidOperationException(string.Format("表格单元格内容不可编辑，拒绝写回 (OperationId={0}, Row={1}, Col={2})", op.OperationId, row, col));

                                // GenerateLayout reflows the table after the text change. If it
                                // fails, the plan is aborted with the cell position in the
                                // message.
                                cell.TextString = op.TranslatedText ?? string.Empty;
                                try
                                {
                                    table.GenerateLayout();
                                }
                                catch (Exception ex)
                                {
                                    throw new System.InvalidOperationException(string.Format("表格单元格改写后重排失败 (OperationId={0}, Row={1}, Col={2}): {3}", op.OperationId, row, col, ex.Message), ex);
                                }
                            }
                            else
                            {
                                throw new NotSupportedException(string.Format("暂不支持写回的实体类型: {0}", dbObj.GetType().FullName));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the translation into single-line text or an attribute reference and then restores
        /// the geometry the text had before. Position, alignment point, justification modes and
        /// rotation are saved first. The text is written, through WriteAttributeText for multiline
        /// attributes. Style overrides are applied, the saved values are put back, and
        /// AdjustAlignment runs again for text that is not left-baseline justified.
        /// </summary>
        private static void ApplyDbTextOrAttributeOperation(Transaction tr, Database db, DBText dt, WritebackOperation op)
        {
            var originalPos = dt.Position;
            var originalAlign = dt.AlignmentPoint;
            var originalHorizontalMode = dt.HorizontalMode;
            var originalVerticalMode = dt.VerticalMode;
            var originalRotation = dt.Rotation;
            // Align and Fit use both points, so both are restored. Other non-default
            // justifications restore only the alignment point, and left-baseline text restores
            // only the position.
            var hasCustomAlignment = originalHorizontalMode == TextHorizontalMode.TextAlign ||
                                      originalHorizontalMode == TextHorizontalMode.TextFit;
            var needsAlign = hasCustomAlignment ||
                              originalHorizontalMode != TextHorizontalMode.TextLeft ||
                              originalVerticalMode != TextVerticalMode.TextBase;
            var requestedText = op.TranslatedText ?? string.Empty;

            // Only plain text gets the CJK style. Attribute references keep their own style.
            var attr = dt as AttributeReference;
            if (attr == null && ContainsCjk(requestedText))
            {
                AssignCjkStyleIfPossible(dt, tr, db);
            }

            if (attr != null && attr.IsMTextAttribute)
            {
                WriteAttributeText(attr, requestedText);
            }
            else
            {
                dt.TextString = requestedText;
            }

            // Style overrides may change the height. Rotation and justification are reset after
            // them.
            ApplyStyleProperties(dt, op);

            // 写入 TextString 后恢复原旋转与对齐方式，避免译文与引线等关联图元错位
            dt.Rotation = originalRotation;
            dt.HorizontalMode = originalHorizontalMode;
            dt.VerticalMode = originalVerticalMode;

            // 原对齐文字长度变化会漂移插入点指针，需要原地刷新坐标定位
            if (hasCustomAlignment)
            {
                dt.Position = originalPos;
                dt.AlignmentPoint = originalAlign;
            }
            else if (needsAlign)
            {
                dt.AlignmentPoint = originalAlign;
            }
            else
            {
                dt.Position = originalPos;
            }

            // AdjustAlignment recomputes the position from the restored alignment point. A failure
            // throws with the handle and the original modes.
            if (needsAlign)
            {
                try
                {
                    dt.AdjustAlignment(db);
                }
                catch (Exception ex)
                {
                    throw new System.InvalidOperationException(string.Format("图元 {0} 对齐重算失败 (HorizontalMode={1}, VerticalMode={2}): {3}", op.Target != null ? op.Target.Handle : dt.Handle.ToString(), originalHorizontalMode, originalVerticalMode, ex.Message), ex);
                }
            }
        }

        /// <summary>
        /// Writes normalized translated contents into an MText, then restores its attachment,
        /// rotation and location. The normalizer receives the original height and an applied
        /// height, which is the TextHeight style property when it parses as finite positive.
        /// </summary>
        private static void ApplyMTextOperation(Transaction tr, Database db, MText mt, WritebackOperation op)
        {
            var originalLoc = mt.Location;
            var originalAttach = mt.Attachment;
            var originalRotation = mt.Rotation;
            var originalTextHeight = mt.TextHeight;
            var requestedText = op.TranslatedText ?? string.Empty;
            if (ContainsCjk(requestedText))
            {
                AssignCjkStyleIfPossible(mt, tr, db);
            }

            double appliedHeight = originalTextHeight;
            string? callerHeightProp;
            double callerParsedHeight;
            if (op.StyleProperties != null && op.StyleProperties.TryGetValue("TextHeight", out callerHeightProp) && TranslationTextHeightNormalizer.TryParseFinitePositiveHeight(callerHeightProp, out callerParsedHeight))
            {
                appliedHeight = callerParsedHeight;
            }

            mt.Contents = TranslationTextHeightNormalizer.NormalizeMTextContents(requestedText, originalTextHeight, appliedHeight);
            ApplyStyleProperties(mt, op);

            // Attachment, rotation and location are restored last, after the contents and style
            // overrides have been applied.
            mt.Attachment = originalAttach;
            mt.Rotation = originalRotation;
            mt.Location = originalLoc;
        }

        /// <summary>
        /// Rewrites the MText content of a multileader. Only InPlace with a full clone is accepted,
        /// the leader must hold MText content, and its current contents must equal the plan's
        /// original exactly. Each failed condition throws and aborts the plan.
        /// </summary>
        private static void ApplyMLeaderOperation(Transaction tr, Database db, MLeader leader, WritebackOperation op)
        {
            if (op.Mode != WritebackMode.InPlace
                || op.BackupStrategy != BackupStrategy.FullEntityClone)
            {
                throw new InvalidOperationException("多重引线文字仅支持原地替换，已取消写回。");
            }
            if (leader.ContentType != ContentType.MTextContent)
            {
                throw new InvalidOperationException("多重引线内容不是多行文字，已取消写回。");
            }

            // The MText taken from the leader is edited, assigned back to the leader, and then
            // disposed by the using block.
            using (var text = leader.MText)
            {
                if (text == null || !string.Equals(text.Contents, op.OriginalText ?? string.Empty, StringComparison.Ordinal))
                    throw new InvalidOperationException("多重引线文字已变化，已取消写回。");
                var translation = op.TranslatedText ?? string.Empty;
                if (ContainsCjk(translation))
                {
                    // For CJK text, both the leader and its MText are pointed at the dedicated
                    // style. A null style id throws.
                    var style = EnsureCjkTranslationStyle(tr, db);
                    if (style.IsNull) throw new InvalidOperationException("无法取得可靠中文字体样式，已取消写回。");
                    leader.TextStyleId = style;
                    text.TextStyleId = style;
                }
                // The same height is passed as both the original and the applied height, so the
                // leader's current height is kept.
                double appliedHeight = text.TextHeight;
                text.Contents = TranslationTextHeightNormalizer.NormalizeMTextContents(translation, appliedHeight, appliedHeight);
                leader.MText = text;
            }

            // Coloring is best-effort for unusual color environments.
            string? targetColorIndexProp;
            int targetColorIndex;
            // Only color indexes 1 to 7 are used. Unparsable or out-of-range values are ignored,
            // and a failure while setting the color is swallowed.
            if (op.StyleProperties != null && op.StyleProperties.TryGetValue("TargetColorIndex", out targetColorIndexProp) && int.TryParse(targetColorIndexProp, out targetColorIndex) && targetColorIndex >= 1 && targetColorIndex <= 7)
            {
                try
                {
                    leader.TextColor = Gssoft.Gscad.Colors.Color.FromColorIndex(
                        Gssoft.Gscad.Colors.ColorMethod.ByAci, (short)targetColorIndex);
                }
                catch { }
            }
        }

        /// <summary>
        /// Applies optional TextHeight and TargetColorIndex overrides from the operation's style
        /// properties to any entity. The height must parse as finite positive and the color must be
        /// an integer from 1 to 7. A null or empty property dictionary changes nothing.
        /// </summary>
        private static void ApplyStyleProperties(Entity entity, WritebackOperation op)
        {
            if (entity == null || op.StyleProperties == null || op.StyleProperties.Count == 0) return;

            string? heightStr;
            double height;
            if (op.StyleProperties.TryGetValue("TextHeight", out heightStr) && TranslationTextHeightNormalizer.TryParseFinitePositiveHeight(heightStr, out height))
            {
                // An attribute reference is also DBText, so its height is set twice to the same
                // value.
                var dt = entity as DBText;
                if (dt != null) dt.Height = height;
                var mt = entity as MText;
                if (mt != null) mt.TextHeight = height;
                var attr = entity as AttributeReference;
                if (attr != null) attr.Height = height;
            }

            string? colorIdxStr;
            int colorIdx;
            if (op.StyleProperties.TryGetValue("TargetColorIndex", out colorIdxStr) && int.TryParse(colorIdxStr, out colorIdx) && colorIdx >= 1 && colorIdx <= 7)
            {
                try { entity.ColorIndex = colorIdx; }
                catch { }
            }
        }

        /// <summary>
        /// 判定拆解单元是否走双语附加写回模式（BilingualAppend）
        /// </summary>
        public static bool UseTransLayerAppend(TranslationUnitType unitType)
        {
            // Returns true only for TextEntity and BlockAttribute unit types.
            return unitType == TranslationUnitType.TextEntity ||
                   unitType == TranslationUnitType.BlockAttribute;
        }

        /// <summary>
        /// Points single-line text or MText at the dedicated CJK style and leaves other entity
        /// types unchanged. It throws when no style can be obtained, which aborts the writeback.
        /// </summary>
        private static void AssignCjkStyleIfPossible(Entity entity, Transaction tr, Database db)
        {
            if (entity == null) return;

            var cjkStyleId = EnsureCjkTranslationStyle(tr, db);
            if (cjkStyleId.IsNull)
                throw new InvalidOperationException(
                    "无法取得可靠中文字体样式，已取消写回。");

            // DBText and MText are the only types handled. The DBText branch returns early, so an
            // entity is never styled twice.
            var dbTextEntity = entity as DBText;
            if (dbTextEntity != null)
            {
                dbTextEntity.TextStyleId = cjkStyleId;
                return;
            }

            var mTextEntity = entity as MText;
            if (mTextEntity != null)
            {
                mTextEntity.TextStyleId = cjkStyleId;
            }
        }

        /// <summary>
        /// Picks the first candidate font present in the Windows Fonts folder. An existing
        /// DRARAZO_TRANS_CJK style is repointed to that file with its big font cleared; otherwise
        /// the style is created. No font at all throws.
        /// </summary>
        private static ObjectId EnsureCjkTranslationStyle(Transaction tr, Database db)
        {
            // The candidates are checked in order against the Windows Fonts folder, and the first
            // file present wins. Only the file name, not the full path, is stored in the style.
            var fontDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
            // Candidate CJK fonts, in order of preference.
            var cjkFontCandidates = new[]
            {
                "simfang.ttf",
                "simsun.ttc",
                "msyh.ttc"
            };
            string? cjkFontFile = null;
            foreach (var candidate in cjkFontCandidates)
            {
                if (File.Exists(Path.Combine(fontDir, candidate)))
                {
                    cjkFontFile = candidate;
                    break;
                }
            }

            // With no candidate present, this throws before the style table is touched, so
            // translated CJK text is not written with a font that would show question marks.
            if (cjkFontFile == null)
                throw new InvalidOperationException(
                    "译文包含中文，但本机没有可用的中文字体（仿宋/宋体/微软雅黑）；已取消写回，避免生成问号译文。");

            var textStyles = tr.GetObject(db.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;
            if (textStyles == null)
                throw new InvalidOperationException("无法读取图纸文字样式表。");
            // An existing style of this name is reused but pointed at the chosen file with its big
            // font cleared. A style edited in the drawing is therefore corrected on each run.
            if (textStyles.Has("DRARAZO_TRANS_CJK"))
            {
                var existing = tr.GetObject(
                    textStyles["DRARAZO_TRANS_CJK"],
                    OpenMode.ForWrite) as TextStyleTableRecord;
                if (existing == null)
                    throw new InvalidOperationException("无法读取 DRARAZO_TRANS_CJK 文字样式。");
                if (!string.Equals(
                    existing.FileName, cjkFontFile, StringComparison.OrdinalIgnoreCase))
                    existing.FileName = cjkFontFile;
                if (!string.IsNullOrEmpty(existing.BigFontFileName))
                    existing.BigFontFileName = string.Empty;
                return existing.ObjectId;
            }

            // For a new style, the table is opened for write and the working database is switched
            // to db for the add. The previous working database is restored in finally, even when
            // the add fails.
            textStyles.UpgradeOpen();

            var previousWdb = Gssoft.Gscad.DatabaseServices.HostApplicationServices.WorkingDatabase;
            var changedWdb = !ReferenceEquals(previousWdb, db);
            try
            {
                if (changedWdb)
                    Gssoft.Gscad.DatabaseServices.HostApplicationServices.WorkingDatabase = db;
                var record = new TextStyleTableRecord();
                record.Name = "DRARAZO_TRANS_CJK";
                record.FileName = cjkFontFile;
                var id = textStyles.Add(record);
                tr.AddNewlyCreatedDBObject(record, true);
                return id;
            }
            catch (Exception exception)
            {
                // If adding the style throws, an existing style using one of the candidate fonts
                // is accepted instead. With none found, the failure is rethrown wrapped in a
                // refusal.
                var fallback = FindExistingCjkCapableStyle(tr, textStyles);
                if (fallback.IsNull)
                    throw new InvalidOperationException(
                        "中文字体样式创建失败，且没有可靠中文字体回退；已取消写回。",
                        exception);
                return fallback;
            }
            finally
            {
                if (changedWdb)
                    Gssoft.Gscad.DatabaseServices.HostApplicationServices.WorkingDatabase = previousWdb;
            }
        }

        /// <summary>
        /// Scans the text style table for a style whose font file name is one of the three
        /// candidates, resolves to that file in the Windows Fonts folder, exists on disk and has no
        /// big font. It returns the first match or ObjectId.Null, and any exception during the scan
        /// also yields Null.
        /// </summary>
        private static ObjectId FindExistingCjkCapableStyle(
            Transaction tr, TextStyleTable styles)
        {
            try
            {
                foreach (ObjectId id in styles)
                {
                    var record = tr.GetObject(
                        id, OpenMode.ForRead, false) as TextStyleTableRecord;
                    if (record == null) continue;
                    var file = record.FileName ?? string.Empty;
                    var fileName = Path.GetFileName(file);
                    if (!string.Equals(fileName, "simfang.ttf", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(fileName, "simsun.ttc", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(fileName, "msyh.ttc", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var fontDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
                    // A relative file name is resolved inside the Fonts folder, while a rooted
                    // path must equal the Fonts-folder path. Example: a style pointing at a copy
                    // of the same file in another folder does not match.
                    var reference = Path.IsPathRooted(file)
                        ? Path.GetFullPath(file)
                        : Path.GetFullPath(Path.Combine(fontDir, fileName));
                    var trusted = Path.GetFullPath(Path.Combine(fontDir, fileName));
                    var bigFontFile = record.BigFontFileName ?? string.Empty;
                    if (string.Equals(reference, trusted, StringComparison.OrdinalIgnoreCase)
                        && File.Exists(trusted) && string.IsNullOrEmpty(bigFontFile))
                        return id;
                }
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Returns true when any character falls in one of three code point ranges, and false for
        /// null or empty input. Its ranges differ from the ones EstimateRowWidth counts as full
        /// width.
        /// </summary>
        private static bool ContainsCjk(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            foreach (char c in value)
            {
                if ((c >= 0x2E80 && c <= 0x9FFF) ||
                    (c >= 0xAC00 && c <= 0xD7AF) ||
                    (c >= 0xF900 && c <= 0xFAFF))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Moves an entity to the named layer, scanning the layer table for a case-insensitive name
        /// match. An erased match is un-erased with Erase(false), and a missing layer is created
        /// with default properties. Failures to read, create or assign are swallowed, leaving the
        /// entity on its current layer.
        /// </summary>
        private static void SetLayerSafe(Transaction tr, Database db, Entity ent, string layerName)
        {
            if (ent == null || string.IsNullOrEmpty(layerName)) return;
            var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (lt == null) return;

            ObjectId layerId = ObjectId.Null;
            foreach (ObjectId id in lt)
            {
                LayerTableRecord? ltr = null;
                try
                {
                    ltr = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                }
                catch { continue; }

                if (ltr != null && string.Equals(ltr.Name, layerName, StringComparison.OrdinalIgnoreCase))
                {
                    layerId = id;
                    try
                    {
                        if (ltr.IsErased)
                        {
                            var ltrW = tr.GetObject(id, OpenMode.ForWrite) as LayerTableRecord;
                            if (ltrW != null) ltrW.Erase(false);
                        }
                    }
                    catch { }
                    break;
                }
            }

            if (layerId.IsNull)
            {
                try
                {
                    lt.UpgradeOpen();
                    var newLtr = new LayerTableRecord();
                    newLtr.Name = layerName;
                    layerId = lt.Add(newLtr);
                    tr.AddNewlyCreatedDBObject(newLtr, true);
                }
                catch { return; }
            }

            if (!layerId.IsNull)
            {
                try
                {
                    ent.LayerId = layerId;
                }
                catch { }
            }
        }

        /// <summary>
        /// Creates the translation layer with color index 1, plottable and on, when no layer of
        /// that name exists. An existing layer keeps its current properties.
        /// </summary>
        private static void EnsureTransLayer(Transaction tr, Database db)
        {
            string transName = "DRARAZO_TRANS";
            var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (lt == null) return;

            if (lt.Has(transName)) return;
            lt.UpgradeOpen();
            var newLtr = new LayerTableRecord();
            newLtr.Name = transName;
            newLtr.Color = Gssoft.Gscad.Colors.Color.FromColorIndex(
                Gssoft.Gscad.Colors.ColorMethod.ByAci, 1);
            newLtr.IsPlottable = true;
            newLtr.IsOff = false;
            lt.Add(newLtr);
            tr.AddNewlyCreatedDBObject(newLtr, true);
        }

        /// <summary>
        /// Builds, but does not add to the database, a single-line text or MText that carries the
        /// translation beside the source on the translation layer. It copies the source's style,
        /// rotation, height and justification. Placement comes from OffsetBilingual using
        /// BilingualPosition (default Below) and BilingualOffsetRatio (default 1, positive values
        /// only). Any other source type returns null.
        /// </summary>
        private static Entity? BuildBilingualTransEntity(Transaction tr, Database db, Entity source, WritebackOperation op)
        {
            string pos = "Below";
            double ratio = 1.0;
            if (op.StyleProperties != null)
            {
                string? posProp;
                if (op.StyleProperties.TryGetValue("BilingualPosition", out posProp) && !string.IsNullOrWhiteSpace(posProp))
                {
                    pos = posProp.Trim();
                }
                string? ratioProp;
                double parsedRatio;
                if (op.StyleProperties.TryGetValue("BilingualOffsetRatio", out ratioProp) && double.TryParse(ratioProp, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedRatio) && parsedRatio > 0)
                {
                    ratio = parsedRatio;
                }
            }

            var translation = op.TranslatedText ?? string.Empty;
            var srcDt = source as DBText;
            if (srcDt != null)
            {
                var clone = new DBText();
                clone.SetDatabaseDefaults(db);
                SetLayerSafe(tr, db, clone, "DRARAZO_TRANS");
                clone.TextStyleId = srcDt.TextStyleId;
                if (ContainsCjk(translation))
                {
                    AssignCjkStyleIfPossible(clone, tr, db);
                }
                clone.Rotation = srcDt.Rotation;
                clone.Height = srcDt.Height;
                clone.WidthFactor = srcDt.WidthFactor;
                clone.HorizontalMode = srcDt.HorizontalMode;
                clone.VerticalMode = srcDt.VerticalMode;
                // The text is set before placement. Placement then follows the same three
                // justification cases the in-place writer uses.
                clone.TextString = translation;

                var cloneCustomHorzMode = srcDt.HorizontalMode == TextHorizontalMode.TextAlign ||
                                          srcDt.HorizontalMode == TextHorizontalMode.TextFit;
                var cloneHasAlignment = cloneCustomHorzMode ||
                                        srcDt.HorizontalMode != TextHorizontalMode.TextLeft ||
                                        srcDt.VerticalMode != TextVerticalMode.TextBase;
                // A non-positive source width factor is replaced by 0.7, but only for width
                // estimates. The clone itself keeps the source factor.
                double cloneWidthFactor = srcDt.WidthFactor > 0 ? srcDt.WidthFactor : 0.7;
                var srcText = op.OriginalText ?? string.Empty;
                // For Align or Fit, the offset is computed from Position with anchor 0, and the
                // same shift is added to the alignment point so the text keeps its fitted span.
                if (cloneCustomHorzMode)
                {
                    var offCP = OffsetBilingual(srcDt.Position, srcDt.Rotation, srcDt.Height,
                        cloneWidthFactor, srcText, translation, pos, ratio, 0.0);
                    var cdel = offCP - srcDt.Position;
                    clone.Position = offCP;
                    clone.AlignmentPoint = srcDt.AlignmentPoint + cdel;
                }
                else if (cloneHasAlignment)
                {
                    // Other justified text is offset from its alignment point, using an anchor
                    // fraction taken from the justification, and both points get the result.
                    // Execute later runs AdjustAlignment once the clone is in the database.
                    double anchorFrac = HorizontalAnchorFrac(srcDt.HorizontalMode);
                    var offCP = OffsetBilingual(srcDt.AlignmentPoint, srcDt.Rotation, srcDt.Height,
                        cloneWidthFactor, srcText, translation, pos, ratio, anchorFrac);
                    clone.Position = offCP;
                    clone.AlignmentPoint = offCP;
                }
                else
                {
                    var offCP = OffsetBilingual(srcDt.Position, srcDt.Rotation, srcDt.Height,
                        cloneWidthFactor, srcText, translation, pos, ratio, 0.0);
                    clone.Position = offCP;
                }
                return clone;
            }

            var srcMt = source as MText;
            if (srcMt != null)
            {
                var clone = new MText();
                clone.SetDatabaseDefaults(db);
                SetLayerSafe(tr, db, clone, "DRARAZO_TRANS");
                clone.TextStyleId = srcMt.TextStyleId;
                if (ContainsCjk(translation))
                {
                    AssignCjkStyleIfPossible(clone, tr, db);
                }
                clone.Rotation = srcMt.Rotation;
                clone.TextHeight = srcMt.TextHeight;
                clone.Attachment = srcMt.Attachment;
                double cloneMtAppliedH = srcMt.TextHeight;
                string? cloneMtCallerH;
                double cloneMtCallerParsed;
                if (op.StyleProperties != null && op.StyleProperties.TryGetValue("TextHeight", out cloneMtCallerH) && TranslationTextHeightNormalizer.TryParseFinitePositiveHeight(cloneMtCallerH, out cloneMtCallerParsed))
                {
                    cloneMtAppliedH = cloneMtCallerParsed;
                }
                clone.Contents = TranslationTextHeightNormalizer.NormalizeMTextContents(translation, srcMt.TextHeight, cloneMtAppliedH);
                // A non-positive source height falls back to 2.5 for the offset, and the width
                // factor used for estimates is fixed at 0.7.
                double cloneMtRefHeight = srcMt.TextHeight > 0.0 ? srcMt.TextHeight : 2.5;
                clone.Location = OffsetBilingual(srcMt.Location, srcMt.Rotation, cloneMtRefHeight,
                    0.7, op.OriginalText ?? string.Empty, translation, pos, ratio,
                    MTextAnchorFrac(srcMt.Attachment));
                return clone;
            }

            return null;
        }

        // 单行文字水平对齐→横向锚比例
        private static double HorizontalAnchorFrac(TextHorizontalMode m)
        {
            // Center maps to 0.5 and right maps to 1. Every other mode, including Align, Fit and
            // Middle, maps to 0.
            if (m == TextHorizontalMode.TextCenter) return 0.5;
            if (m == TextHorizontalMode.TextRight) return 1.0;
            return 0.0;
        }

        // MText 附着点→横向锚比例
        private static double MTextAnchorFrac(AttachmentPoint a)
        {
            // Center attachments map to 0.5 and right attachments to 1. Left attachments and any
            // other value map to 0.
            switch (a)
            {
                case AttachmentPoint.TopCenter:
                case AttachmentPoint.MiddleCenter:
                case AttachmentPoint.BottomCenter:
                    return 0.5;
                case AttachmentPoint.TopRight:
                case AttachmentPoint.MiddleRight:
                case AttachmentPoint.BottomRight:
                    return 1.0;
                default:
                    return 0.0;
            }
        }

        // 沿图元旋转方向偏移
        private static Point3d OffsetBilingual(
            Point3d basePt,
            double rotation,
            double height,
            double widthFactor,
            string srcText,
            string transText,
            string pos,
            double ratio,
            double anchorFrac)
        {
            // The base offset is the height times (1 + 0.35 × ratio), capped at four heights.
            // Example: height 2.5 with ratio 1 gives 3.375, while ratio 20 would give 20 and is
            // capped at 10.
            double h = height;
            double offset = h * (1.0 + ratio * 0.35);
            double cap = h * 4.0;
            if (offset > cap) offset = cap;

            // The position word is trimmed and lowercased. Any value other than above, left or
            // right falls through to the below case.
            var dir = (pos ?? "Below").Trim().ToLowerInvariant();
            double cosA = Math.Cos(rotation);
            // Near-vertical text, where |sin| exceeds |cos|, is shifted along world X instead, by
            // height × (2 + 0.5 × ratio) capped at six heights. The shift is negative for left or
            // above and positive otherwise. Example: rotation 90°, height 2.5 and ratio 1 move
            // 6.25 in +X for below.
            if (Math.Abs(Math.Sin(rotation)) > Math.Abs(cosA))
            {
                double deepOffset = h * (2.0 + ratio * 0.5);
                if (deepOffset > h * 6.0) deepOffset = h * 6.0;
                double deepSign = (dir == "left" || dir == "above") ? -1.0 : 1.0;
                return basePt + new Vector3d(deepSign * deepOffset, 0.0, 0.0);
            }

            // Above moves perpendicular to the text direction, at rotation + 90°, by the base
            // offset.
            if (dir == "above")
            {
                double upAngle = rotation + (Math.PI / 2);
                return basePt + new Vector3d(Math.Cos(upAngle) * offset, Math.Sin(upAngle) * offset, 0.0);
            }

            if (dir == "right" || dir == "left")
            {
                // The source width uses the caller's width factor and the translation width uses
                // factor 1. The gap is height × (1 + 0.5 × ratio).
                double srcW = EstimateRowWidth(srcText, h, widthFactor);
                double redW = EstimateRowWidth(transText, h, 1.0);
                double gap = h * (1.0 + ratio * 0.5);

                double af = anchorFrac < 0 ? 0 : (anchorFrac > 1 ? 1 : anchorFrac);
                // Right clears the source's right edge and left clears its left edge, each by the
                // translation's own extent on that side; the sign below sets the direction.
                // Example: height 2.5, ratio 1, source "AB" at factor 0.7 (1.925), translation
                // "中文" (5), anchor 0, right: 1.925 + 0 + 3.75 = 5.675.
                double center = dir == "right"
                    ? srcW * (1.0 - af) + redW * af + gap
                    : srcW * af + redW * (1.0 - af) + gap;

                // If the side distance would exceed 15 heights, the translation is placed below
                // instead, using the base offset.
                if (center > h * 15.0)
                {
                    double below = rotation - (Math.PI / 2);
                    return basePt + new Vector3d(Math.Cos(below) * offset, Math.Sin(below) * offset, 0.0);
                }

                // Otherwise the distance is capped at both widths plus one height. For the example
                // above the cap is 1.925 + 5 + 2.5 = 9.425, so 5.675 stands.
                double rotCap = srcW + redW + h;
                if (center > rotCap) center = rotCap;
                double sign = dir == "right" ? 1.0 : -1.0;
                return basePt + new Vector3d(Math.Cos(rotation) * center * sign, Math.Sin(rotation) * center * sign, 0.0);
            }

            // Below, the default, moves by the base offset at rotation − 90°, downward relative to
            // the text.
            double angle = rotation - (Math.PI / 2);
            return basePt + new Vector3d(Math.Cos(angle) * offset, Math.Sin(angle) * offset, 0.0);
        }

        /// <summary>
        /// Estimates a row's width as units × height × width factor. Characters in three code point
        /// ranges count as 1 unit and all others as 0.55, with a minimum of 1 unit; null or empty
        /// text returns one height, and a non-positive factor counts as 1. Example: "ABC" at height
        /// 2 and factor 1 gives 1.65 × 2 = 3.3.
        /// </summary>
        private static double EstimateRowWidth(string? s, double height, double widthFactor)
        {
            if (string.IsNullOrEmpty(s)) return height;
            double units = 0.0;
            foreach (char c in s!)
            {
                bool cjk = (c >= 0x4E00 && c <= 0x9FFF) ||
                           (c >= 0x3040 && c <= 0x30FF) ||
                           (c >= 0xAC00 && c <= 0xD7AF);
                units += cjk ? 1.0 : 0.55;
            }
            if (units < 1.0) units = 1.0;
            double wf = widthFactor > 0 ? widthFactor : 1.0;
            return units * height * wf;
        }

        /// <summary>
        /// Makes sure a backup layer exists before entities are moved there. A new layer gets color
        /// index 8 and is created off and non-plottable. An existing one keeps its color but is
        /// un-erased, made non-plottable, turned off and unlocked so it can take entities during
        /// this run; LockBackupLayers locks it again before commit.
        /// </summary>
        private static void EnsureBackupLayer(Transaction tr, Database db, string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return;
            var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (lt == null) return;

            ObjectId layerId = ObjectId.Null;
            foreach (ObjectId id in lt)
            {
                LayerTableRecord? ltr = null;
                try
                {
                    ltr = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                }
                catch { continue; }
                if (ltr != null && string.Equals(ltr.Name, layerName, StringComparison.OrdinalIgnoreCase))
                {
                    layerId = id;
                    break;
                }
            }

            if (layerId.IsNull)
            {
                lt.UpgradeOpen();
                var newLtr = new LayerTableRecord();
                newLtr.Name = layerName;
                // 备份层设为 8 号灰色，与正常图层颜色区分
                newLtr.Color = Gssoft.Gscad.Colors.Color.FromColorIndex(
                    Gssoft.Gscad.Colors.ColorMethod.ByAci, 8);
                newLtr.IsPlottable = false;
                newLtr.IsOff = true;
                layerId = lt.Add(newLtr);
                tr.AddNewlyCreatedDBObject(newLtr, true);
            }
            else
            {
                LayerTableRecord? ltrWrite = null;
                try
                {
                    ltrWrite = tr.GetObject(layerId, OpenMode.ForWrite) as LayerTableRecord;
                }
                catch { }
                if (ltrWrite != null)
                {
                    try
                    {
                        if (ltrWrite.IsErased) ltrWrite.Erase(false);
                    }
                    catch { }
                    if (ltrWrite.IsPlottable) ltrWrite.IsPlottable = false;
                    if (!ltrWrite.IsOff) ltrWrite.IsOff = true;
                    if (ltrWrite.IsLocked) ltrWrite.IsLocked = false;
                }
            }
        }

        /// <summary>
        /// Locks, turns off and marks non-plottable every backup layer collected at the start of
        /// Execute. Unlike the setup step, a missing layer or one that cannot be opened for write
        /// throws, which aborts the commit.
        /// </summary>
        private static void LockBackupLayers(Transaction tr, Database db, HashSet<string> backupLayers)
        {
            if (backupLayers == null || backupLayers.Count == 0) return;
            var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (lt == null)
            {
                throw new System.InvalidOperationException("无法读取图层表，拒绝提交写回");
            }

            foreach (var layerName in backupLayers)
            {
                if (string.IsNullOrEmpty(layerName)) continue;
                ObjectId layerId = ObjectId.Null;
                // The name lookup scans the table ignoring case, matching how EnsureBackupLayer
                // found or created the layer.
                foreach (ObjectId id in lt)
                {
                    LayerTableRecord? ltr = null;
                    try
                    {
                        ltr = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                    }
                    catch { continue; }
                    if (ltr != null && string.Equals(ltr.Name, layerName, StringComparison.OrdinalIgnoreCase))
                    {
                        layerId = id;
                        break;
                    }
                }

                if (layerId.IsNull)
                {
                    throw new System.InvalidOperationException("备份图层不存在，拒绝提交写回: " + layerName);
                }

                var ltrWrite = tr.GetObject(layerId, OpenMode.ForWrite) as LayerTableRecord;
                if (ltrWrite == null)
                {
                    throw new System.InvalidOperationException("备份图层无法写入，拒绝提交写回: " + layerName);
                }

                ltrWrite.IsLocked = true;
                ltrWrite.IsOff = true;
                ltrWrite.IsPlottable = false;
            }
        }
    }
}
