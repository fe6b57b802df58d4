/*
 * Applies a validated translation write-back plan to an AutoCAD drawing database inside one
 * transaction. It can replace text in place, append a bilingual copy, merge several texts into one
 * MText, or write an attribute. Before each write it keeps a recoverable copy of the original.
 * Execute first checks the drawing identity and the plan, prepares the backup layers, then walks
 * the operations. For each one it resolves the target handle, checks locks and block sharing,
 * makes the backup the operation's strategy calls for, and dispatches to an entity-specific
 * writer. Any exception aborts the transaction so no partial edit survives, while skipped
 * operations only add warnings; backup layers are locked just before commit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Drarazo.Core.Models.Contracts;
using Drarazo.Core.Processing;
using AcadDim = Autodesk.AutoCAD.DatabaseServices.Dimension;

namespace Drarazo.AutoCAD.Legacy
{
    /// <summary>
    /// Stateless: all working state lives in Execute's locals and in the transaction handed to each
    /// helper, so runs against different databases share nothing here.
    /// </summary>
    public static class ContractWritebackExecutor
    {
        /// <summary>
        /// Returns the visible text of an attribute: the MText contents for a multiline attribute,
        /// else TextString. A null attribute or null contents yield an empty string, so callers can
        /// compare with ordinal equality without null checks.
        /// </summary>
        internal static string ReadAttributeText(AttributeReference attribute)
        {
            if (attribute == null) return string.Empty;
            // Both conditions are needed because a multiline attribute may still report no MText
            // object; in that case the plain TextString is read instead.
            if (attribute.IsMTextAttribute && attribute.MTextAttribute != null)
                return attribute.MTextAttribute.Contents ?? string.Empty;
            return attribute.TextString ?? string.Empty;
        }

        /// <summary>
        /// Mirrors ReadAttributeText, so a value written here reads back as the same string.
        /// BackupSingleLineAttribute and RestoreSingleLineAttribute depend on that round trip when
        /// they compare stored and current text.
        /// </summary>
        internal static void WriteAttributeText(AttributeReference attribute, string text)
        {
            if (attribute == null) throw new ArgumentNullException("attribute");
            string value = text ?? string.Empty;
            if (attribute.IsMTextAttribute && attribute.MTextAttribute != null)
            {
                // The edited MText is assigned back to the attribute. TextString is then synced
                // from its plain text; a failure of that sync is swallowed, leaving the MText
                // contents as the written value.
                MText multiline = attribute.MTextAttribute;
                multiline.Contents = value;
                attribute.MTextAttribute = multiline;
                try { attribute.TextString = multiline.Text; } catch { }
            }
            else
            {
                attribute.TextString = value;
            }
        }

        /// <summary>
        /// Stores the pre-translation text in an Xrecord in the attribute's extension dictionary,
        /// so RestoreSingleLineAttribute can undo the write. The record holds four text values in a
        /// fixed order: original, tag, owner handle and translated text. Every refusal throws,
        /// which aborts the caller's whole transaction.
        /// </summary>
        internal static void BackupSingleLineAttribute(
            Transaction tr,
            AttributeReference attribute,
            string original,
            string translated)
        {
            if (attribute == null || original == null || translated == null)
                throw new InvalidOperationException("属性文字已变化或不支持多行属性，拒绝写回。");
            // Length cap depends on attribute kind. For example, a 201-character original throws
            // on a plain attribute, but the same text passes on a multiline attribute, whose cap
            // is 500. Any CR or LF in either string also refuses, so only single-line text is
            // backed up.
            int limit = attribute.IsMTextAttribute ? 500 : 200;
            if (original.Length > limit || translated.Length > limit
                || original.IndexOfAny(new[] { '\r', '\n' }) >= 0
                || translated.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                throw new InvalidOperationException("属性文字已变化或不支持多行属性，拒绝写回。");
            if (attribute.IsMTextAttribute && attribute.MTextAttribute == null)
                throw new InvalidOperationException("属性文字已变化或不支持多行属性，拒绝写回。");
            // The drawing must still show exactly the text the plan was built from (ordinal
            // comparison). Otherwise the backup would record a value the user never saw
            // translated.
            if (!string.Equals(ReadAttributeText(attribute), original, StringComparison.Ordinal))
                throw new InvalidOperationException("属性文字已变化或不支持多行属性，拒绝写回。");

            // The extension dictionary is created on demand. This needs the attribute open for
            // write, which Execute does before calling here.
            if (attribute.ExtensionDictionary.IsNull)
                attribute.CreateExtensionDictionary();
            DBDictionary dict = (DBDictionary)tr.GetObject(attribute.ExtensionDictionary, OpenMode.ForWrite);
            Xrecord backup;
            string originalBackup = original;
            // A record from an earlier run is reused only if it names the same tag and owner
            // handle, and if its stored translation equals the current text. The first original in
            // old[0] is then carried forward. Example: A was translated to B, and B is now
            // translated to C; the record becomes A, tag, owner, C, so a restore still returns A.
            if (dict.Contains("DRARAZO_ATTRIBUTE_BACKUP_V1"))
            {
                backup = (Xrecord)tr.GetObject(dict.GetAt("DRARAZO_ATTRIBUTE_BACKUP_V1"), OpenMode.ForWrite);
                var old = backup.Data == null ? null : backup.Data.AsArray();
                if (old == null || old.Length != 4
                    || (string)old[1].Value != attribute.Tag
                    || ((string)old[2].Value != attribute.OwnerId.Handle.ToString())
                    || (string)old[3].Value != original)
                    throw new InvalidOperationException("属性备份与当前值不一致，拒绝覆盖。");
                originalBackup = (string)old[0].Value;
            }
            else
            {
                backup = new Xrecord();
                dict.SetAt("DRARAZO_ATTRIBUTE_BACKUP_V1", backup);
                tr.AddNewlyCreatedDBObject(backup, true);
            }
            // Data is replaced as a whole with group code 1 text values.
            // RestoreSingleLineAttribute reads them back by index 0 to 3, so the order must not
            // change.
            backup.Data = new ResultBuffer(
                new TypedValue(1, originalBackup),
                new TypedValue(1, attribute.Tag),
                new TypedValue(1, attribute.OwnerId.Handle.ToString()),
                new TypedValue(1, translated));
        }

        /// <summary>
        /// Undoes BackupSingleLineAttribute. It returns false and changes nothing when there is no
        /// record, when the record does not hold four strings, or when tag, owner or current text
        /// no longer match. The last case means the attribute was edited after the write-back.
        /// </summary>
        internal static bool RestoreSingleLineAttribute(Transaction tr, AttributeReference attribute)
        {
            if (attribute == null || attribute.ExtensionDictionary.IsNull) return false;
            if (attribute.IsMTextAttribute && attribute.MTextAttribute == null) return false;
            DBDictionary dict = tr.GetObject(
                attribute.ExtensionDictionary, OpenMode.ForWrite) as DBDictionary;
            if (dict == null || !dict.Contains("DRARAZO_ATTRIBUTE_BACKUP_V1")) return false;
            Xrecord marker = tr.GetObject(
                dict.GetAt("DRARAZO_ATTRIBUTE_BACKUP_V1"), OpenMode.ForWrite) as Xrecord;
            var values = marker == null || marker.Data == null ? null : marker.Data.AsArray();
            // The current text must still equal the stored translation (index 3). This keeps a
            // restore from overwriting a later manual edit.
            if (values == null || values.Length != 4
                || !(values[0].Value is string) || !(values[1].Value is string)
                || !(values[2].Value is string) || !(values[3].Value is string)
                || (string)values[1].Value != attribute.Tag
                || ((string)values[2].Value) != attribute.OwnerId.Handle.ToString()
                || (string)values[3].Value != ReadAttributeText(attribute))
                return false;
            // The original is written back first; then the dictionary entry is removed and the
            // Xrecord erased, so a second call finds no record and returns false.
            WriteAttributeText(attribute, (string)values[0].Value);
            dict.Remove("DRARAZO_ATTRIBUTE_BACKUP_V1");
            marker.Erase();
            return true;
        }

        /// <summary>
        /// Default overload that refuses edits to a dynamic block definition shared by more than
        /// one top-level reference.
        /// </summary>
        public static ContractWritebackExecutionResult Execute(Database db, Drarazo.Core.Models.Contracts.WritebackPlan plan)
        {
            return Execute(db, plan, false);
        }

        /// <summary>
        /// Identity and plan-validation failures come back as a result with Success false, and no
        /// transaction is opened. Argument nulls throw. Every failure inside the transaction is
        /// caught, aborted and reported through ErrorMessage.
        /// </summary>
        public static ContractWritebackExecutionResult Execute(Database db, Drarazo.Core.Models.Contracts.WritebackPlan plan, bool allowSharedDynamic)
        {
            if (db == null) throw new ArgumentNullException("db");
            if (plan == null) throw new ArgumentNullException("plan");

            var result = new ContractWritebackExecutionResult();

            // A blank identity means plan targets cannot be matched to this drawing, so the run
            // stops before opening a transaction.
            string currentDrawingId = CadDrawingIdentity.ResolveDrawingId(db, null);
            if (string.IsNullOrWhiteSpace(currentDrawingId))
            {
                result.Success = false;
                result.ErrorMessage = "无法可靠识别当前图纸唯一身份标识 (未保存图纸或无持久指纹)，写回执行器已安全拒绝执行 (Fail-closed)";
                return result;
            }

            // Errors and warnings from the validator are copied into the result even when
            // execution goes ahead, so the caller sees pre-check warnings alongside run-time ones.
            var validation = ContractWritebackPlanValidator.Validate(plan, currentDrawingId);
            if (validation.Errors != null)
            {
                result.ValidationErrors.AddRange(validation.Errors);
            }
            if (validation.Warnings != null)
            {
                result.ValidationWarnings.AddRange(validation.Warnings);
            }

            // Both flags must be true; a plan that is valid but marked non-executable is refused
            // the same way as an invalid one.
            if (!validation.IsValid || !validation.CanExecute)
            {
                result.Success = false;
                result.ErrorMessage = string.Format("写回计划安全预检未通过 (IsValid={0}, CanExecute={1})。错误数: {2} [{3}]",
                    validation.IsValid, validation.CanExecute,
                    validation.Errors != null ? validation.Errors.Count : 0,
                    validation.GetExecutionBlockReason());
                return result;
            }

            // An empty plan.DrawingId skips this plan-level check; each operation's own
            // Target.DrawingId is still compared below. Both comparisons ignore case.
            if (!string.IsNullOrEmpty(plan.DrawingId) && !string.Equals(plan.DrawingId, currentDrawingId, StringComparison.OrdinalIgnoreCase))
            {
                result.Success = false;
                result.ErrorMessage = string.Format("写回计划图纸标识 [{0}] 与当前图纸 [{1}] 不一致，已拒绝执行以防句柄串改",
                    plan.DrawingId, currentDrawingId);
                return result;
            }

            // Backup records are indexed by OperationId. A later record with the same id
            // overwrites an earlier one, and records without an id are dropped. Operations with no
            // record get a null rec below.
            var backupMap = new Dictionary<string, BackupRecord>();
            if (plan.BackupManifest != null && plan.BackupManifest.Records != null)
            {
                foreach (var br in plan.BackupManifest.Records)
                {
                    if (br != null && !string.IsNullOrEmpty(br.OperationId))
                        backupMap[br.OperationId] = br;
                }
            }

            // Counters go into the result only after a successful commit; on abort, applied and
            // backed-up counts are reset to zero.
            int developerAppliedCount = 0;
            int backedUpCount = 0;
            int skippedLockCount = 0;

            // Tracks absorbed members already moved in this run. When two multi-to-one operations
            // share a member, it is moved and counted only once.
            var processedBackupObjectIds = new HashSet<ObjectId>();
            // One backup clone per source table per run, keyed by the table's handle. Several cell
            // operations on the same table then share a single clone instead of stacking copies.
            var clonedTableBackups = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // Create all requested layers before entity changes. A
                    // failure leaves both entities and layer table untouched
                    // after AutoCAD aborts the whole transaction.
                    var preparedBackupLayers = new HashSet<string>();
                    // Only clone and move strategies need a backup layer. A record without a layer
                    // name uses DRARAZO_ORIG_BACKUP, the same default the operation branches use
                    // below.
                    foreach (var backup in backupMap.Values)
                    {
                        // Only these two strategies place entities on a backup layer. The set is
                        // case-sensitive, so names differing only in case both reach
                        // EnsureBackupLayer, which matches names without regard to case.
                        if (backup.Strategy == BackupStrategy.MoveToBackupLayer
                            || backup.Strategy == BackupStrategy.EntityClone)
                        {
                            string layer = !string.IsNullOrEmpty(backup.BackupLayerName)
                                ? backup.BackupLayerName : "DRARAZO_ORIG_BACKUP";
                            preparedBackupLayers.Add(layer);
                        }
                    }
                    // Layers are prepared before any entity changes. EnsureBackupLayer leaves them
                    // unlocked, so entities can be placed on them during the loop.
                    foreach (var layer in preparedBackupLayers)
                        EnsureBackupLayer(tr, db, layer);

                    if (plan.Operations != null)
                    {
                        foreach (var op in plan.Operations)
                        {
                            // Operations marked for human input or rejected are skipped silently:
                            // no warning and no count.
                            if (op == null ||
                                op.Mode == WritebackMode.HumanInput ||
                                op.Mode == WritebackMode.Rejected)
                            {
                                continue;
                            }
                            // Blank translations are skipped with a warning rather than an
                            // exception, so the rest of the plan still runs.
                            if (string.IsNullOrWhiteSpace(op.TranslatedText))
                            {
                                result.ValidationWarnings.Add(string.Format(
                                    "操作 {0} 译文为空，已保留原文并跳过写回", op.OperationId));
                                continue;
                            }
                            // Whether a translation counts as unchanged is decided by
                            // TranslationDeliveryQuality.IsUnchanged; such operations only warn.
                            if (TranslationDeliveryQuality.IsUnchanged(op.OriginalText, op.TranslatedText))
                            {
                                result.ValidationWarnings.Add(string.Format(
                                    "操作 {0} 与原文相同，已保留原文并跳过写回", op.OperationId));
                                continue;
                            }

                            // Whitelist of the only five mode and backup-strategy pairs the
                            // branches below handle. Any other pair throws, aborting the entire
                            // run, not just this operation.
                            if (!((op.Mode == WritebackMode.InPlaceReplace && op.BackupStrategy == BackupStrategy.EntityClone)
                                || (op.Mode == WritebackMode.MultiToOne && op.BackupStrategy == BackupStrategy.MoveToBackupLayer)
                                || (op.Mode == WritebackMode.BlockDefinition && op.BackupStrategy == BackupStrategy.EntityClone)
                                || (op.Mode == WritebackMode.AttributeInstance && op.BackupStrategy == BackupStrategy.SnapshotOnly)
                                || (op.Mode == WritebackMode.BilingualAppend && op.BackupStrategy == BackupStrategy.PreserveOriginal)))
                            {
                                throw new NotSupportedException(string.Format(
                                    "操作 {0} 的模式 [{1}] 与灾备策略 [{2}] 组合不合法（当前仅允许 InPlace+CloneEntity、MultiToOne+MoveToBackupLayer、BlockDefinition+CloneEntity、AttributeInstance+SnapshotOnly 或 BilingualAppend+PreserveOriginal）",
                                    op.OperationId, op.Mode, op.BackupStrategy));
                            }

                            // Handle and drawing id are both required. A mismatch throws instead
                            // of warning, because a handle from another drawing could name an
                            // unrelated object here.
                            if (op.Target == null || string.IsNullOrWhiteSpace(op.Target.Handle) || string.IsNullOrWhiteSpace(op.Target.DrawingId))
                            {
                                throw new InvalidOperationException(string.Format("操作 {0} 缺失目标 Handle 或 DrawingId", op.OperationId));
                            }

                            if (!string.Equals(op.Target.DrawingId, currentDrawingId, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidOperationException(string.Format("操作 {0} 的目标图纸标识 [{1}] 与当前图纸 [{2}] 不一致",
                                    op.OperationId, op.Target.DrawingId, currentDrawingId));
                            }

                            // The handle is parsed as hexadecimal; for example "2F" becomes 47.
                            // Non-hex text throws a format exception and aborts the run.
                            long handleVal = Convert.ToInt64(op.Target.Handle, 16);
                            Handle h = new Handle(handleVal);
                            ObjectId oid;
                            // A missing or erased target aborts the run rather than skipping,
                            // since the plan no longer describes the drawing.
                            if (!db.TryGetObjectId(h, out oid) || oid.IsNull || oid.IsErased)
                            {
                                throw new InvalidOperationException(string.Format("目标图元句柄 {0} 不存在或已被删除", op.Target.Handle));
                            }

                            // Opened for write up front because every branch below may modify it
                            // or use it as the source of a clone.
                            DBObject dbObj = tr.GetObject(oid, OpenMode.ForWrite);
                            if (dbObj == null)
                            {
                                throw new InvalidOperationException(string.Format("无法以写入模式打开图元 {0}", op.Target.Handle));
                            }

                            // ent is null for non-entity objects. The lock check and the backup
                            // branches then do nothing, and ApplyOperation decides whether the
                            // type is supported.
                            Entity ent = dbObj as Entity;
                            // Block definitions are shared resources.  Validate
                            // the exact referencing INSERT and, for dynamic
                            // blocks, how many references share the definition.
                            if (op.Mode == WritebackMode.BlockDefinition)
                            {
                                // For a block definition edit, ent lives inside the block table
                                // record. The plan must name the insert it was picked from, that
                                // insert must exist, and its BlockTableRecord must equal
                                // ent.BlockId.
                                ObjectId inserterId;
                                long inserterHandle;
                                if (ent == null
                                    || string.IsNullOrWhiteSpace(op.Target.BlockReferenceHandle)
                                    || !long.TryParse(
                                        op.Target.BlockReferenceHandle,
                                        NumberStyles.HexNumber,
                                        CultureInfo.InvariantCulture,
                                        out inserterHandle)
                                    || !db.TryGetObjectId(
                                        new Handle(inserterHandle), out inserterId)
                                    || inserterId.IsNull
                                    || inserterId.IsErased)
                                {
                                    throw new InvalidOperationException(
                                        "块引用身份无法核验，已取消写回。");
                                }
                                BlockReference inserter = tr.GetObject(
                                    inserterId, OpenMode.ForRead) as BlockReference;
                                if (inserter == null || inserter.IsErased
                                    || inserter.BlockTableRecord != ent.BlockId)
                                {
                                    throw new InvalidOperationException(
                                        "块定义与引用已变化，已取消写回。");
                                }
                                // Dynamic blocks are counted by SelectionTextExtractor. A failed
                                // count always refuses. A count above one refuses unless
                                // allowSharedDynamic was passed, because editing the definition
                                // changes every reference.
                                if (inserter.IsDynamicBlock)
                                {
                                    int usageCount;
                                    if (!SelectionTextExtractor
                                        .TryCountTopLevelDynamicReferences(
                                            db, tr, inserter, out usageCount)
                                        || (usageCount > 1 && !allowSharedDynamic))
                                    {
                                        throw new InvalidOperationException(
                                            "动态块引用无法核验或未经同意共享修改，已取消写回。");
                                    }
                                }
                            }
                            // An entity on a locked layer is skipped with a warning and counted in
                            // SkippedCount. No exception is raised, so other operations still
                            // commit.
                            if (ent != null)
                            {
                                LayerTableRecord layerRec = tr.GetObject(
                                    ent.LayerId, OpenMode.ForRead) as LayerTableRecord;
                                if (layerRec != null && layerRec.IsLocked)
                                {
                                    skippedLockCount++;
                                    result.ValidationWarnings.Add(string.Format(
                                        "操作 {0} 的图元 {1} 所在图层 [{2}] 已锁定，已跳过（解锁后重翻该条）",
                                        op.OperationId, op.Target.Handle, layerRec.Name));
                                    continue;
                                }
                            }

                            // Capture dimension side data before any write.
                            // Reactor membership, style and measurement are
                            // checked again after the write.
                            AcadDim dim0 = ent as AcadDim;
                            // Reactors, style and measurement are snapshotted before any backup or
                            // write. A null reactor collection becomes an empty one, so the counts
                            // can be compared afterwards.
                            ObjectIdCollection preDimReactors = dim0 == null
                                ? null
                                : dim0.GetPersistentReactorIds()
                                  ?? new ObjectIdCollection();
                            ObjectId preDimStyle = dim0 == null
                                ? ObjectId.Null : dim0.DimensionStyle;
                            double preDimMeasurement = dim0 == null
                                ? 0.0 : dim0.Measurement;

                            // Multi-to-one moves the absorbed originals onto
                            // the hidden backup layer instead of erasing them.
                            BackupRecord rec;
                            // rec stays null when the manifest has no entry for this operation.
                            // The in-place branch then writes without a clone.
                            backupMap.TryGetValue(op.OperationId, out rec);
                            // Bilingual append never touches or backs up the original. The
                            // translation is a new entity appended to the same owner block as the
                            // source, on DRARAZO_TRANS.
                            if (op.Mode == WritebackMode.BilingualAppend)
                            {
                                // The shared translation layer must exist before
                                // BuildBilingualTransEntity places the new text on it.
                                EnsureTransLayer(tr, db);
                                // Returns null for anything other than DBText or MText, including
                                // attribute targets handled by other modes, and that aborts the
                                // run.
                                Entity trans = BuildBilingualTransEntity(tr, db, ent, op);
                                if (trans == null)
                                    throw new InvalidOperationException(
                                        string.Format("操作 {0} 为 BilingualAppend 模式但目标不是 DBText/MText",
                                            op.OperationId));
                                // Style properties are applied after the geometry is built, so a
                                // TextHeight or TargetColorIndex entry can override the values
                                // copied from the source.
                                ApplyStyleProperties(trans, op);
                                // The translation is appended to the source's own owner, which is
                                // model space, a layout or a block definition, so it appears in
                                // the same space as the original.
                                BlockTableRecord owner = tr.GetObject(
                                    ent.BlockId, OpenMode.ForWrite) as BlockTableRecord;
                                if (owner == null)
                                    throw new InvalidOperationException(
                                        string.Format("操作 {0} 无法打开所属块表记录", op.OperationId));
                                owner.AppendEntity(trans);
                                tr.AddNewlyCreatedDBObject(trans, true);
                                // Justified TEXT needs its alignment recomputed
                                // once it is attached to the database.
                                DBText trans2 = trans as DBText;
                                // Only non-left-baseline TEXT needs AdjustAlignment. It must run
                                // after the entity joins the database, since it uses db.
                                if (trans2 != null
                                    && (trans2.HorizontalMode != TextHorizontalMode.TextLeft
                                     || trans2.VerticalMode != TextVerticalMode.TextBase))
                                {
                                    try { trans2.AdjustAlignment(db); }
                                    catch (Exception exAlign)
                                    {
                                        throw new InvalidOperationException(
                                            string.Format(
                                                "双语译文图元对齐重算失败 (OperationId={0}, HorizontalMode={1}, VerticalMode={2}): {3}",
                                                op.OperationId, trans2.HorizontalMode,
                                                trans2.VerticalMode, exAlign.Message),
                                            exAlign);
                                    }
                                }
                                // Counted as applied but not as backed up, because the original
                                // entity is not touched in this mode. AppliedUnitIds stays free of
                                // duplicates.
                                developerAppliedCount++;
                                if (!string.IsNullOrWhiteSpace(op.UnitId)
                                    && !result.AppliedUnitIds.Contains(op.UnitId))
                                    result.AppliedUnitIds.Add(op.UnitId);
                                continue;
                            }

                            if (op.Mode == WritebackMode.MultiToOne)
                            {
                                // Same default backup layer name used when layers were prepared,
                                // so the layer already exists and is unlocked.
                                string bLayer = rec != null && !string.IsNullOrEmpty(rec.BackupLayerName)
                                    ? rec.BackupLayerName : "DRARAZO_ORIG_BACKUP";
                                // Captured before any member is moved to the backup layer, so it
                                // still names the anchor's original layer.
                                string anchorLayer = ent != null ? ent.Layer : "0";

                                string mergedHandlesCsv;
                                // merged_handles is a comma-separated list of hexadecimal handles
                                // for the absorbed originals.
                                if (op.StyleProperties == null
                                    || !op.StyleProperties.TryGetValue("merged_handles", out mergedHandlesCsv)
                                    || string.IsNullOrWhiteSpace(mergedHandlesCsv))
                                {
                                    throw new InvalidOperationException(string.Format(
                                        "操作 {0} 为 MultiToOne 模式但缺失 merged_handles 属性",
                                        op.OperationId));
                                }

                                // Handles are trimmed and compared without regard to case.
                                // Example: target "1A" with list "1a, 2B" gives the set {1A, 2B},
                                // count 2. The target is always a member, so it is also moved to
                                // the backup layer.
                                var allMergedHandles = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                if (!string.IsNullOrWhiteSpace(op.Target.Handle))
                                {
                                    allMergedHandles.Add(op.Target.Handle.Trim());
                                }
                                foreach (var hStr in mergedHandlesCsv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    var cleanedHStr = hStr.Trim();
                                    if (!string.IsNullOrEmpty(cleanedHStr))
                                    {
                                        allMergedHandles.Add(cleanedHStr);
                                    }
                                }

                                // A real multi-to-one merge must absorb at
                                // least two distinct original members, so a
                                // single target cannot be disguised as a
                                // multi-to-one merge.
                                if (allMergedHandles.Count < 2)
                                {
                                    // Throwing here aborts the entire run rather than skipping
                                    // just this operation.
                                    throw new InvalidOperationException(string.Format(
                                        "操作 {0} 的聚合句柄数量不足（唯一去重句柄数={1}），不能将单目标伪装为多对一",
                                        op.OperationId, allMergedHandles.Count));
                                }

                                // Pre-flight: any absorbed member on a locked
                                // layer ⇒ skip this op as a whole. Looked up
                                // by Handle → ObjectId on the same database.
                                string lockedOn = null;
                                // First pass is read-only. Unparsable, missing or non-entity
                                // handles are skipped here because the second pass reports them by
                                // throwing.
                                foreach (var mhStr2 in allMergedHandles)
                                {
                                    long hv2;
                                    // Any format failure just moves on to the next handle in this
                                    // pass.
                                    try { hv2 = Convert.ToInt64(mhStr2, 16); } catch { continue; }
                                    ObjectId mOid2;
                                    if (!db.TryGetObjectId(new Handle(hv2), out mOid2)
                                        || mOid2.IsNull || mOid2.IsErased) continue;
                                    Entity mEnt0 = tr.GetObject(mOid2, OpenMode.ForRead) as Entity;
                                    if (mEnt0 == null) continue;
                                    LayerTableRecord lr0 = tr.GetObject(
                                        mEnt0.LayerId, OpenMode.ForRead) as LayerTableRecord;
                                    if (lr0 != null && lr0.IsLocked)
                                    {
                                        lockedOn = lr0.Name;
                                        break;
                                    }
                                }
                                // A lock found before anything is moved skips the whole operation,
                                // so no member of the group is half-processed.
                                if (lockedOn != null)
                                {
                                    skippedLockCount++;
                                    result.ValidationWarnings.Add(string.Format(
                                        "操作 {0} 有聚合成员在锁定图层 [{1}]，整条已跳过（解锁后重翻该段）",
                                        op.OperationId, lockedOn));
                                    continue;
                                }

                                string targetLockLayer = null;
                                // Second pass opens each member for write and throws on a bad
                                // handle, a missing member or a non-entity. It moves each member
                                // not already processed onto the backup layer.
                                foreach (var mhStr2 in allMergedHandles)
                                {
                                    long hv2;
                                    try { hv2 = Convert.ToInt64(mhStr2, 16); }
                                    catch (Exception exHandle)
                                    {
                                        throw new InvalidOperationException(string.Format(
                                            "操作 {0} 的聚合成员句柄 [{1}] 格式无效: {2}",
                                            op.OperationId, mhStr2, exHandle.Message));
                                    }
                                    ObjectId mOid2;
                                    if (!db.TryGetObjectId(new Handle(hv2), out mOid2)
                                        || mOid2.IsNull || mOid2.IsErased)
                                    {
                                        throw new InvalidOperationException(string.Format(
                                            "操作 {0} 的聚合成员图元句柄 [{1}] 不存在或已被删除",
                                            op.OperationId, mhStr2));
                                    }
                                    // Members are opened for write because SetLayerSafe changes
                                    // their LayerId.
                                    DBObject mDb2 = tr.GetObject(mOid2, OpenMode.ForWrite);
                                    if (mDb2 == null)
                                    {
                                        throw new InvalidOperationException(string.Format(
                                            "操作 {0} 无法以写入模式打开聚合成员图元 [{1}]",
                                            op.OperationId, mhStr2));
                                    }
                                    Entity mEnt = mDb2 as Entity;
                                    if (mEnt == null)
                                    {
                                        throw new InvalidOperationException(string.Format(
                                            "操作 {0} 的聚合成员图元 [{1}] 不是有效的 CAD 实体",
                                            op.OperationId, mhStr2));
                                    }
                                    LayerTableRecord mLayer = tr.GetObject(
                                        mEnt.LayerId, OpenMode.ForRead) as LayerTableRecord;
                                    if (mLayer != null && mLayer.IsLocked)
                                    {
                                        targetLockLayer = mLayer.Name;
                                        break;
                                    }
                                    // The shared set keeps a member absorbed by several operations
                                    // from being moved and counted twice.
                                    if (!processedBackupObjectIds.Contains(mOid2))
                                    {
                                        SetLayerSafe(tr, db, mEnt, bLayer);
                                        processedBackupObjectIds.Add(mOid2);
                                        backedUpCount++;
                                    }
                                }
                                if (targetLockLayer != null)
                                {
                                    skippedLockCount++;
                                    result.ValidationWarnings.Add(string.Format(
                                        "操作 {0} 有聚合成员在锁定图层 [{1}]，整条已跳过（解锁后重翻该段）",
                                        op.OperationId, targetLockLayer));
                                    continue;
                                }

                                // An exception aborts the whole transaction and
                                // restores the original set.
                                {
                                    // One new MText stands in for the whole group. Its contents
                                    // are set here and later replaced by the height-normalised
                                    // text.
                                    MText agg = new MText();
                                    agg.Contents = op.TranslatedText ?? string.Empty;
                                    // Bbox upper-left corner stored in StyleProperties
                                    // ("bbox_min_x" / "bbox_max_y" form the original
                                    // geometry bounding-box NW corner). When present
                                    // anchor agg there with MTEXT top-left attachment so
                                    // the merged translation sits where the original
                                    // cluster text occupied the drawing.
                                    double aggX = op.Transform != null ? op.Transform.PositionX : 0.0;
                                    // Placement starts from the plan's Transform, or the origin
                                    // when absent. Parsable bbox keys then override X and Y.
                                    // Example: bbox_min_x "10.5" and bbox_max_y "20" put it at
                                    // (10.5, 20, PositionZ); an unparsable value keeps the
                                    // Transform coordinate.
                                    double aggY = op.Transform != null ? op.Transform.PositionY : 0.0;
                                    double aggZ = op.Transform != null ? op.Transform.PositionZ : 0.0;
                                    string bMinXS, bMaxYS;
                                    if (op.StyleProperties != null)
                                    {
                                        if (op.StyleProperties.TryGetValue("bbox_min_x", out bMinXS)
                                            && double.TryParse(bMinXS, NumberStyles.Float, CultureInfo.InvariantCulture, out double bMinX))
                                        { aggX = bMinX; }
                                        if (op.StyleProperties.TryGetValue("bbox_max_y", out bMaxYS)
                                            && double.TryParse(bMaxYS, NumberStyles.Float, CultureInfo.InvariantCulture, out double bMaxY))
                                        { aggY = bMaxY; }
                                    }
                                    agg.Location = new Point3d(aggX, aggY, aggZ);
                                    // A failure setting TopLeft attachment is ignored, and the
                                    // MText keeps its default attachment.
                                    try { agg.Attachment = AttachmentPoint.TopLeft; }
                                    catch { }
                                    // Layer choice order: an explicit LayerName, unless it names
                                    // the backup layer; then the anchor's original layer, unless
                                    // that is the backup layer; else "0". This keeps the
                                    // translation off the layer that is turned off and locked
                                    // before commit.
                                    string pickedLayer = null;
                                    if (op.StyleProperties != null)
                                    {
                                        op.StyleProperties.TryGetValue("LayerName", out pickedLayer);
                                    }
                                    string finalAggLayer;
                                    if (!string.IsNullOrWhiteSpace(pickedLayer)
                                        && !string.Equals(pickedLayer.Trim(), bLayer, StringComparison.OrdinalIgnoreCase))
                                    {
                                        finalAggLayer = pickedLayer.Trim();
                                    }
                                    else
                                    {
                                        finalAggLayer = !string.IsNullOrWhiteSpace(anchorLayer)
                                            && !string.Equals(anchorLayer, bLayer, StringComparison.OrdinalIgnoreCase)
                                            ? anchorLayer : "0";
                                    }
                                    // SetLayerSafe creates the chosen layer when it does not exist
                                    // yet.
                                    SetLayerSafe(tr, db, agg, finalAggLayer);
                                    if (ent != null) agg.Color = ent.Color;
                                    // Only a DBText anchor supplies height, style and rotation. An
                                    // MText or non-text anchor leaves the 2.5 default, the
                                    // database default style and zero rotation.
                                    DBText aggSrc = ent as DBText;
                                    // CAD-native height when the anchor is
                                    // text; 2.5 only when no anchor exists.
                                    double aggNativeHeight = 2.5;
                                    // A zero, negative, NaN or infinite anchor height is not
                                    // copied; the default 2.5 is used instead.
                                    if (aggSrc != null
                                        && TranslationTextHeightNormalizer.IsFinitePositive(aggSrc.Height))
                                    {
                                        aggNativeHeight = aggSrc.Height;
                                        agg.TextHeight = aggSrc.Height;
                                        agg.TextStyleId = aggSrc.TextStyleId;
                                        agg.Rotation = aggSrc.Rotation;
                                    }
                                    else
                                    {
                                        agg.TextHeight = 2.5;
                                    }
                                    // Prefer the CAD-safe height from
                                    // StyleProperties["TextHeight"] when present.
                                    double aggTargetHeight = aggNativeHeight;
                                    // A parsable TextHeight entry becomes the target height handed
                                    // to the normaliser; otherwise native and target heights are
                                    // equal.
                                    string bStrSafe;
                                    if (op.StyleProperties != null
                                        && op.StyleProperties.TryGetValue("TextHeight", out bStrSafe)
                                        && TranslationTextHeightNormalizer.TryParseFinitePositiveHeight(
                                            bStrSafe, out double safeH))
                                    {
                                        aggTargetHeight = safeH;
                                    }
                                    string aggTransText = op.TranslatedText ?? string.Empty;
                                    // CJK text gets the dedicated font style. If no usable font
                                    // can be found, this throws and aborts the run.
                                    if (ContainsCjk(aggTransText))
                                    {
                                        AssignCjkStyleIfPossible(agg, tr, db);
                                    }
                                    // The normaliser receives both the native and the target
                                    // height, and its output replaces the raw contents set
                                    // earlier.
                                    agg.Contents = TranslationTextHeightNormalizer
                                        .NormalizeMTextContents(
                                            aggTransText,
                                            aggNativeHeight,
                                            aggTargetHeight);
                                    // ApplyStyleProperties may set TextHeight and colour again
                                    // from the same property map.
                                    ApplyStyleProperties(agg, op);

                                    // The merged MText is appended and counted only when the
                                    // target is an entity whose owner opens as a block table
                                    // record.
                                    if (ent != null)
                                    {
                                        BlockTableRecord owner = tr.GetObject(ent.BlockId, OpenMode.ForWrite) as BlockTableRecord;
                                        if (owner != null)
                                        {
                                            owner.AppendEntity(agg);
                                            tr.AddNewlyCreatedDBObject(agg, true);
                                            developerAppliedCount++;
                                            if (!string.IsNullOrWhiteSpace(op.UnitId) && !result.AppliedUnitIds.Contains(op.UnitId))
                                            {
                                                result.AppliedUnitIds.Add(op.UnitId);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Without a manifest record or an entity target, no clone is made.
                                // Attribute operations still get their own Xrecord snapshot below.
                                if (rec != null && ent != null)
                                {
                                    string bLayer = !string.IsNullOrEmpty(rec.BackupLayerName)
                                        ? rec.BackupLayerName : "DRARAZO_ORIG_BACKUP";
                                    if (rec.Strategy == BackupStrategy.EntityClone)
                                    {
                                        // Tables get their own clone path. A second operation on
                                        // the same table reuses the earlier clone by pointing its
                                        // BackupLocator at it, with no new entity and no extra
                                        // backed-up count.
                                        Table sourceTable = ent as Table;
                                        string sourceTableKey = sourceTable != null
                                            ? ((DBObject)ent).Handle.ToString() : null;
                                        ObjectId existingTableBackup = ObjectId.Null;
                                        if (sourceTable != null && clonedTableBackups.TryGetValue(
                                            sourceTableKey, out existingTableBackup) && !existingTableBackup.IsNull)
                                        {
                                            if (rec.BackupLocator == null)
                                                rec.BackupLocator = new EntityLocator();
                                            rec.BackupLocator.Handle = existingTableBackup.Handle.ToString();
                                            rec.BackupLocator.DrawingId = !string.IsNullOrEmpty(currentDrawingId)
                                                ? currentDrawingId : plan.DrawingId;
                                            rec.BackupLocator.OwnerHandle = ((DBObject)ent).Handle.ToString();
                                        }
                                        else
                                        {
                                        // Tables go through CloneTableForBackup, which checks that
                                        // structure survived; other entities use a plain Clone.
                                        Entity backupEnt = sourceTable != null
                                            ? CloneTableForBackup(sourceTable)
                                            : ent.Clone() as Entity;
                                        if (backupEnt != null)
                                        {
                                            // The clone carries the untouched original;
                                            // clones of block-definition entities go
                                            // into model space.
                                            SetLayerSafe(tr, db, backupEnt, bLayer);
                                            // Clones normally share the source's owner. Clones of
                                            // block-definition entities go to model space instead;
                                            // if that lookup throws, they stay in the block
                                            // definition.
                                            ObjectId backupOwnerId = ent.BlockId;
                                            if (op.Mode == WritebackMode.BlockDefinition)
                                            {
                                                try
                                                {
                                                    backupOwnerId = SymbolUtilityServices.GetBlockModelSpaceId(db);
                                                }
                                                catch { }
                                            }
                                            BlockTableRecord owner = tr.GetObject(
                                                backupOwnerId, OpenMode.ForWrite) as BlockTableRecord;
                                            if (owner != null)
                                            {
                                                owner.AppendEntity(backupEnt);
                                                tr.AddNewlyCreatedDBObject(backupEnt, true);
                                                backedUpCount++;
                                                if (sourceTable != null)
                                                    clonedTableBackups[sourceTableKey] = ((DBObject)backupEnt).ObjectId;
                                                // The locator records the clone's handle, the
                                                // drawing id, the source handle and the owning
                                                // block's handle. It is written into the plan's
                                                // BackupRecord objects, so the caller's plan shows
                                                // where each backup lives.
                                                if (rec.BackupLocator == null)
                                                    rec.BackupLocator = new EntityLocator();
                                                rec.BackupLocator.Handle = ((DBObject)backupEnt).Handle.ToString();
                                                rec.BackupLocator.DrawingId = !string.IsNullOrEmpty(currentDrawingId)
                                                    ? currentDrawingId : plan.DrawingId;
                                                rec.BackupLocator.OwnerHandle = ((DBObject)ent).Handle.ToString();
                                                if (ent.BlockId.IsValid)
                                                {
                                                    rec.BackupLocator.BlockDefinitionHandle = ent.BlockId.Handle.ToString();
                                                }
                                            }
                                        }
                                        }
                                    }
                                    else if (rec.Strategy == BackupStrategy.MoveToBackupLayer)
                                    {
                                        // Clone the original in place, move the original
                                        // onto the hidden backup layer and edit the clone.
                                        Entity backupEnt = ent.Clone() as Entity;
                                        // Swap: the clone joins the owner on the original's layer.
                                        // The original moves to the backup layer. dbObj and ent
                                        // then point at the clone, so ApplyOperation edits the new
                                        // copy while the original keeps its handle untouched.
                                        if (backupEnt != null)
                                        {
                                            // Copying LayerId keeps the editable copy on the
                                            // user's layer; a failure leaves the clone on whatever
                                            // layer Clone gave it.
                                            try { backupEnt.LayerId = ent.LayerId; }
                                            catch { /* stay on current layer */ }
                                            BlockTableRecord owner = tr.GetObject(
                                                ent.BlockId, OpenMode.ForWrite) as BlockTableRecord;
                                            if (owner != null)
                                            {
                                                owner.AppendEntity(backupEnt);
                                                tr.AddNewlyCreatedDBObject(backupEnt, true);
                                                SetLayerSafe(tr, db, ent, bLayer);
                                                backedUpCount++;
                                                dbObj = backupEnt;
                                                ent = backupEnt;
                                            }
                                        }
                                    }
                                }

                                // Attribute instances are snapshotted in their own extension
                                // dictionary rather than cloned. A target that is not an attribute
                                // reference aborts the run.
                                if (op.Mode == WritebackMode.AttributeInstance)
                                {
                                    AttributeReference attr = dbObj as AttributeReference;
                                    if (attr == null)
                                        throw new InvalidOperationException(
                                            "目标不是属性引用。");
                                    BackupSingleLineAttribute(
                                        tr, attr, op.OriginalText, op.TranslatedText);
                                    backedUpCount++;
                                }
                                // Dispatches on the runtime type of dbObj. After a
                                // MoveToBackupLayer swap, this is the clone.
                                ApplyOperation(tr, db, dbObj, op);
                                // Proof that the write did not change the
                                // dimension object graph. These are operation
                                // invariants, so failure still rolls back all
                                // queued writes as one transaction.
                                if (dim0 != null)
                                {
                                    // After the write, the dimension must keep the same reactor
                                    // count and every earlier reactor, the same style, and a
                                    // finite measurement within a relative 1e-9 (absolute 1e-9
                                    // below 1). Example: a 1000 measurement may drift at most
                                    // 1e-6.
                                    ObjectIdCollection postDimReactors =
                                        dim0.GetPersistentReactorIds()
                                        ?? new ObjectIdCollection();
                                    if (preDimReactors.Count != postDimReactors.Count
                                        || dim0.DimensionStyle != preDimStyle
                                        || double.IsNaN(dim0.Measurement)
                                        || double.IsInfinity(dim0.Measurement)
                                        || Math.Abs(dim0.Measurement - preDimMeasurement)
                                           > 1e-9 * Math.Max(1.0,
                                               Math.Abs(preDimMeasurement)))
                                    {
                                        throw new InvalidOperationException(
                                            "尺寸标注的关联、样式或测量值异常，已回滚。");
                                    }
                                    foreach (ObjectId reactorId in preDimReactors)
                                    {
                                        if (!postDimReactors.Contains(reactorId))
                                        {
                                            throw new InvalidOperationException(
                                                "尺寸标注关联发生变化，已回滚。");
                                        }
                                    }
                                }
                                // Reached for in-place, block-definition and attribute writes;
                                // bilingual and multi-to-one counted themselves earlier.
                                developerAppliedCount++;
                                if (!string.IsNullOrWhiteSpace(op.UnitId) && !result.AppliedUnitIds.Contains(op.UnitId))
                                {
                                    result.AppliedUnitIds.Add(op.UnitId);
                                }
                            }
                        }
                    }
                    // Makes the state disclosed by the backup manifest real:
                    // controlled backup layers are IsOff + IsPlottable=false +
                    // IsLocked. Runs immediately before commit so an abort still
                    // removes every entity AND layer change as one transaction.
                    LockBackupLayers(tr, db, preparedBackupLayers);
                    // Commit follows LockBackupLayers, so a failure while locking still aborts
                    // everything. Counts are copied into the result only after commit succeeds.
                    tr.Commit();

                    result.Success = true;
                    result.AppliedCount = developerAppliedCount;
                    result.BackedUpCount = backedUpCount;
                    result.SkippedCount = skippedLockCount;
                    return result;
                }
                catch (Exception ex)
                {
                    // Abort discards every entity, layer and style change made in this run.
                    // Applied and backed-up counts and unit ids are cleared; warnings and
                    // SkippedCount keep what was gathered before the failure.
                    tr.Abort();
                    result.Success = false;
                    result.AppliedCount = 0;
                    result.AppliedUnitIds.Clear();
                    result.BackedUpCount = 0;
                    result.ErrorMessage = ex.Message;
                    try
                    {
                        // A failure record with the full exception text is appended to a log file
                        // in the temp folder. Any logging error is swallowed, so the original
                        // error message is still returned.
                        string logDir = Path.GetTempPath();
                        string logPath = Path.Combine(logDir, "drarazo-batch-debug.log");
                        string logBody = string.Format("[{0}] WRITEBACK-FAIL {1}: {2}{3}{4}{3}",
                            DateTime.Now.ToString("HH:mm:ss"),
                            db != null ? db.Filename : "?",
                            ex.GetType().FullName,
                            Environment.NewLine,
                            ex.ToString());
                        File.AppendAllText(logPath, logBody);
                    }
                    catch { }
                    return result;
                }
            }
        }

        // Reads the merge range of a cell. readable reports whether the merge
        // state could be determined at all; the return value tells whether the
        // cell belongs to a merged range spanning more than one cell.
        internal static bool TryReadMergeRange(
            Table table, int row, int col, out CellRange range, out bool readable)
        {
            // Two probes. GetMergeRange is tried first; IsMergedCell is the fallback. readable
            // becomes true only when one of them gives a definite answer.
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
            if (!readable)
            {
                try
                {
                    CellRange mr;
                    bool merged = table.IsMergedCell(row, col, out mr);
                    // IsMergedCell reporting merged but with a null or empty range leaves readable
                    // false, so callers refuse the cell.
                    if (merged && mr != null && !mr.IsNull) { range = mr; readable = true; }
                    else if (!merged) { range = null; readable = true; }
                }
                catch { range = null; readable = false; }
            }
            if (!readable || range == null) return false;
            // Spanning test. Example: rows 2 to 2, columns 1 to 3 is merged and returns true. A
            // range covering only its own cell returns false, with readable true.
            return range.BottomRow > range.TopRow || range.RightColumn > range.LeftColumn;
        }

        /// <summary>
        /// Clones a table and proves the copy matches the source. Row and column counts, row
        /// heights, column widths, cell text, content types, content counts and merge ranges are
        /// compared with exact equality. A mismatch disposes the clone and throws, aborting the
        /// run.
        /// </summary>
        private static Table CloneTableForBackup(Table source)
        {
            if (source == null) throw new InvalidOperationException("备份克隆的源表格为空");
            Table cloned = source.Clone() as Table;
            if (cloned == null)
                throw new InvalidOperationException("整表实体克隆失败，拒绝写回");

            // Prove native table-structure facts survived the clone. Text and
            // any exposed merge state are checked per cell; unsupported or
            // unreadable state is Fail-closed.
            try
            {
                // Sizes are checked first, because the per-cell loop indexes the clone with the
                // source's bounds.
                if (cloned.Rows.Count != source.Rows.Count || cloned.Columns.Count != source.Columns.Count)
                    throw new InvalidOperationException("整表备份尺寸不一致");
                for (int r = 0; r < source.Rows.Count; r++)
                {
                    if (cloned.Rows[r].Height != source.Rows[r].Height)
                        throw new InvalidOperationException("整表备份行高不一致");
                    for (int c = 0; c < source.Columns.Count; c++)
                    {
                        if (cloned.Columns[c].Width != source.Columns[c].Width
                            || cloned.Cells[r, c].TextString != source.Cells[r, c].TextString
                            || cloned.Cells[r, c].ContentTypes != source.Cells[r, c].ContentTypes
                            || cloned.Cells[r, c].Contents.Count != source.Cells[r, c].Contents.Count)
                            throw new InvalidOperationException("整表备份单元格内容不一致");
                        CellRange so, co;
                        bool so_readable, co_readable;
                        bool so_ok = TryReadMergeRange(source, r, c, out so, out so_readable);
                        bool co_ok = TryReadMergeRange(cloned, r, c, out co, out co_readable);
                        // Unreadable merge state on either side refuses the backup rather than
                        // assuming "not merged".
                        if (!so_readable || !co_readable)
                            throw new InvalidOperationException("整表备份合并状态不可读取");
                        // Merge flags must agree, and when merged, all four range edges must
                        // match.
                        if (so_ok != co_ok || (so_ok && (so.TopRow != co.TopRow
                             || so.LeftColumn != co.LeftColumn || so.BottomRow != co.BottomRow
                             || so.RightColumn != co.RightColumn)))
                            throw new InvalidOperationException("整表备份合并范围不一致");
                    }
                }
            }
            catch { cloned.Dispose(); throw; }
            return cloned;
        }

        /// <summary>
        /// Picks a writer by runtime type. Attribute references are tested first and share the
        /// DBText writer, which special-cases them. Unsupported types throw, aborting the run.
        /// </summary>
        private static void ApplyOperation(Transaction tr, Database db, DBObject dbObj, WritebackOperation op)
        {
            AttributeReference attr = dbObj as AttributeReference;
            if (attr != null)
            {
                ApplyDbTextOrAttributeOperation(tr, db, attr, op);
                return;
            }

            DBText dt = dbObj as DBText;
            if (dt != null)
            {
                ApplyDbTextOrAttributeOperation(tr, db, dt, op);
                return;
            }

            MText mt = dbObj as MText;
            if (mt != null)
            {
                ApplyMTextOperation(tr, db, mt, op);
                return;
            }

            MLeader leader = dbObj as MLeader;
            if (leader != null)
            {
                ApplyMLeaderOperation(tr, db, leader, op);
                return;
            }

            Table tbl = dbObj as Table;
            AcadDim dim = dbObj as AcadDim;
            if (dim != null)
            {
                string source;
                string translation;
                string composed;
                // A dimension is only rewritten in place with a clone backup. Its current text
                // must still equal the original, both annotation keys must exist, and
                // DimensionAnnotation.TryCompose must rebuild exactly TranslatedText from them.
                if (op.Mode != WritebackMode.InPlaceReplace
                    || op.BackupStrategy != BackupStrategy.EntityClone
                    || dim.DimensionText != op.OriginalText
                    || op.StyleProperties == null
                    || !op.StyleProperties.TryGetValue("DimensionAnnotationSource", out source)
                    || !op.StyleProperties.TryGetValue("DimensionAnnotationTranslation", out translation)
                    || !DimensionAnnotation.TryCompose(
                        op.OriginalText, source, translation, out composed)
                    || composed != op.TranslatedText)
                {
                    throw new InvalidOperationException(
                        "尺寸标注已变化或说明无法安全重组，已取消写回。");
                }
                double measurement = dim.Measurement;
                dim.DimensionText = composed;
                // The dimension block is regenerated so the new text is reflected. The measurement
                // taken just before is then checked with the same relative 1e-9 tolerance Execute
                // uses.
                dim.RecomputeDimensionBlock(true);
                if (double.IsNaN(measurement) || double.IsInfinity(measurement)
                    || double.IsNaN(dim.Measurement) || double.IsInfinity(dim.Measurement)
                    || Math.Abs(dim.Measurement - measurement) >
                        1e-9 * Math.Max(1.0, Math.Abs(measurement)))
                    throw new InvalidOperationException("尺寸测量值异常，已回滚标注写回。");
                return;
            }
            if (tbl != null)
            {
                // Cell coordinates come from the target; -1 without a target, which then fails the
                // bounds check.
                int targetRow = op.Target != null ? op.Target.TableRow : -1;
                int targetCol = op.Target != null ? op.Target.TableColumn : -1;
                if (targetRow < 0 || targetRow >= tbl.Rows.Count || targetCol < 0 || targetCol >= tbl.Columns.Count)
                {
                    throw new InvalidOperationException(string.Format(
                        "表格单元格定位越界 (OperationId={0}, Row={1}, Col={2}, Rows={3}, Cols={4})",
                        op.OperationId, targetRow, targetCol, tbl.Rows.Count, tbl.Columns.Count));
                }

                // Fail closed unless AutoCAD exposes the exact merge state
                // for this target, and require the anchor of a merged range.
                CellRange mergeRange;
                bool mergedReadable;
                bool merged = TryReadMergeRange(
                    tbl, targetRow, targetCol, out mergeRange, out mergedReadable);
                if (!mergedReadable)
                    throw new InvalidOperationException(string.Format(
                        "表格合并状态不可读取，拒绝写回 (OperationId={0}, Row={1}, Col={2})",
                        op.OperationId, targetRow, targetCol));
                // Only the top-left anchor of a merged range is written. Example: range rows 1 to
                // 2, columns 0 to 1 accepts (1,0) and refuses (2,1).
                if (merged && !(mergeRange.TopRow == targetRow
                    && mergeRange.LeftColumn == targetCol))
                    throw new InvalidOperationException(string.Format(
                        "表格单元格是合并区的非锚点位置，拒绝写回 (OperationId={0}, Row={1}, Col={2})",
                        op.OperationId, targetRow, targetCol));
                Cell cell = tbl.Cells[targetRow, targetCol];
                // A null editability counts as not editable. The cell must hold exactly one
                // value-type content, so blocks, formulas or mixed contents are refused.
                bool? editable = cell.IsContentEditable;
                int contentCount = cell.Contents.Count;
                if (editable != true || cell.ContentTypes != CellContentTypes.Value
                    || contentCount != 1)
                    throw new InvalidOperationException(string.Format(
                        "表格单元格内容不可编辑，拒绝写回 (OperationId={0}, Row={1}, Col={2})",
                        op.OperationId, targetRow, targetCol));
                cell.TextString = op.TranslatedText ?? string.Empty;
                // Layout is regenerated after the text change. A failure is rethrown with cell
                // coordinates and aborts the run.
                try { tbl.GenerateLayout(); }
                catch (Exception exLayout)
                {
                    throw new InvalidOperationException(string.Format(
                        "表格单元格改写后重排失败 (OperationId={0}, Row={1}, Col={2}): {3}",
                        op.OperationId, targetRow, targetCol, exLayout.Message), exLayout);
                }
                return;
            }

            throw new NotSupportedException(string.Format(
                "暂不支持写回的实体类型: {0}", dbObj.GetType().FullName));
        }


        /// <summary>
        /// Captures geometry, writes the text, applies style properties, then restores rotation,
        /// justification and the anchor that governs the current justification, and recomputes
        /// alignment where needed.
        /// </summary>
        private static void ApplyDbTextOrAttributeOperation(Transaction tr, Database db, DBText dt, WritebackOperation op)
        {
            Point3d pos0 = dt.Position;
            Point3d align0 = dt.AlignmentPoint;
            TextHorizontalMode horiz0 = dt.HorizontalMode;
            TextVerticalMode vert0 = dt.VerticalMode;
            double rot0 = dt.Rotation;

            // Align and Fit depend on both Position and AlignmentPoint; every other justification
            // except left-baseline depends only on AlignmentPoint.
            bool alignedMode = (horiz0 == TextHorizontalMode.TextAlign
                                || horiz0 == TextHorizontalMode.TextFit);

            bool adjustAlign = alignedMode
                               || !(horiz0 == TextHorizontalMode.TextLeft
                                    && vert0 == TextVerticalMode.TextBase);
            string safeText = op.TranslatedText ?? string.Empty;
            AttributeReference safeAttr = dt as AttributeReference;
            // The CJK style is assigned only to plain DBText; attribute references keep their own
            // style.
            if (safeAttr == null && ContainsCjk(safeText))
                AssignCjkStyleIfPossible(dt, tr, db);
            var safeAttrObj = safeAttr;
            // Multiline attributes go through WriteAttributeText so their MText and TextString
            // stay in step.
            if (safeAttrObj != null && safeAttrObj.IsMTextAttribute)
                WriteAttributeText(safeAttrObj, safeText);
            else
                dt.TextString = safeText;

            ApplyStyleProperties(dt, op);

            // Restored after ApplyStyleProperties, so style changes cannot alter orientation or
            // justification.
            dt.Rotation = rot0;

            dt.HorizontalMode = horiz0;
            dt.VerticalMode = vert0;
            if (alignedMode)
            {
                dt.Position = pos0;
                dt.AlignmentPoint = align0;
            }
            else if (adjustAlign)
            {
                dt.AlignmentPoint = align0;
            }
            else
            {
                dt.Position = pos0;
            }

            // AdjustAlignment recomputes Position from the restored AlignmentPoint for the new
            // text; a failure is rethrown with the handle and modes.
            if (adjustAlign)
            {
                try { dt.AdjustAlignment(db); }
                catch (Exception exAlign)
                {
                    throw new InvalidOperationException(
                        string.Format("图元 {0} 对齐重算失败 (HorizontalMode={1}, VerticalMode={2}): {3}",
                            op.Target != null ? op.Target.Handle : dt.Handle.ToString(),
                            horiz0, vert0, exAlign.Message), exAlign);
                }
            }
        }

        /// <summary>
        /// Keeps location, attachment and rotation. Text height can change only through a
        /// TextHeight entry, which is also handed to the normaliser.
        /// </summary>
        private static void ApplyMTextOperation(Transaction tr, Database db, MText mt, WritebackOperation op)
        {
            Point3d pos0 = mt.Location;
            AttachmentPoint att0 = mt.Attachment;
            double rot0 = mt.Rotation;
            double txtHeight0 = mt.TextHeight;
            string safeMTextText = op.TranslatedText ?? string.Empty;
            if (ContainsCjk(safeMTextText))
                AssignCjkStyleIfPossible(mt, tr, db);

            // Without a parsable TextHeight, the target equals the current height.
            double mtTargetHeight = txtHeight0;
            string cadH;
            if (op.StyleProperties != null
                && op.StyleProperties.TryGetValue("TextHeight", out cadH)
                && TranslationTextHeightNormalizer.TryParseFinitePositiveHeight(
                    cadH, out double mtSafeH))
            {
                mtTargetHeight = mtSafeH;
            }
            mt.Contents = TranslationTextHeightNormalizer
                .NormalizeMTextContents(safeMTextText, txtHeight0, mtTargetHeight);

            ApplyStyleProperties(mt, op);

            // Restored after ApplyStyleProperties, so style changes cannot shift or rotate the
            // MText.
            mt.Attachment = att0;
            mt.Rotation = rot0;
            mt.Location = pos0;
        }

        /// <summary>
        /// Only in-place replacement with a clone backup, and only MText content. The leader's
        /// current text must equal OriginalText by ordinal comparison, or the write is refused.
        /// </summary>
        private static void ApplyMLeaderOperation(Transaction tr, Database db, MLeader leader, WritebackOperation op)
        {
            if (op.Mode != WritebackMode.InPlaceReplace
                || op.BackupStrategy != BackupStrategy.EntityClone)
            {
                throw new InvalidOperationException(
                    "多重引线文字仅支持原地替换，已取消写回。");
            }
            if (leader.ContentType != ContentType.MTextContent)
            {
                throw new InvalidOperationException(
                    "多重引线内容不是多行文字，已取消写回。");
            }
            // The MText copy from the leader is edited, assigned back at the end of the block and
            // then disposed.
            using (MText text = leader.MText)
            {
                if (text == null || !string.Equals(
                    text.Contents, op.OriginalText ?? string.Empty, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "多重引线文字已变化，已取消写回。");
                }
                string translated = op.TranslatedText ?? string.Empty;
                if (ContainsCjk(translated))
                {
                    // For CJK text the style is set on both the leader and its MText; a missing
                    // style aborts.
                    ObjectId style = EnsureCjkTranslationStyle(tr, db);
                    if (style.IsNull)
                        throw new InvalidOperationException(
                            "无法取得可靠中文字体样式，已取消写回。");
                    leader.TextStyleId = style;
                    text.TextStyleId = style;
                }
                // The leader keeps its current height: it is passed as both native and target
                // height.
                double height = text.TextHeight;
                text.Contents = TranslationTextHeightNormalizer
                    .NormalizeMTextContents(translated, height, height);
                leader.MText = text;
            }
            string colorIndex;
            int ci;
            // Only ACI colours 1 to 7 are applied; a failure to set the colour is ignored.
            if (op.StyleProperties != null
                && op.StyleProperties.TryGetValue("TargetColorIndex", out colorIndex)
                && int.TryParse(colorIndex, out ci)
                && ci >= 1 && ci <= 7)
            {
                try { leader.TextColor = global::Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    global::Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)ci); }
                catch { }
            }
        }


        /// <summary>
        /// Applies optional TextHeight and TargetColorIndex entries. A missing, empty or null map
        /// leaves the entity unchanged.
        /// </summary>
        private static void ApplyStyleProperties(Entity entity, WritebackOperation op)
        {
            if (entity == null || op.StyleProperties == null || op.StyleProperties.Count == 0) return;

            string heightStr;
            // The height must parse as finite and positive; otherwise size is left alone.
            if (op.StyleProperties.TryGetValue("TextHeight", out heightStr)
                && TranslationTextHeightNormalizer.TryParseFinitePositiveHeight(
                    heightStr, out double h))
            {
                DBText dt = entity as DBText;
                if (dt != null) dt.Height = h;
                MText mt = entity as MText;
                if (mt != null) mt.TextHeight = h;
                AttributeReference ar = entity as AttributeReference;
                if (ar != null) ar.Height = h;
            }

            string colorStr;
            if (op.StyleProperties.TryGetValue("TargetColorIndex", out colorStr))
            {
                int c;
                // Only indexes 1 to 7 are accepted. For example "8" or "0" is ignored, and a
                // failure to set the colour is swallowed.
                if (int.TryParse(colorStr, out c) && c >= 1 && c <= 7)
                {
                    try { entity.ColorIndex = c; } catch { }
                }
            }
        }

        /// <summary>
        /// True only for dimension and leader annotation units.
        /// </summary>
        public static bool UseTransLayerAppend(Drarazo.Core.Models.Contracts.TranslationUnitType unitType)
        {
            return unitType == Drarazo.Core.Models.Contracts.TranslationUnitType.DimensionAnnotation
                || unitType == Drarazo.Core.Models.Contracts.TranslationUnitType.LeaderAnnotation;
        }

        /// <summary>
        /// Throws instead of leaving the text unstyled when no style id is obtained. Entities that
        /// are neither DBText nor MText keep their style.
        /// </summary>
        private static void AssignCjkStyleIfPossible(Entity entity, Transaction tr, Database db)
        {
            if (entity == null) return;
            ObjectId styleId = EnsureCjkTranslationStyle(tr, db);
            if (styleId.IsNull)
                throw new InvalidOperationException(
                    "无法取得可靠中文字体样式，已取消写回。");
            DBText text = entity as DBText;
            if (text != null) { text.TextStyleId = styleId; return; }
            MText mtext = entity as MText;
            if (mtext != null) mtext.TextStyleId = styleId;
        }

        /// <summary>
        /// Returns the DRARAZO_TRANS_CJK style, creating or repointing it. If none of the three
        /// fonts exists in the Windows Fonts folder, the run aborts instead of writing text that
        /// would render as placeholders.
        /// </summary>
        private static ObjectId EnsureCjkTranslationStyle(Transaction tr, Database db)
        {
            // Use a plain TrueType CJK font from the Windows font folder and
            // never a BigFont setup.
            string fontDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
            // The first file found in this order wins, so with several fonts installed, the first
            // listed one is used.
            string[] candidates = { "simfang.ttf", "simsun.ttc", "msyh.ttc" };
            string chosen = null;
            foreach (string c in candidates)
            {
                if (File.Exists(Path.Combine(fontDir, c))) { chosen = c; break; }
            }
            // Checked before touching the style table, so no style is created that points at a
            // missing font.
            if (chosen == null)
            {
                throw new InvalidOperationException(
                    "译文包含中文，但本机没有可用的中文字体（仿宋/宋体/微软雅黑）；已取消写回，避免生成问号译文。");
            }
            TextStyleTable styles = tr.GetObject(db.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;
            if (styles == null)
                throw new InvalidOperationException("无法读取图纸文字样式表。");
            if (styles.Has("DRARAZO_TRANS_CJK"))
            {
                var existingStyle = tr.GetObject(styles["DRARAZO_TRANS_CJK"], OpenMode.ForWrite) as TextStyleTableRecord;
                if (existingStyle == null)
                    throw new InvalidOperationException("无法读取 DRARAZO_TRANS_CJK 文字样式。");
                // An existing style is repointed to the chosen file and its big font is cleared,
                // so it always renders with a plain TrueType font present on this machine.
                if (!string.Equals(existingStyle.FileName, chosen, StringComparison.OrdinalIgnoreCase))
                    existingStyle.FileName = chosen;
                if (!string.IsNullOrEmpty(existingStyle.BigFontFileName))
                    existingStyle.BigFontFileName = string.Empty;
                return existingStyle.ObjectId;
            }
            // Adding a style needs the table open for write; the record is created only when the
            // name is absent.
            styles.UpgradeOpen();
            // The working database is switched to db while the style is added and restored in
            // finally, even on failure.
            Database current = HostApplicationServices.WorkingDatabase;
            bool switchedWorking = !ReferenceEquals(current, db);
            try
            {
                if (switchedWorking) HostApplicationServices.WorkingDatabase = db;
                var ts = new TextStyleTableRecord();
                ts.Name = "DRARAZO_TRANS_CJK";
                ts.FileName = chosen;
                ObjectId id = styles.Add(ts);
                tr.AddNewlyCreatedDBObject(ts, true);
                return id;
            }
            catch (Exception ex)
            {
                // When creation throws, an existing style already using one of the three fonts is
                // reused; if none qualifies, the run aborts.
                ObjectId existing = FindExistingCjkCapableStyle(tr, styles);
                if (existing.IsNull)
                    throw new InvalidOperationException(
                        "中文字体样式创建失败，且没有可靠中文字体回退；已取消写回。", ex);
                return existing;
            }
            finally
            {
                if (switchedWorking) HostApplicationServices.WorkingDatabase = current;
            }
        }

        /// <summary>
        /// Scans all text styles for one whose font file name is one of the three candidates, is
        /// present in the Windows Fonts folder, and has no big font. A rooted path must resolve to
        /// that folder. Any exception during the scan yields Null.
        /// </summary>
        private static ObjectId FindExistingCjkCapableStyle(Transaction tr, TextStyleTable styles)
        {
            try
            {
                foreach (ObjectId styleId in styles)
                {
                    TextStyleTableRecord style = tr.GetObject(
                        styleId, OpenMode.ForRead, false) as TextStyleTableRecord;
                    if (style == null) continue;
                    string fileName = style.FileName ?? string.Empty;
                    string fileOnly = Path.GetFileName(fileName);
                    if (!(string.Equals(fileOnly, "simfang.ttf", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(fileOnly, "simsun.ttc", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(fileOnly, "msyh.ttc", StringComparison.OrdinalIgnoreCase)))
                        continue;
                    string expected = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                        "Fonts", fileOnly);
                    // A rooted path elsewhere is rejected, even if a file with the same name
                    // exists in the Fonts folder.
                    if ((Path.IsPathRooted(fileName)
                            && !string.Equals(Path.GetFullPath(fileName),
                                Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase))
                        || !File.Exists(expected))
                        continue;
                    // Only reuse a plain TTF without a BigFont file.
                    if (string.IsNullOrEmpty(style.BigFontFileName))
                        return styleId;
                }
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Detects characters in three Unicode ranges: CJK radicals through unified ideographs,
        /// Hangul syllables, and CJK compatibility ideographs. Null or empty input returns false.
        /// </summary>
        private static bool ContainsCjk(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            foreach (char ch in value)
            {
                if ((ch >= 0x2E80 && ch <= 0x9FFF)
                    || (ch >= 0xAC00 && ch <= 0xD7AF)
                    || (ch >= 0xF900 && ch <= 0xFAFF))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Puts the entity on the named layer, matched without regard to case, and creates the
        /// layer with default properties when missing. If the table cannot be read or creation
        /// fails, the entity keeps its layer.
        /// </summary>
        private static void SetLayerSafe(
            Transaction tr,
            Database db,
            Entity ent,
            string layerName)
        {
            if (ent == null || string.IsNullOrEmpty(layerName)) return;

            LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (lt == null) return;

            ObjectId existing = ObjectId.Null;
            foreach (ObjectId id in lt)
            {
                LayerTableRecord rec = null;
                try { rec = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord; } catch { continue; }
                if (rec != null && string.Equals(rec.Name, layerName, StringComparison.OrdinalIgnoreCase))
                {
                    existing = id;
                    try
                    {
                        // An erased record with the right name is unerased with Erase(false) and
                        // reused, instead of adding a duplicate name.
                        if (rec.IsErased)
                        {
                            LayerTableRecord writable = tr.GetObject(id, OpenMode.ForWrite) as LayerTableRecord;
                            if (writable != null) writable.Erase(false);
                        }
                    }
                    catch { }
                    break;
                }
            }

            if (existing.IsNull)
            {
                try
                {
                    lt.UpgradeOpen();
                    var newRec = new LayerTableRecord();
                    newRec.Name = layerName;
                    existing = lt.Add(newRec);
                    tr.AddNewlyCreatedDBObject(newRec, true);
                }
                catch { return; }
            }

            // A failure assigning the layer is swallowed, and the entity stays on its previous
            // layer.
            if (!existing.IsNull)
            {
                try { ent.LayerId = existing; } catch { }
            }
        }

        // A single shared append layer for every bilingual stack, so a
        // drawing with many texts does not spawn as many layers as it has
        // stacks. The layer is created when it is missing.
        private static void EnsureTransLayer(Transaction tr, Database db)
        {
            // The layer is created only when absent, then coloured red (ACI 1), plottable and on.
            // An existing layer keeps all its settings.
            string layerName = "DRARAZO_TRANS";
            LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (lt == null) return;
            // An existing DRARAZO_TRANS layer is left as it is; only a new layer gets red (ACI
            // 1), plottable and on.
            if (lt.Has(layerName)) return;
            lt.UpgradeOpen();
            var rec = new LayerTableRecord();
            rec.Name = layerName;
            rec.Color = global::Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                global::Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 1);
            rec.IsPlottable = true;
            rec.IsOff = false;
            lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        /// <summary>
        /// Builds a detached copy of the source text on the translation layer, offset according to
        /// BilingualPosition (default "Below") and BilingualOffsetRatio (default 1.0, positive
        /// values only). The caller appends it.
        /// </summary>
        private static Entity BuildBilingualTransEntity(
            Transaction tr, Database db, Entity source, WritebackOperation op)
        {
            string position = "Below";
            double scale = 1.0;
            if (op.StyleProperties != null)
            {
                string p;
                if (op.StyleProperties.TryGetValue("BilingualPosition", out p)
                    && !string.IsNullOrWhiteSpace(p))
                    position = p.Trim();
                string s;
                double v;
                if (op.StyleProperties.TryGetValue("BilingualOffsetRatio", out s)
                    && double.TryParse(s, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out v) && v > 0)
                    scale = v;
            }

            string trans = op.TranslatedText ?? string.Empty;

            DBText textSrc = source as DBText;
            if (textSrc != null)
            {
                var nt = new DBText();
                nt.SetDatabaseDefaults(db);
                SetLayerSafe(tr, db, nt, "DRARAZO_TRANS");
                nt.TextStyleId = textSrc.TextStyleId;
                if (ContainsCjk(trans)) AssignCjkStyleIfPossible(nt, tr, db);
                nt.Rotation = textSrc.Rotation;
                nt.Height = textSrc.Height;
                nt.WidthFactor = textSrc.WidthFactor;
                // Justification is copied so the copy aligns like the source; AdjustAlignment in
                // Execute then recomputes its geometry.
                nt.HorizontalMode = textSrc.HorizontalMode;
                nt.VerticalMode = textSrc.VerticalMode;
                nt.TextString = trans;
                bool alignedMode =
                    (textSrc.HorizontalMode == TextHorizontalMode.TextAlign
                     || textSrc.HorizontalMode == TextHorizontalMode.TextFit);
                bool adjustAlign = alignedMode
                                   || !(textSrc.HorizontalMode == TextHorizontalMode.TextLeft
                                        && textSrc.VerticalMode == TextVerticalMode.TextBase);
                // A zero or negative source width factor falls back to 0.7 for width estimation
                // only; nt still copies the source value.
                double wf = textSrc.WidthFactor > 0 ? textSrc.WidthFactor : 0.7;
                string srcStr = op.OriginalText ?? string.Empty;
                if (!alignedMode)
                {
                    // The anchor is whichever point governs the source's justification:
                    // AlignmentPoint for justified text, Position for left-baseline text.
                    Point3d anchor = adjustAlign ? textSrc.AlignmentPoint : textSrc.Position;
                    Point3d newPos = OffsetBilingual(
                        anchor, textSrc.Rotation, textSrc.Height, wf, srcStr, trans, position, scale,
                        HorizontalAnchorFrac(textSrc.HorizontalMode));
                    nt.Position = newPos;
                    if (adjustAlign) nt.AlignmentPoint = newPos;
                }
                else
                {
                    // Align and Fit text is offset as left-anchored, and both points move by the
                    // same vector. This preserves the span between them, and so the fitted width.
                    Point3d newPos = OffsetBilingual(
                        textSrc.Position, textSrc.Rotation, textSrc.Height, wf, srcStr, trans, position, scale, 0.0);
                    Vector3d delta = newPos - textSrc.Position;
                    nt.Position = newPos;
                    nt.AlignmentPoint = textSrc.AlignmentPoint + delta;
                }
                return nt;
            }

            MText mtSrc = source as MText;
            if (mtSrc != null)
            {
                var nm = new MText();
                nm.SetDatabaseDefaults(db);
                SetLayerSafe(tr, db, nm, "DRARAZO_TRANS");
                nm.TextStyleId = mtSrc.TextStyleId;
                if (ContainsCjk(trans)) AssignCjkStyleIfPossible(nm, tr, db);
                nm.Rotation = mtSrc.Rotation;
                nm.TextHeight = mtSrc.TextHeight;
                nm.Attachment = mtSrc.Attachment;
                // The height passed to the normaliser comes from a parsable TextHeight entry, else
                // the source height.
                double cadHAlt = mtSrc.TextHeight;
                string cadHS;
                if (op.StyleProperties != null
                    && op.StyleProperties.TryGetValue("TextHeight", out cadHS)
                    && TranslationTextHeightNormalizer.TryParseFinitePositiveHeight(
                        cadHS, out double cadH))
                {
                    cadHAlt = cadH;
                }
                nm.Contents = TranslationTextHeightNormalizer
                    .NormalizeMTextContents(trans, mtSrc.TextHeight, cadHAlt);
                // A non-positive source height falls back to 2.5 for offset calculation. A fixed
                // 0.7 width factor is assumed for MText width estimation.
                double mtH = mtSrc.TextHeight > 0 ? mtSrc.TextHeight : 2.5;
                nm.Location = OffsetBilingual(
                    mtSrc.Location, mtSrc.Rotation, mtH, 0.7, op.OriginalText ?? string.Empty, trans, position, scale,
                    MTextAnchorFrac(mtSrc.Attachment));
                return nm;
            }

            return null;
        }

        /// <summary>
        /// Fraction of the row width lying left of the anchor: 0 for left, 0.5 for centre, 1 for
        /// right. Align and Fit are treated as left.
        /// </summary>
        private static double HorizontalAnchorFrac(TextHorizontalMode m)
        {
            if (m == TextHorizontalMode.TextCenter) return 0.5;
            if (m == TextHorizontalMode.TextRight) return 1.0;
            return 0.0; // TextLeft, Fit, Align etc.
        }

        /// <summary>
        /// MText attachments map the same way by column: left 0, centre 0.5, right 1.
        /// </summary>
        private static double MTextAnchorFrac(AttachmentPoint a)
        {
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

        /// <summary>
        /// Returns the anchor point for the translation relative to basePt. Offsets are measured in
        /// text heights and run along or across the text direction given by rotation in radians.
        /// </summary>
        private static Point3d OffsetBilingual(Point3d basePt, double rotation, double height,
                                               double widthFactor,
                                               string srcText, string transText,
                                               string pos,
                                               double ratio, double anchorFrac)
        {
            // Example: height 2.5 and ratio 1 give 2.5 × 1.35 = 3.375. The cap of 10 is not
            // reached.
            double baseOffset = height * (1.0 + ratio * 0.35);
            // Hard cap: keep the translation within roughly 4 text heights of the
            // source so it does not drift far away.
            if (baseOffset > height * 4.0)
                baseOffset = height * 4.0;
            string posL = (pos ?? "Below").Trim().ToLowerInvariant();
            double cos = Math.Cos(rotation);
            // When the sine dominates the cosine, the text counts as near-vertical. Example:
            // height 2.5 and ratio 1 step 6.25 along +X; "left" and "above" step along -X instead.
            if (Math.Abs(Math.Sin(rotation)) > Math.Abs(cos))
            {
                // Near-vertical text: step sideways along X, capped at
                // six text heights.
                double verticalOffset = height * (2.0 + ratio * 0.5);
                if (verticalOffset > height * 6.0)
                    verticalOffset = height * 6.0;
                double vSign = (posL == "left" || posL == "above") ? -1.0 : 1.0;
                return basePt + new Vector3d(vSign * verticalOffset, 0.0, 0.0);
            }
            // "above" moves perpendicular to the baseline, 90 degrees counter-clockwise from the
            // text direction.
            if (posL == "above")
            {
                double theta = rotation + Math.PI / 2.0;
                return basePt + new Vector3d(Math.Cos(theta) * baseOffset,
                                             Math.Sin(theta) * baseOffset, 0.0);
            }
            // Side placement clears the source row plus a gap. Example: height 2.5, left anchor,
            // source "ABCD" is 4 × 0.55 × 2.5 = 5.5 wide, translation of two CJK characters is 5.0
            // wide, gap 3.75; right shift = 5.5 + 0 + 3.75 = 9.25.
            if (posL == "right" || posL == "left")
            {
                double rowWidthSrc = EstimateRowWidth(srcText, height, widthFactor);
                double rowWidthTrans = EstimateRowWidth(transText, height, 1.0);
                // With a centred anchor (af 0.5), the same texts give 2.75 + 2.5 + 3.75 = 9.0
                // either way.
                double gap = height * (1.0 + ratio * 0.5);
                double af = anchorFrac;
                if (af < 0.0) af = 0.0; else if (af > 1.0) af = 1.0;
                double shift = (posL == "right")
                    ? rowWidthSrc * (1.0 - af) + rowWidthTrans * af + gap
                    : rowWidthTrans * (1.0 - af) + rowWidthSrc * af + gap;
                // A shift over 15 text heights (37.5 at height 2.5) falls back to placement below,
                // so long rows do not push the translation far away.
                if (shift > height * 15.0)
                {
                    double theta = rotation - Math.PI / 2.0;
                    return basePt + new Vector3d(Math.Cos(theta) * baseOffset,
                                                 Math.Sin(theta) * baseOffset, 0.0);
                }
                // The shift is capped at both rows plus one height; in the 9.25 example the limit
                // is 13 and does not bind.
                double total = rowWidthSrc + rowWidthTrans + height;
                if (shift > total) shift = total;
                double sign = (posL == "right") ? 1.0 : -1.0;
                return basePt + new Vector3d(Math.Cos(rotation) * shift * sign,
                                             Math.Sin(rotation) * shift * sign, 0.0);
            }
            // "below", and any unrecognised position value, moves 90 degrees clockwise from the
            // text direction.
            double theta2 = rotation - Math.PI / 2.0;
            return basePt + new Vector3d(Math.Cos(theta2) * baseOffset,
                                         Math.Sin(theta2) * baseOffset, 0.0);
        }

        /// <summary>
        /// Rough width: each CJK, kana or Hangul character counts 1 unit, anything else 0.55, times
        /// height and width factor. Example: "a" gives 0.55, raised to the 1-unit minimum. Empty
        /// text returns one height.
        /// </summary>
        private static double EstimateRowWidth(string s, double height, double widthFactor)
        {
            if (string.IsNullOrEmpty(s)) return height;
            double units = 0.0;
            foreach (char c in s)
            {
                // CJK / kana / hangul are double width; Latin half-width approx 0.55 per char.
                bool wide = (c >= 0x4E00 && c <= 0x9FFF)
                         || (c >= 0x3040 && c <= 0x30FF)
                         || (c >= 0xAC00 && c <= 0xD7AF);
                units += wide ? 1.0 : 0.55;
            }
            if (units < 1.0) units = 1.0;
            // A non-positive width factor is treated as 1.0.
            double wf = widthFactor > 0 ? widthFactor : 1.0;
            return units * height * wf;
        }

        /// <summary>
        /// Ensures a backup layer exists and is usable during the run. A new layer is grey (ACI 8),
        /// off and non-plottable. An existing one is unerased, turned off and made non-plottable.
        /// Name matching ignores case.
        /// </summary>
        private static void EnsureBackupLayer(Transaction tr, Database db, string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return;
            LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (lt == null) return;
            ObjectId existing = ObjectId.Null;
            foreach (ObjectId id in lt)
            {
                LayerTableRecord rec = null;
                try { rec = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord; } catch { continue; }
                if (rec != null && string.Equals(rec.Name, layerName, StringComparison.OrdinalIgnoreCase))
                {
                    existing = id;
                    break;
                }
            }
            if (existing.IsNull)
            {
                lt.UpgradeOpen();
                var newRec = new LayerTableRecord();
                newRec.Name = layerName;
                newRec.Color = global::Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    global::Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 8);
                // Hidden + non-plottable backup layer
                newRec.IsPlottable = false;
                newRec.IsOff = true;
                lt.Add(newRec);
                tr.AddNewlyCreatedDBObject(newRec, true);
            }
            else
            {
                LayerTableRecord writable = null;
                try { writable = tr.GetObject(existing, OpenMode.ForWrite) as LayerTableRecord; } catch { }
                if (writable != null)
                {
                    try
                    {
                        if (writable.IsErased)
                        {
                            writable.Erase(false);
                        }
                    }
                    catch { }
                    if (writable.IsPlottable) writable.IsPlottable = false;
                    if (!writable.IsOff) writable.IsOff = true;
                    // Unlocked so entities and clones can be moved onto it during the run.
                    // LockBackupLayers locks it again just before commit.
                    if (writable.IsLocked) writable.IsLocked = false;
                }
            }
        }

        // Called only on the commit path.  Makes the controlled backup layers
        // immutable after the successful write, while a rollback cannot leave
        // entities or layer visibility/lock changes behind.
        private static void LockBackupLayers(
            Transaction tr,
            Database db,
            HashSet<string> backupLayers)
        {
            // Locks, turns off and disables plotting for each prepared backup layer. A layer that
            // cannot be found or opened for write throws, so Execute aborts rather than commit
            // unprotected backups.
            if (backupLayers == null || backupLayers.Count == 0) return;
            LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (lt == null)
                throw new InvalidOperationException("无法读取图层表，拒绝提交写回");
            foreach (string layerName in backupLayers)
            {
                if (string.IsNullOrEmpty(layerName)) continue;
                ObjectId id = ObjectId.Null;
                foreach (ObjectId candidate in lt)
                {
                    LayerTableRecord rec = null;
                    try { rec = tr.GetObject(candidate, OpenMode.ForRead) as LayerTableRecord; }
                    catch { continue; }
                    if (rec != null && string.Equals(rec.Name, layerName, StringComparison.OrdinalIgnoreCase))
                    { id = candidate; break; }
                }
                // Layers were created or unerased at the start of the run, so a missing one here
                // means the layer table changed, and commit is refused.
                if (id.IsNull)
                    throw new InvalidOperationException("备份图层不存在，拒绝提交写回: " + layerName);
                LayerTableRecord writable = tr.GetObject(id, OpenMode.ForWrite) as LayerTableRecord;
                if (writable == null)
                    throw new InvalidOperationException("备份图层无法写入，拒绝提交写回: " + layerName);
                writable.IsLocked = true;
                writable.IsOff = true;
                writable.IsPlottable = false;
            }
        }
    }
}
