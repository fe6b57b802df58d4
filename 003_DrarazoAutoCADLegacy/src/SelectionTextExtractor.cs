/*
 * Turns a set of selected AutoCAD object ids into a ScanExtractionResult of legacy text items,
 * translation units, counters and context lines, opening every object for read inside a single
 * transaction. ExtractFromSelection drops null and repeated ids, skips entities on locked layers,
 * then sends each object down a chain of type checks: attribute definitions, single-line text,
 * multiline text, dimension notes, multileaders, block references (their attributes plus text
 * inside the block definition) and table cells. Anything no branch claims is tallied as
 * unsupported under its class name. After the loop, CollectContextRulingLines gathers straight
 * line segments around groups of text that share an owner block while the transaction is still
 * open. The drawing id is stamped on every locator at the end. The per-call usedItemIds set and
 * the result object are the state that the helpers share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Drarazo.Core.Models;
using Drarazo.Core.Models.Contracts;
using DisposableWrapper = Autodesk.AutoCAD.Runtime.DisposableWrapper;
using CadCoreEntityType = Drarazo.Core.Models.CadEntityType;
using HorizontalTextMode = Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode;
using VerticalTextMode = Autodesk.AutoCAD.DatabaseServices.TextVerticalMode;

namespace Drarazo.AutoCAD.Legacy
{
    /// <summary>
    /// Holds no static fields, so each call works only on the result object and the id set it
    /// builds itself.
    /// </summary>
    public static class SelectionTextExtractor
    {
        /// <summary>
        /// Same as the three-argument overload with allowSharedDynamic false, so text inside a
        /// dynamic block variant that several references share is reported as skipped instead of
        /// extracted.
        /// </summary>
        public static ScanExtractionResult ExtractFromSelection(
            Database db,
            IEnumerable<ObjectId> objectIds)
        {
            // 默认不提取共享动态块变体的定义文字。
            return ExtractFromSelection(db, objectIds, false);
        }

        /// <summary>
        /// Returns a result object even when nothing can be read; failures on single objects are
        /// counted in the result and do not abort the scan.
        /// </summary>
        public static ScanExtractionResult ExtractFromSelection(
            Database db,
            IEnumerable<ObjectId> objectIds,
            bool allowSharedDynamic)
        {
            ScanExtractionResult result = new ScanExtractionResult();

            // A null database or id list gives an empty result with TotalScannedObjects left
            // untouched.
            if (db == null || objectIds == null)
            {
                return result;
            }

            string drawingId = null;
            // Resolved before the transaction opens; if it throws, drawingId stays null and the
            // final loop stamps an empty string instead.
            try { drawingId = CadDrawingIdentity.ResolveDrawingId(db, null); } catch { }

            // Null and invalid ids are dropped without being counted, and the HashSet folds
            // repeats, so five ids with one duplicate and one null give TotalScannedObjects 3.
            HashSet<ObjectId> uniqueIds = new HashSet<ObjectId>();
            foreach (ObjectId id in objectIds)
            {
                if (!id.IsNull && id.IsValid)
                {
                    uniqueIds.Add(id);
                }
            }
            // Counts every distinct valid id, including entities later skipped because their layer
            // is locked.
            result.TotalScannedObjects = uniqueIds.Count;

            if (uniqueIds.Count == 0)
            {
                return result;
            }

            // 被处理过的 TextItem ID 集合，避免重复
            HashSet<string> usedItemIds = new HashSet<string>(StringComparer.Ordinal);

            // All reads share this one transaction, so each DBObject stays usable until the using
            // block ends; every GetObject below opens for read.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId objectId in uniqueIds)
                {
                    DBObject obj = null;

                    try
                    {
                        // An object that cannot be opened raises the unsupported total but adds no
                        // type key, unlike the null case below, which is tallied as NullObject.
                        obj = tr.GetObject(objectId, OpenMode.ForRead);
                    }
                    catch
                    {
                        result.UnsupportedObjectsCount++;
                        continue;
                    }

                    if (obj == null)
                    {
                        result.UnsupportedObjectsCount++;
                        IncrementCount(result.UnsupportedObjectTypeCounts, "NullObject");
                        continue;
                    }

                    // Non-entity objects have no layer, so they bypass the locked-layer filter and
                    // go straight to type counting.
                    Entity entity = obj as Entity;
                    if (entity != null)
                    {
                        // 锁定图层过滤必须在提取与统计前完成：锁定图层里的实体
                        // 不进入「已扫描对象类型」和候选，只计入 LockedLayerSkipped。
                        bool entityLayerLocked = false;
                        string entityLayerName = string.Empty;
                        try
                        {
                            LayerTableRecord entityLtr = tr.GetObject(
                                entity.LayerId, OpenMode.ForRead)
                                as LayerTableRecord;
                            if (entityLtr != null)
                            {
                                entityLayerLocked = entityLtr.IsLocked;
                                entityLayerName = entityLtr.Name ?? string.Empty;
                            }
                        }
                        catch { /* 图层读取失败时保守当作未锁定 */ }
                        // Locked entities count toward LockedLayerSkippedCount; the per-layer
                        // tally only records layers whose name could be read, so the per-name sum
                        // can be lower than the total.
                        if (entityLayerLocked)
                        {
                            result.LockedLayerSkippedCount++;
                            if (!string.IsNullOrEmpty(entityLayerName))
                            {
                                int prior = 0;
                                result.LockedLayerNames.TryGetValue(entityLayerName, out prior);
                                result.LockedLayerNames[entityLayerName] = prior + 1;
                            }
                            continue;
                        }
                    }

                    // Taken after the locked-layer filter, so ScannedObjectTypeCounts covers only
                    // objects that reach the extraction branches.
                    string typeName = GetObjectTypeName(obj);
                    IncrementCount(result.ScannedObjectTypeCounts, typeName);

                    // ---- AttributeDefinition（块属性定义）----
                    AttributeDefinition attDef = obj as AttributeDefinition;
                    // Tested before DBText because AttributeDefinition derives from DBText; with
                    // the order reversed, attribute definitions would be taken as plain text and
                    // lose their tag.
                    if (attDef != null)
                    {
                        string rawHandle = attDef.Handle.ToString();
                        string text = attDef.TextString ?? string.Empty;
                        // Keyed only by the definition's own handle, for example "H:1A2:ATTDEF";
                        // the locator gets the tag but no block reference or definition handle.
                        string id = string.Format("H:{0}:ATTDEF", rawHandle);

                        var item = new Drarazo.Core.Models.TextItem(
                            id, text, CadCoreEntityType.Attribute, rawHandle);

                        result.ExtractedItems.Add(item);
                        result.TranslationUnits.Add(
                            CreateTranslationUnit(
                                item, TranslationUnitType.BlockDefinitionAttribute,
                                attDef, text, rawHandle,
                                string.Empty, string.Empty, attDef.Tag ?? string.Empty,
                                -1, -1,
                                GetSpaceType(tr, attDef),
                                GetLayoutKey(tr, attDef)));
                        usedItemIds.Add(id);
                        continue;
                    }

                    // ---- DBText ----
                    DBText dbText = obj as DBText;
                    // Both single-line and multiline text get the ModelSpaceText unit type even
                    // when they sit in a paper layout; GetSpaceType and GetLayoutKey carry the
                    // real location. Empty strings are still extracted here.
                    if (dbText != null)
                    {
                        string rawHandle = dbText.Handle.ToString();
                        string id = string.Format("H:{0}:DBText", rawHandle);
                        string text = dbText.TextString ?? string.Empty;

                        var item = new Drarazo.Core.Models.TextItem(
                            id, text, CadCoreEntityType.DBText, rawHandle);

                        result.ExtractedItems.Add(item);
                        result.TranslationUnits.Add(
                            CreateTranslationUnit(
                                item, TranslationUnitType.ModelSpaceText,
                                dbText, text, rawHandle,
                                string.Empty, string.Empty, string.Empty, -1, -1,
                                GetSpaceType(tr, dbText),
                                GetLayoutKey(tr, dbText)));
                        usedItemIds.Add(id);
                        continue;
                    }

                    // ---- MText ----
                    MText mText = obj as MText;
                    if (mText != null)
                    {
                        string rawHandle = mText.Handle.ToString();
                        string id = string.Format("H:{0}:MText", rawHandle);
                        // Contents is the raw MText string, so any inline format codes it holds
                        // become part of SourceText.
                        string text = mText.Contents ?? string.Empty;

                        var item = new Drarazo.Core.Models.TextItem(
                            id, text, CadCoreEntityType.MText, rawHandle);

                        result.ExtractedItems.Add(item);
                        result.TranslationUnits.Add(
                            CreateTranslationUnit(
                                item, TranslationUnitType.ModelSpaceText,
                                mText, text, rawHandle,
                                string.Empty, string.Empty, string.Empty, -1, -1,
                                GetSpaceType(tr, mText),
                                GetLayoutKey(tr, mText)));
                        usedItemIds.Add(id);
                        continue;
                    }

                    // ---- Dimension（标注尺寸说明）----
                    // 仅翻译标注的说明文字；实际度量值不是文本，这里绝不替换。
                    // 无法安全解析的格式计为 Unsupported。
                    Autodesk.AutoCAD.DatabaseServices.Dimension dim =
                        obj as Autodesk.AutoCAD.DatabaseServices.Dimension;
                    // A failed DimensionText read leaves null, and the TryParse call below decides
                    // whether null, empty or numeric-only text yields a note.
                    if (dim != null)
                    {
                        string dimText = null;
                        try { dimText = dim.DimensionText; } catch { }
                        Drarazo.Core.Processing.DimensionAnnotation note =
                            default(Drarazo.Core.Processing.DimensionAnnotation);
                        if (!Drarazo.Core.Processing.DimensionAnnotation.TryParse(
                                dimText, ref note))
                        {
                            // 纯数值 / 复杂格式 / 空串：保守跳过。
                            result.UnsupportedObjectsCount++;
                            IncrementCount(result.UnsupportedObjectTypeCounts,
                                "尺寸标注（无可翻译说明或格式需人工处理）");
                            continue;
                        }

                        // Reached only after a note was parsed; the unit text is the parsed note,
                        // not the full override string.
                        string rawHandle = dim.Handle.ToString();
                        string id = string.Format("H:{0}:DIMENSION_NOTE",
                            rawHandle);

                        var item = new Drarazo.Core.Models.TextItem(
                            id, note.Text,
                            CadCoreEntityType.Dimension, rawHandle);

                        Drarazo.Core.Models.Contracts.TranslationUnit tu =
                            CreateTranslationUnit(
                                item,
                                TranslationUnitType.DimensionNote,
                                dim, note.Text, rawHandle,
                                string.Empty, string.Empty, string.Empty,
                                -1, -1,
                                GetSpaceType(tr, dim),
                                GetLayoutKey(tr, dim));

                        // 保留原始替代文字，供写回时重建。
                        tu.Metadata[
                            "dimension_original_override"] = dimText;
                        // Forces the height to zero and sets the region; CreateTranslationUnit
                        // otherwise leaves Region at Unknown. The zero height also means
                        // CollectContextRulingLines never groups these units, since it only takes
                        // ModelSpaceText.
                        tu.TextHeight = 0.0;
                        tu.Region = Drarazo.Core.Models.Contracts
                            .RegionType.DimensionNote;

                        result.ExtractedItems.Add(item);
                        result.TranslationUnits.Add(tu);
                        usedItemIds.Add(id);
                        continue;
                    }

                    // ---- MLeader（多重引线，MText 内容模式）----
                    // 仅 ContentType.MTextContent 且 MText.Contents 非空时提取；
                    // 块内容/无文字计为 Unsupported。
                    Autodesk.AutoCAD.DatabaseServices.MLeader mLd =
                        obj as Autodesk.AutoCAD.DatabaseServices.MLeader;
                    if (mLd != null)
                    {
                        string mlText = null;
                        try
                        {
                            // Only the MText content mode is read; block content leaves mlText
                            // null and falls into the unsupported tally below.
                            if (mLd.ContentType ==
                                Autodesk.AutoCAD.DatabaseServices
                                    .ContentType.MTextContent)
                            {
                                // MLeader.MText 返回的是临时拷贝，读完即释放。
                                using (var leaderMText =
                                    mLd.MText)
                                {
                                    mlText = leaderMText != null
                                        ? leaderMText.Contents
                                        : null;
                                }
                            }
                        }
                        catch { mlText = null; }

                        // Whitespace-only leader text is treated the same as block content:
                        // counted as unsupported under one shared key.
                        if (string.IsNullOrWhiteSpace(mlText))
                        {
                            result.UnsupportedObjectsCount++;
                            IncrementCount(result.UnsupportedObjectTypeCounts,
                                "多重引线（块内容或无文字）");
                            continue;
                        }

                        string rawHandle = mLd.Handle.ToString();
                        string id = string.Format("H:{0}:MLEADER", rawHandle);

                        var item = new Drarazo.Core.Models.TextItem(
                            id, mlText,
                            CadCoreEntityType.MultiLeader, rawHandle);

                        Drarazo.Core.Models.Contracts.TranslationUnit tu =
                            CreateTranslationUnit(
                                item,
                                TranslationUnitType.LeaderAnnotation,
                                mLd, mlText, rawHandle,
                                string.Empty, string.Empty, string.Empty,
                                -1, -1,
                                GetSpaceType(tr, mLd),
                                GetLayoutKey(tr, mLd));

                        // Same treatment as dimension notes: height forced to zero and region set
                        // to LeaderNote.
                        tu.TextHeight = 0.0;
                        tu.Region = Drarazo.Core.Models.Contracts
                            .RegionType.LeaderNote;

                        result.ExtractedItems.Add(item);
                        result.TranslationUnits.Add(tu);
                        usedItemIds.Add(id);
                        continue;
                    }

                    // ---- BlockReference → AttributeReference ----
                    BlockReference blkRef = obj as BlockReference;
                    // Table derives from BlockReference in AutoCAD, so it is excluded here;
                    // otherwise tables would be handled as blocks and never reach the cell branch.
                    if (blkRef != null && !(obj is Table))
                    {
                        // 外部参照是只读底图，绝不翻译；跳过并计为 Unsupported。
                        bool blockXref = false;
                        // If the definition cannot be read, blockXref stays false and the
                        // reference is processed as an ordinary block.
                        try
                        {
                            if (!blkRef.BlockTableRecord.IsNull)
                            {
                                BlockTableRecord blkDef = tr.GetObject(
                                    blkRef.BlockTableRecord,
                                    OpenMode.ForRead)
                                    as BlockTableRecord;
                                if (blkDef != null && blkDef.IsFromExternalReference)
                                {
                                    blockXref = true;
                                }
                            }
                        }
                        catch
                        {
                            // 读取失败保持原逻辑
                        }
                        if (blockXref)
                        {
                            result.UnsupportedObjectsCount++;
                            IncrementCount(result.UnsupportedObjectTypeCounts,
                                "BlockReference:XRef");
                            continue;
                        }

                        bool blockAttrCreated = false;
                        // Attribute references are read first; blockAttrCreated records whether
                        // any unit came from them, which the unsupported decision after definition
                        // extraction depends on.
                        if (blkRef.AttributeCollection != null
                            && blkRef.AttributeCollection.Count > 0)
                        {
                            string parentHandle = blkRef.Handle.ToString();

                            foreach (ObjectId attId in blkRef.AttributeCollection)
                            {
                                if (attId.IsNull || !attId.IsValid)
                                {
                                    continue;
                                }

                                AttributeReference attRef = null;
                                try
                                {
                                    attRef = tr.GetObject(attId, OpenMode.ForRead)
                                        as AttributeReference;
                                }
                                catch { }

                                if (attRef == null)
                                {
                                    continue;
                                }

                                string attHandle = attRef.Handle.ToString();
                                string attTag = attRef.Tag ?? string.Empty;
                                // Ids are built from the parent block handle and the tag, so one
                                // tag in two different references gives two ids, such as
                                // "H:2A:ATTR:NAME" and "H:2B:ATTR:NAME".
                                string id = string.Format(
                                    "H:{0}:ATTR:{1}", parentHandle,
                                    attTag);

                                // Example: a block 2A with two NAME attributes whose handles are
                                // 31 and 32 yields "H:2A:ATTR:NAME" for the first and
                                // "H:2A:ATTR:NAME:32" for the second.
                                if (usedItemIds.Contains(id))
                                {
                                    // 同一父块内 Tag 重复时追加属性句柄保持唯一。
                                    id = string.Format(
                                        "H:{0}:ATTR:{1}:{2}", parentHandle,
                                        attTag, attHandle);
                                }

                                string rawText = ContractWritebackExecutor
                                    .ReadAttributeText(attRef);

                                Drarazo.Core.Models.TextItem item =
                                    new Drarazo.Core.Models.TextItem(
                                        id, rawText, CadCoreEntityType.Attribute,
                                        attHandle);

                                result.ExtractedItems.Add(item);
                                // The locator keeps the attribute's own handle, the parent
                                // reference handle and the definition handle; space type and
                                // layout key come from the block reference, because the
                                // attribute's owner is the reference, not a layout.
                                result.TranslationUnits.Add(
                                    CreateTranslationUnit(
                                        item,
                                        TranslationUnitType.BlockAttribute,
                                        attRef, rawText ?? string.Empty,
                                        attHandle,
                                        parentHandle,
                                        GetBlockDefinitionHandle(tr, blkRef),
                                        attTag, -1, -1,
                                        GetSpaceType(tr, blkRef),
                                        GetLayoutKey(tr, blkRef)));
                                usedItemIds.Add(id);
                                blockAttrCreated = true;
                            }
                        }

                        // 属性提取后继续提取块定义自身文字；二者都无结果且
                        // 未因动态块跳过时，计为不支持对象。
                        bool skippedDynamicDefinition;
                        // Runs even when attributes were found, so one reference can produce both
                        // attribute units and definition text units.
                        int definitionUnitsCreated = ExtractBlockDefinitionTextUnits(
                            tr, blkRef, result, usedItemIds,
                            allowSharedDynamic,
                            out skippedDynamicDefinition);

                        // The skip flag blocks a second unsupported count, because the skip
                        // recorders have already incremented UnsupportedObjectsCount for that
                        // reference.
                        if (!blockAttrCreated && definitionUnitsCreated == 0
                            && !skippedDynamicDefinition)
                        {
                            result.UnsupportedObjectsCount++;
                            IncrementCount(result.UnsupportedObjectTypeCounts, typeName);
                        }
                        continue;
                    }

                    // ---- Table ----
                    Table table = obj as Table;
                    if (table != null)
                    {
                        // The locator handle is the table's own handle for every cell; row and
                        // column set the cells apart.
                        string tableHandle = table.Handle.ToString();
                        int rows = table.Rows.Count;
                        int cols = table.Columns.Count;

                        // Walks every cell in row-major order; each non-blank anchor cell becomes
                        // one item and one unit.
                        for (int r = 0; r < rows; r++)
                        {
                            for (int c = 0; c < cols; c++)
                            {
                                Cell cell = null;
                                string cellText = null;
                                // A read failure at either step leaves cellText null, and the cell
                                // is then skipped as blank.
                                try { cell = table.Cells[r, c]; }
                                catch { }
                                try { if (cell != null) { cellText = cell.TextString; } }
                                catch { }

                                if (string.IsNullOrWhiteSpace(cellText))
                                {
                                    continue;
                                }

                                string tableCellReviewReason = null;

                                // 合并状态读不出来时保留为复核候选；
                                // 合并区的非左上锚点单元格直接跳过。
                                CellRange mergeRange;
                                bool mergeStateKnown;
                                // Example: a merge covering rows 2–3 and columns 1–2 keeps cell
                                // (2,1) and skips (2,2), (3,1) and (3,2). When the merge state
                                // cannot be read, the cell is kept and marked for review.
                                bool isMergedCell =
                                    ContractWritebackExecutor.TryReadMergeRange(
                                        table, r, c,
                                        out mergeRange, out mergeStateKnown);
                                if (!mergeStateKnown)
                                {
                                    tableCellReviewReason =
                                        "merge_state_unreadable";
                                }
                                else if (isMergedCell
                                    && (mergeRange.TopRow != r
                                        || mergeRange.LeftColumn != c))
                                {
                                    continue;
                                }

                                // 单元格不可编辑或内容不是单一值时记录复核原因。
                                try
                                {
                                    // Every later check uses ?? so the first reason found wins: a
                                    // cell with an unreadable merge state that is also read-only
                                    // keeps "merge_state_unreadable".
                                    if (cell == null
                                        || cell.IsContentEditable != true)
                                    {
                                        tableCellReviewReason =
                                            tableCellReviewReason ?? "not_editable";
                                    }
                                }
                                catch
                                {
                                    tableCellReviewReason =
                                        tableCellReviewReason ?? "content_state_unreadable";
                                }

                                try
                                {
                                    // The content flags must equal Value exactly; a cell with any
                                    // other flag set gets "non_text_content", and a value cell
                                    // holding two contents gets "multi_content".
                                    if (cell == null
                                        || cell.ContentTypes
                                            != CellContentTypes.Value)
                                    {
                                        tableCellReviewReason =
                                            tableCellReviewReason ?? "non_text_content";
                                    }
                                    else if (cell.Contents.Count != 1)
                                    {
                                        tableCellReviewReason =
                                            tableCellReviewReason ?? "multi_content";
                                    }
                                }
                                catch
                                {
                                    tableCellReviewReason =
                                        tableCellReviewReason ?? "content_type_unreadable";
                                }

                                // Example id "H:3F:TABLE:0:2" for row 0, column 2 of table 3F; the
                                // TextItem carries the same row and column.
                                string id = string.Format(
                                    "H:{0}:TABLE:{1}:{2}",
                                    tableHandle, r, c);

                                Drarazo.Core.Models.TextItem item =
                                    new Drarazo.Core.Models.TextItem(
                                        id, cellText,
                                        CadCoreEntityType.Table,
                                        tableHandle)
                                    {
                                        TableRow = r,
                                        TableCol = c
                                    };

                                result.ExtractedItems.Add(item);

                                Drarazo.Core.Models.Contracts.TranslationUnit tu =
                                    CreateTranslationUnit(
                                        item,
                                        TranslationUnitType.TableCell,
                                        table, cellText, tableHandle,
                                        string.Empty, string.Empty, string.Empty,
                                        r, c,
                                        GetSpaceType(tr, table),
                                        GetLayoutKey(tr, table));

                                // A review reason does not stop extraction; the unit is still
                                // added, with the reason stored under "table_cell_review_reason"
                                // for later stages.
                                if (tableCellReviewReason != null)
                                {
                                    if (tu.Metadata == null)
                                    {
                                        tu.Metadata =
                                            new Dictionary<string, string>(
                                                StringComparer.OrdinalIgnoreCase);
                                    }

                                    tu.Metadata[
                                        "table_cell_review_reason"] =
                                        tableCellReviewReason;
                                }

                                result.TranslationUnits.Add(tu);
                                usedItemIds.Add(id);
                            }
                        }
                        continue;
                    }

                    // ---- Unsupported ----
                    // 直线不可翻译，但记录为表格线参考。
                    Autodesk.AutoCAD.DatabaseServices.Line lineEntity =
                        obj as Autodesk.AutoCAD.DatabaseServices.Line;
                    const int rulingCap = 2000;
                    if (lineEntity != null
                        && result.RulingLines.Count < rulingCap)
                    {
                        try
                        {
                            var extentsStart = lineEntity.StartPoint;
                            var extentsEnd = lineEntity.EndPoint;
                            result.RulingLines.Add(
                                new Drarazo.Core.Models.Contracts.RulingLine(
                                    extentsStart.X, extentsStart.Y,
                                    extentsEnd.X, extentsEnd.Y));
                        }
                        catch
                        {
                            // 读取失败时不记录
                        }
                    }
                    // Every object that falls through all branches is tallied as unsupported under
                    // its class name, lines included.
                    result.UnsupportedObjectsCount++;
                    IncrementCount(result.UnsupportedObjectTypeCounts, typeName);
                }

                // Must run before Commit, because it opens owner blocks through the same
                // transaction.
                CollectContextRulingLines(db, tr, result);
                tr.Commit();
            }

            // Stamped after the transaction so every unit, including block-definition units added
            // only to TranslationUnits, gets the same drawing id.
            foreach (TranslationUnit tu in result.TranslationUnits)
            {
                if (tu == null || tu.Locator == null) continue;
                tu.Locator.DrawingId = drawingId ?? string.Empty;
            }

            return result;
        }

        // 从同一布局内、围绕模型文字的范围中收集直线与折线的直线段作为上下文线，
        // 只读；每个归属块最多 2,000 条。
        private static void CollectContextRulingLines(
            Autodesk.AutoCAD.DatabaseServices.Database db,
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Drarazo.Core.Models.Contracts.ScanExtractionResult result)
        {
            result.RulingLines.Clear();

            // Only ModelSpaceText units (top-level DBText and MText) with a known owner are
            // grouped, by owner handle compared case-insensitively.
            foreach (System.Linq.IGrouping<string, Drarazo.Core.Models.Contracts.TranslationUnit> owned in
                result.TranslationUnits
                    .Where(u => u.UnitType
                        == Drarazo.Core.Models.Contracts.TranslationUnitType
                            .ModelSpaceText
                        && u.Locator != null
                        && !string.IsNullOrEmpty(u.Locator.OwnerHandle))
                    .GroupBy(u => u.Locator.OwnerHandle,
                        StringComparer.OrdinalIgnoreCase))
            {
                // An owner with a single text unit gets no lines and no incomplete marker.
                if (owned.Count() < 2)
                {
                    continue; // 至少两条文字才需要上下文线
                }

                // 任一归属块超限或读取失败时，把该块的全部文字标记为几何不完整。
                bool ownerComplete = true;
                // Lines added so far belong to earlier owners; the difference from this baseline
                // enforces the 2,000-line cap for each owner separately.
                int baseline = result.RulingLines.Count;
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.ObjectId ownerId;
                    // Owner handles are the hexadecimal strings from TryGetOwnerHandle, so "1F"
                    // parses to 31; a bad string or an unknown handle throws and the catch marks
                    // the group incomplete.
                    if (!db.TryGetObjectId(
                            new Autodesk.AutoCAD.DatabaseServices.Handle(
                                System.Convert.ToInt64(owned.Key, 16)),
                            out ownerId))
                    {
                        throw new System.InvalidOperationException(
                            "Missing text owner");
                    }
                    Autodesk.AutoCAD.DatabaseServices.BlockTableRecord owner =
                        tr.GetObject(ownerId,
                            Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                        as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                    // An owner that is not a layout adds no lines, and the group keeps
                    // ownerComplete true, so its units get no marker.
                    if (owner == null || !owner.IsLayout)
                    {
                        continue;
                    }
                    // 范围为文字包围盒外扩两倍字高（至少 1）。
                    double threshold = System.Math.Max(1.0,
                        owned.Max(u => u.TextHeight)) * 2.0;
                    // Example: text heights 2.5 and 1.8 give a margin of max(1, 2.5) × 2 = 5, so
                    // the window is the union of the text boxes grown by 5 on each side; heights
                    // of zero still give a margin of 2.
                    double minX = owned.Min(u => u.BoundingBox.MinX) - threshold;
                    double maxX = owned.Max(u => u.BoundingBox.MaxX) + threshold;
                    double minY = owned.Min(u => u.BoundingBox.MinY) - threshold;
                    double maxY = owned.Max(u => u.BoundingBox.MaxY) + threshold;
                    // Stops after 100,000 objects in one owner and marks the group incomplete
                    // rather than reading the whole block.
                    int encountered = 0;
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in owner)
                    {
                        if (++encountered > 100000)
                        {
                            ownerComplete = false;
                            break;
                        }
                        Autodesk.AutoCAD.DatabaseServices.DBObject partObject =
                            tr.GetObject(id,
                                Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                        Autodesk.AutoCAD.DatabaseServices.Line line =
                            partObject as Autodesk.AutoCAD.DatabaseServices.Line;
                        Autodesk.AutoCAD.DatabaseServices.Polyline pl =
                            partObject as Autodesk.AutoCAD.DatabaseServices.Polyline;
                        // A line has one segment; a polyline with 4 vertices has 3 segments when
                        // open and 4 when closed; any other entity gives 0 and is passed over.
                        int segCount = line != null
                            ? 1
                            : (pl != null ? pl.NumberOfVertices
                                - (pl.Closed ? 0 : 1) : 0);
                        for (int si = 0; si < segCount; si++)
                        {
                            // A nonzero bulge makes the segment an arc, so it cannot serve as a
                            // straight ruling line.
                            if (pl != null && System.Math.Abs(pl.GetBulgeAt(si)) > 1e-10)
                            {
                                continue; // 圆弧段不作横竖线
                            }
                            Autodesk.AutoCAD.Geometry.Point3d start =
                                line != null ? line.StartPoint
                                    : pl.GetPoint3dAt(si);
                            // The modulo closes a closed polyline: with 4 vertices, segment 3 runs
                            // from vertex 3 back to vertex 0. For open polylines the index never
                            // wraps because the last segment ends at the last vertex.
                            Autodesk.AutoCAD.Geometry.Point3d end =
                                line != null ? line.EndPoint
                                    : pl.GetPoint3dAt(
                                        (si + 1) % pl.NumberOfVertices);
                            // Keeps a segment whenever its own bounding box overlaps the window,
                            // so a long line that crosses the window with both ends outside it is
                            // still recorded.
                            if (System.Math.Max(start.X, end.X) < minX
                                || System.Math.Min(start.X, end.X) > maxX
                                || System.Math.Max(start.Y, end.Y) < minY
                                || System.Math.Min(start.Y, end.Y) > maxY)
                            {
                                continue;
                            }
                            // The 2,001st line for one owner is not added; the group is marked
                            // incomplete and the entity loop also stops through the check below.
                            if (result.RulingLines.Count - baseline >= 2000)
                            {
                                ownerComplete = false;
                                break;
                            }
                            result.RulingLines.Add(
                                new Drarazo.Core.Models.Contracts.RulingLine(
                                    start.X, start.Y, end.X, end.Y)
                                {
                                    OwnerHandle = owned.Key
                                });
                        }
                        // Propagates the cap from the segment loop out of the entity loop.
                        if (!ownerComplete)
                        {
                            break;
                        }
                    }
                }
                catch
                {
                    ownerComplete = false;
                }
                // Each text unit in an incomplete group gets "merge_geometry_incomplete" set to
                // "1", and lines collected before the stop remain in the result.
                if (!ownerComplete)
                {
                    foreach (Drarazo.Core.Models.Contracts.TranslationUnit u in owned)
                    {
                        u.Metadata["merge_geometry_incomplete"] = "1";
                    }
                }
            }
        }

        /// <summary>
        /// Builds the unit shared by every branch: ids and text come from the legacy item, and
        /// geometry, layer, style and height are read from the entity given, which for attributes
        /// is the attribute and for table cells is the whole table. Row and column are -1 outside
        /// tables.
        /// </summary>
        private static TranslationUnit CreateTranslationUnit(
            Drarazo.Core.Models.TextItem item,
            TranslationUnitType unitType,
            Entity entity,
            string sourceText,
            string handle,
            string blockReferenceHandle,
            string blockDefinitionHandle,
            string attributeTag,
            int tableRow,
            int tableColumn,
            SpaceType spaceType,
            string layoutKey = "")
        {
            // One timestamp feeds both fields, so a new unit always has CreatedAtUtc equal to
            // UpdatedAtUtc.
            DateTime now = DateTime.UtcNow;

            // NormalizedText starts as a copy of the source text. The Metadata block is a
            // collection initializer, so its three keys are added to the dictionary the object
            // already holds rather than replacing it.
            return new TranslationUnit
            {
                UnitId = item.ItemId ?? string.Empty,
                UnitType = unitType,
                Status = TranslationUnitStatus.Extracted,
                SourceText = sourceText ?? string.Empty,
                NormalizedText = sourceText ?? string.Empty,
                ProtectedText = string.Empty,
                TranslatedText = string.Empty,
                Locator = new EntityLocator
                {
                    Handle = handle ?? string.Empty,
                    OwnerHandle = TryGetOwnerHandle(entity),
                    LayoutKey = layoutKey ?? string.Empty,
                    BlockReferenceHandle = blockReferenceHandle ?? string.Empty,
                    BlockDefinitionHandle = blockDefinitionHandle ?? string.Empty,
                    AttributeTag = attributeTag ?? string.Empty,
                    TableRow = tableRow,
                    TableColumn = tableColumn,
                    SpaceType = spaceType
                },
                BoundingBox = GetBoundingBox(entity),
                Transform = GetTransform(entity),
                LayerName = TryGetLayer(entity),
                TextStyleName = TryGetTextStyleName(entity),
                TextHeight = TryGetTextHeight(entity),
                Region = RegionType.Unknown,
                ShouldTranslate = ShouldTranslateDecision.Unknown,
                CreatedAtUtc = now,
                UpdatedAtUtc = now,
                Metadata =
                {
                    { "legacy_item_id", item.ItemId ?? string.Empty },
                    { "legacy_entity_type", item.EntityType.ToString() },
                    { "cad_rxclass", GetObjectTypeName(entity) }
                }
            };
        }

        /// <summary>
        /// Returns the box as constructed for null entities or when reading GeometricExtents
        /// throws, so callers cannot tell a failed read from a box at the origin.
        /// </summary>
        private static BoundingBoxData GetBoundingBox(Entity entity)
        {
            BoundingBoxData box = new BoundingBoxData();

            if (entity == null)
            {
                return box;
            }

            try
            {
                Extents3d extents = entity.GeometricExtents;
                box.MinX = extents.MinPoint.X;
                box.MinY = extents.MinPoint.Y;
                box.MinZ = extents.MinPoint.Z;
                box.MaxX = extents.MaxPoint.X;
                box.MaxY = extents.MaxPoint.Y;
                box.MaxZ = extents.MaxPoint.Z;
            }
            catch { }

            return box;
        }

        /// <summary>
        /// Only single-line text and its subclasses, MText and block references fill the transform;
        /// any other entity returns it as constructed.
        /// </summary>
        private static TransformData GetTransform(Entity entity)
        {
            TransformData transform = new TransformData();

            if (entity == null)
            {
                return transform;
            }

            try
            {
                DBText dbText = entity as DBText;
                if (dbText != null)
                {
                    Autodesk.AutoCAD.Geometry.Point3d p = dbText.Position;
                    try
                    {
                        // For justified text the alignment point is the anchor the user placed, so
                        // it replaces Position unless the text is left and baseline aligned.
                        if (dbText.HorizontalMode != HorizontalTextMode.TextLeft
                            || dbText.VerticalMode != VerticalTextMode.TextBase)
                        {
                            p = dbText.AlignmentPoint;
                        }
                    }
                    catch { }

                    transform.PositionX = p.X;
                    transform.PositionY = p.Y;
                    transform.PositionZ = p.Z;
                    // Stored in degrees, for example a rotation of π/2 radians becomes 90.
                    transform.RotationDeg = RadiansToDegrees(dbText.Rotation);
                    return transform;
                }

                MText mText = entity as MText;
                if (mText != null)
                {
                    transform.PositionX = mText.Location.X;
                    transform.PositionY = mText.Location.Y;
                    transform.PositionZ = mText.Location.Z;
                    transform.RotationDeg = RadiansToDegrees(mText.Rotation);
                    return transform;
                }

                AttributeReference attRef = entity as AttributeReference;
                if (attRef != null)
                {
                    Autodesk.AutoCAD.Geometry.Point3d p = attRef.Position;
                    try
                    {
                        if (attRef.HorizontalMode != HorizontalTextMode.TextLeft
                            || attRef.VerticalMode != VerticalTextMode.TextBase)
                        {
                            p = attRef.AlignmentPoint;
                        }
                    }
                    catch { }

                    transform.PositionX = p.X;
                    transform.PositionY = p.Y;
                    transform.PositionZ = p.Z;
                    transform.RotationDeg = RadiansToDegrees(attRef.Rotation);
                    return transform;
                }

                // Only block references carry scale factors; for text branches the scale fields
                // keep their constructed values.
                BlockReference blkRef = entity as BlockReference;
                if (blkRef != null)
                {
                    transform.PositionX = blkRef.Position.X;
                    transform.PositionY = blkRef.Position.Y;
                    transform.PositionZ = blkRef.Position.Z;
                    transform.RotationDeg = RadiansToDegrees(blkRef.Rotation);
                    transform.ScaleX = blkRef.ScaleFactors.X;
                    transform.ScaleY = blkRef.ScaleFactors.Y;
                    transform.ScaleZ = blkRef.ScaleFactors.Z;
                }
            }
            catch { }

            return transform;
        }

        /// <summary>
        /// Returns an empty string for null entities or failed reads.
        /// </summary>
        private static string TryGetLayer(Entity entity)
        {
            try { return entity != null ? (entity.Layer ?? string.Empty) : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// The hexadecimal handle string returned here is what CollectContextRulingLines later
        /// groups on and parses back into a Handle.
        /// </summary>
        private static string TryGetOwnerHandle(DBObject obj)
        {
            try
            {
                if (obj != null && !obj.OwnerId.IsNull && obj.OwnerId.IsValid)
                    return obj.OwnerId.Handle.ToString();
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Only text types have a style; other entities and failed reads give an empty string.
        /// </summary>
        private static string TryGetTextStyleName(Entity entity)
        {
            try
            {
                DBText dbText = entity as DBText;
                if (dbText != null) return dbText.TextStyleName ?? string.Empty;
                MText mText = entity as MText;
                if (mText != null) return mText.TextStyleName ?? string.Empty;
                AttributeReference attRef = entity as AttributeReference;
                if (attRef != null) return attRef.TextStyleName ?? string.Empty;
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Non-text entities yield 0.0, which the context-line margin raises to a floor of 1.
        /// </summary>
        private static double TryGetTextHeight(Entity entity)
        {
            try
            {
                DBText dbText = entity as DBText;
                if (dbText != null) return dbText.Height;
                MText mText = entity as MText;
                if (mText != null) return mText.TextHeight;
                AttributeReference attRef = entity as AttributeReference;
                if (attRef != null) return attRef.Height;
            }
            catch { }
            return 0.0;
        }

        private static bool IsMergedCellSafe(Table table, int row, int col)
        {
            try
            {
                CellRange range = table.Cells[row, col].GetMergeRange();
                return !range.IsNull && !range.IsSingleCell;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The model space check comes first because the model space block is also a layout; any
        /// other layout block means paper space, and entities owned by ordinary block definitions
        /// fall to Unknown.
        /// </summary>
        private static SpaceType GetSpaceType(Transaction tr, Entity entity)
        {
            try
            {
                if (entity == null)
                {
                    return SpaceType.Unknown;
                }

                if (entity.OwnerId == SymbolUtilityServices.GetBlockModelSpaceId(entity.Database))
                {
                    return SpaceType.ModelSpace;
                }

                if (tr != null && !entity.OwnerId.IsNull && entity.OwnerId.IsValid)
                {
                    BlockTableRecord btr = tr.GetObject(entity.OwnerId, OpenMode.ForRead)
                        as BlockTableRecord;
                    if (btr != null && btr.IsLayout)
                    {
                        return SpaceType.PaperSpace;
                    }
                }
            }
            catch { }

            return SpaceType.Unknown;
        }

        /// <summary>
        /// Gives "MODEL" for model space and "PAPER_BTR:" plus the layout block's handle for paper
        /// layouts, so each paper layout gets its own key; anything else gives an empty string.
        /// </summary>
        private static string GetLayoutKey(Transaction tr, Entity entity)
        {
            try
            {
                if (entity == null || tr == null || entity.OwnerId.IsNull || !entity.OwnerId.IsValid)
                {
                    return string.Empty;
                }

                if (entity.OwnerId == SymbolUtilityServices.GetBlockModelSpaceId(entity.Database))
                {
                    return "MODEL";
                }

                BlockTableRecord btr = tr.GetObject(entity.OwnerId, OpenMode.ForRead)
                    as BlockTableRecord;
                if (btr != null && btr.IsLayout)
                {
                    return "PAPER_BTR:" + btr.Handle.ToString();
                }
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Handle of the block record the reference points to; for a dynamic block this can be an
        /// anonymous variant rather than the dynamic definition itself.
        /// </summary>
        private static string GetBlockDefinitionHandle(Transaction tr, BlockReference blkRef)
        {
            try
            {
                if (tr != null && blkRef != null
                    && !blkRef.BlockTableRecord.IsNull && blkRef.BlockTableRecord.IsValid)
                {
                    BlockTableRecord btr = tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead)
                        as BlockTableRecord;
                    if (btr != null)
                    {
                        return btr.Handle.ToString();
                    }
                }
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// 提取块定义（非外部参照）内的实体文字
        /// （Text/MText/AttributeDefinition）。返回本次创建的翻译单元数；
        /// <paramref name="skippedDynamicBlock"/> 为 true 时表示该块定义
        /// 因动态块或分类失败被跳过并已记录。
        /// </summary>
        private static int ExtractBlockDefinitionTextUnits(
            Transaction tr,
            BlockReference blkRef,
            ScanExtractionResult result,
            HashSet<string> usedItemIds,
            bool allowSharedDynamic,
            out bool skippedDynamicBlock)
        {
            // Assigned before any return so every path leaves the out flag defined.
            skippedDynamicBlock = false;
            bool dynamicClassificationTrusted = false;
            // Null arguments return 0 without setting the skip flag, so the caller may count the
            // reference as unsupported.
            if (tr == null || blkRef == null || result == null || usedItemIds == null)
            {
                return 0;
            }

            try
            {
                // 没有有效的块定义 ID 时保守跳过。
                if (blkRef.BlockTableRecord.IsNull || !blkRef.BlockTableRecord.IsValid)
                {
                    // A missing definition id is counted as an unknown-classification skip, and
                    // the flag stops the caller from counting it again.
                    skippedDynamicBlock = true;
                    RecordUnknownBlockSkip(result);
                    return 0;
                }

                BlockTableRecord btr = tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead)
                    as BlockTableRecord;
                if (btr == null)
                {
                    skippedDynamicBlock = true;
                    RecordUnknownBlockSkip(result);
                    return 0;
                }

                // Returns without the skip flag, leaving the caller to decide about counting.
                if (btr.IsFromExternalReference)
                {
                    // 外部参照定义内的文字不提取。
                    return 0;
                }

                bool knownNormalDefinition = true;
                bool isDynamicReference = false;
                // knownNormalDefinition turns false only when IsDynamicBlock throws on the
                // reference; the classifier receives that as an unknown input, not as a normal
                // block.
                try { isDynamicReference = blkRef.IsDynamicBlock; }
                catch { knownNormalDefinition = false; }

                bool knownAnonymousDefinition = true;
                bool isAnonymousDefinition = false;
                bool isDynamicDefinition = false;
                try
                {
                    isAnonymousDefinition = btr.IsAnonymous;
                    isDynamicDefinition = btr.IsDynamicBlock;
                }
                catch { knownAnonymousDefinition = false; }

                // Always false here; no explicit marker for anonymous definitions is read from the
                // drawing.
                const bool hasExplicitAnonymousMarker = false;
                BlockDefinitionKind definitionKind = BlockDefinitionScanPolicy.Classify(
                    knownNormalDefinition,
                    knownAnonymousDefinition,
                    isAnonymousDefinition,
                    isDynamicReference,
                    isDynamicDefinition,
                    hasExplicitAnonymousMarker);
                // From this point a thrown exception no longer records an unknown skip in the
                // catch, since the kind has already been settled.
                dynamicClassificationTrusted = true;

                // Of the kinds the policy rejects, only dynamic definitions, dynamic variants and
                // Unknown are recorded as skips; any other rejected kind returns 0 without the
                // flag.
                if (!BlockDefinitionScanPolicy.ShouldExtractDefinitionText(definitionKind))
                {
                    if (definitionKind == BlockDefinitionKind.DynamicDefinition
                        || definitionKind == BlockDefinitionKind.DynamicVariant
                        || definitionKind == BlockDefinitionKind.Unknown)
                    {
                        skippedDynamicBlock = true;
                        RecordDynamicDefinitionSkip(result, tr, blkRef, btr,
                            definitionKind,
                            "块定义跳过:动态块引用定义内容未提取");
                    }
                    return 0;
                }

                // A variant the policy allows is extracted only when its reference count can be
                // checked; if counting fails, the variant is skipped as unverifiable.
                if (definitionKind == BlockDefinitionKind.DynamicVariant)
                {
                    int referenceCount;
                    if (!TryCountTopLevelDynamicReferences(
                            blkRef.Database, tr, blkRef, out referenceCount))
                    {
                        skippedDynamicBlock = true;
                        RecordDynamicDefinitionSkip(result, tr, blkRef, btr,
                            definitionKind,
                            "块定义跳过:动态块变体唯一性无法核验未提取");
                        return 0;
                    }

                    // Example: three references to the same anonymous variant give referenceCount
                    // 3, so its text is skipped unless shared extraction was requested; a count of
                    // 1 goes on to extraction.
                    if (referenceCount > 1 && !allowSharedDynamic)
                    {
                        result.SharedDynamicSkippedReferenceCount++;
                        skippedDynamicBlock = true;
                        RecordDynamicDefinitionSkip(result, tr, blkRef, btr,
                            definitionKind,
                            "块定义跳过:共享动态块变体定义文字未提取");
                        return 0;
                    }
                }

                int unitsCreated = 0;
                string refHandle = blkRef.Handle.ToString();
                string defHandle = btr.Handle.ToString();
                string blockName = btr.Name ?? string.Empty;

                // Walks the entities stored in the definition; each text-like entity with
                // non-blank text becomes one unit tied to this reference.
                foreach (ObjectId id in btr)
                {
                    if (id.IsNull || !id.IsValid)
                    {
                        continue;
                    }

                    Entity entity = null;
                    try
                    {
                        entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    }
                    catch { }
                    if (entity == null)
                    {
                        continue;
                    }

                    // AttributeDefinition (MVP 不可写回，仅作为诊断候选存储)
                    AttributeDefinition attDef = entity as AttributeDefinition;
                    // Again placed before the DBText test because AttributeDefinition derives from
                    // DBText.
                    if (attDef != null)
                    {
                        string rawHandle = attDef.Handle.ToString();
                        string text = attDef.TextString ?? string.Empty;
                        // Unlike the top-level branches, blank text inside a definition produces
                        // no unit.
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            continue;
                        }

                        string attTag = attDef.Tag ?? string.Empty;
                        // Example id "H:2A:ATTDEF:NAME:51" for definition attribute 51 seen
                        // through reference 2A; including the reference handle lets two references
                        // to one definition produce separate units.
                        string id2 = string.Format(
                            "H:{0}:ATTDEF:{1}:{2}",
                            refHandle, attTag, rawHandle);
                        if (usedItemIds.Contains(id2))
                        {
                            continue;
                        }

                        var item = new Drarazo.Core.Models.TextItem(
                            id2, text, CadCoreEntityType.Attribute, rawHandle);
                        var tu = CreateTranslationUnit(
                            item, TranslationUnitType.BlockDefinitionAttribute,
                            attDef, text, rawHandle, refHandle, defHandle,
                            attTag, -1, -1, SpaceType.BlockDefinition,
                            GetLayoutKey(tr, blkRef));
                        // BlockPath gets only the immediate definition name; nested blocks inside
                        // the definition are not descended into.
                        tu.Locator.BlockPath.Add(blockName);
                        // Contract-only: not writable in MVP
                        tu.Metadata["scan_note"] =
                            "contract_only_attribute_definition_not_writable_in_mvp";
                        // Definition units go only into TranslationUnits, not ExtractedItems, so
                        // they have no legacy TextItem in the result.
                        result.TranslationUnits.Add(tu);
                        usedItemIds.Add(id2);
                        unitsCreated++;
                        continue;
                    }

                    // DBText in block definition
                    DBText dbText = entity as DBText;
                    if (dbText != null)
                    {
                        string rawHandle = dbText.Handle.ToString();
                        string text = dbText.TextString ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            continue;
                        }

                        // Example "H:2A:BLOCKTEXT:60"; MText below uses the BLOCKMTEXT tag, so
                        // text and MText ids never collide.
                        string id2 = string.Format(
                            "H:{0}:BLOCKTEXT:{1}", refHandle, rawHandle);
                        if (usedItemIds.Contains(id2))
                        {
                            continue;
                        }

                        var item = new Drarazo.Core.Models.TextItem(
                            id2, text, CadCoreEntityType.DBText, rawHandle);
                        var tu = CreateTranslationUnit(
                            item, TranslationUnitType.BlockDefinitionText,
                            dbText, text, rawHandle, refHandle, defHandle,
                            string.Empty, -1, -1, SpaceType.BlockDefinition,
                            GetLayoutKey(tr, blkRef));
                        tu.Locator.BlockPath.Add(blockName);
                        tu.Metadata["scan_note"] =
                            "contract_only_block_definition_text_not_writable_in_mvp";
                        result.TranslationUnits.Add(tu);
                        usedItemIds.Add(id2);
                        unitsCreated++;
                        continue;
                    }

                    // MText in block definition
                    MText mText = entity as MText;
                    if (mText != null)
                    {
                        string rawHandle = mText.Handle.ToString();
                        string text = mText.Contents ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            continue;
                        }

                        string id2 = string.Format(
                            "H:{0}:BLOCKMTEXT:{1}", refHandle, rawHandle);
                        if (usedItemIds.Contains(id2))
                        {
                            continue;
                        }

                        var item = new Drarazo.Core.Models.TextItem(
                            id2, text, CadCoreEntityType.MText, rawHandle);
                        var tu = CreateTranslationUnit(
                            item, TranslationUnitType.BlockDefinitionText,
                            mText, text, rawHandle, refHandle, defHandle,
                            string.Empty, -1, -1, SpaceType.BlockDefinition,
                            GetLayoutKey(tr, blkRef));
                        tu.Locator.BlockPath.Add(blockName);
                        tu.Metadata["scan_note"] =
                            "contract_only_block_definition_text_not_writable_in_mvp";
                        result.TranslationUnits.Add(tu);
                        usedItemIds.Add(id2);
                        unitsCreated++;
                        continue;
                    }
                }

                // Counts only units added by this call; the caller counts the reference as
                // unsupported when this and the attribute pass are both empty.
                return unitsCreated;
            }
            catch
            {
                // An exception before classification finished is recorded once as an unknown skip;
                // after classification, or after a skip was already recorded, the catch just
                // returns 0.
                if (!dynamicClassificationTrusted && !skippedDynamicBlock)
                {
                    skippedDynamicBlock = true;
                    RecordUnknownBlockSkip(result);
                }
                return 0;
            }
        }

        /// <summary>
        /// Raises both the unknown-skip and the unsupported totals and adds one entry under the
        /// fixed classification-failure key.
        /// </summary>
        private static void RecordUnknownBlockSkip(
            ScanExtractionResult result)
        {
            result.UnknownBlockSkippedReferenceCount++;
            result.UnsupportedObjectsCount++;
            IncrementCount(result.UnsupportedObjectTypeCounts,
                "块定义跳过:分类读取失败已保守跳过");
        }

        /// <summary>
        /// Unknown kinds are sent to the unknown-skip recorder so they never show up in the dynamic
        /// block totals.
        /// </summary>
        private static void RecordDynamicDefinitionSkip(
            ScanExtractionResult result,
            Transaction tr,
            BlockReference blkRef,
            BlockTableRecord btr,
            BlockDefinitionKind kind,
            string unsupportedKey)
        {
            if (kind == BlockDefinitionKind.Unknown)
            {
                RecordUnknownBlockSkip(result);
                return;
            }

            result.UnsupportedObjectsCount++;
            result.DynamicBlockSkippedReferenceCount++;
            string reportName = ResolveDynamicReportName(
                tr, blkRef, btr, kind);
            // Variants are traced back to their dynamic definition so that all variants of one
            // dynamic block count as one skipped definition.
            ObjectId definitionId = btr != null
                ? btr.ObjectId : ObjectId.Null;
            if (kind == BlockDefinitionKind.DynamicVariant && blkRef != null)
            {
                try { definitionId = blkRef.DynamicBlockTableRecord; }
                catch { definitionId = ObjectId.Null; }
            }
            // HashSet.Add returns false for ids already present, so skipping three references to
            // the same definition adds 3 to the reference count but only 1 to the definition
            // count.
            if (!definitionId.IsNull && definitionId.IsValid
                && result.DynamicBlockSkippedDefinitionIds.Add(definitionId))
            {
                result.DynamicBlockSkippedDefinitionCount++;
            }
            // The per-name tally counts references, so one dynamic block skipped through three
            // references shows 3 under its name.
            int priorNameCount = 0;
            result.DynamicBlockSkippedNames.TryGetValue(
                reportName, out priorNameCount);
            result.DynamicBlockSkippedNames[reportName] =
                priorNameCount + 1;
            IncrementCount(result.UnsupportedObjectTypeCounts,
                unsupportedKey);
        }

        // 统计图中指向所选块引用同一块定义的 BlockReference 数量（纯读取）。
        // 用于区分动态块变体定义是独占还是共享。
        internal static bool TryCountTopLevelDynamicReferences(
            Database db,
            Transaction tr,
            BlockReference selected,
            out int count)
        {
            // Set first so every early false return reports a count of 0.
            count = 0;
            try
            {
                // Only a live, dynamic reference whose owner and definition ids are valid is
                // eligible; anything else returns false and the caller skips the variant.
                if (db == null || tr == null || selected == null
                    || selected.IsErased || selected.ObjectId.IsNull
                    || !selected.ObjectId.IsValid
                    || selected.BlockTableRecord.IsNull
                    || !selected.BlockTableRecord.IsValid
                    || selected.OwnerId.IsNull
                    || !selected.OwnerId.IsValid
                    || !selected.IsDynamicBlock)
                {
                    return false;
                }

                BlockTableRecord owner = tr.GetObject(
                    selected.OwnerId, OpenMode.ForRead) as BlockTableRecord;
                // The selected reference must sit directly in a layout, not inside another block
                // definition.
                if (owner == null || !owner.IsLayout)
                {
                    return false;
                }

                ObjectId defId = selected.BlockTableRecord;
                BlockTable bt = tr.GetObject(
                    db.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (bt == null)
                {
                    return false;
                }

                bool selectedTopLevelFound = false;
                // Scans every block record in the table, layouts and ordinary definitions alike,
                // counting each BlockReference that points at the same definition record as the
                // selected one.
                foreach (ObjectId btrId in bt)
                {
                    BlockTableRecord definition = tr.GetObject(
                        btrId, OpenMode.ForRead) as BlockTableRecord;
                    if (definition == null)
                    {
                        // A single unreadable record makes the whole count untrustworthy, so the
                        // method gives up instead of returning a partial count.
                        return false;
                    }
                    foreach (ObjectId refId in definition)
                    {
                        DBObject referenced = tr.GetObject(
                            refId, OpenMode.ForRead, false);
                        if (referenced == null)
                        {
                            return false;
                        }
                        BlockReference reference =
                            referenced as BlockReference;
                        if (reference != null
                            && reference.BlockTableRecord == defId)
                        {
                            count++;
                            if (reference.ObjectId
                                == selected.ObjectId)
                            {
                                selectedTopLevelFound = true;
                            }
                        }
                    }
                }
                // Succeeds only when at least one match was found and the selected reference was
                // among them; a count of 2 with the selected one seen returns true and 2.
                return count > 0 && selectedTopLevelFound;
            }
            catch
            {
                // Any exception resets the count so the caller never sees a partial number.
                count = 0;
                return false;
            }
        }

        /// <summary>
        /// Prefers the runtime class name such as "AcDbText" and falls back to the .NET type name;
        /// "Unknown" only appears for a null object.
        /// </summary>
        private static string GetObjectTypeName(DBObject obj)
        {
            try
            {
                if (obj != null && obj.GetRXClass() != null)
                {
                    return obj.GetRXClass().Name ?? obj.GetType().Name;
                }
            }
            catch { }

            if (obj == null) return "Unknown";
            return obj.GetType().Name;
        }

        /// <summary>
        /// For variants the name of the dynamic definition is used, so anonymous variant names do
        /// not scatter the per-name tally.
        /// </summary>
        private static string ResolveDynamicReportName(
            Transaction tr,
            BlockReference blkRef,
            BlockTableRecord btr,
            BlockDefinitionKind kind)
        {
            try
            {
                if (kind == BlockDefinitionKind.DynamicVariant
                    && tr != null && blkRef != null)
                {
                    ObjectId variantId = ObjectId.Null;
                    try { variantId = blkRef.DynamicBlockTableRecord; }
                    catch { }

                    if (!variantId.IsNull && variantId.IsValid)
                    {
                        BlockTableRecord variant = tr.GetObject(
                            variantId, OpenMode.ForRead)
                            as BlockTableRecord;
                        if (variant != null
                            && !string.IsNullOrEmpty(variant.Name))
                        {
                            return variant.Name;
                        }
                    }
                }

                if (btr != null && !string.IsNullOrEmpty(btr.Name))
                {
                    return btr.Name;
                }
            }
            catch { }

            // Used when no name can be read, so all such skips are tallied under one shared key.
            return "(未知动态块)";
        }

        /// <summary>
        /// A null dictionary is ignored and a blank key is filed under "Unknown"; a missing key
        /// starts from 0 because TryGetValue leaves the out value at its default.
        /// </summary>
        private static void IncrementCount(
            Dictionary<string, int> counts, string key)
        {
            if (counts == null)
            {
                return;
            }

            key = string.IsNullOrWhiteSpace(key) ? "Unknown" : key;
            int old;
            counts.TryGetValue(key, out old);
            counts[key] = old + 1;
        }

        /// <summary>
        /// Example: Math.PI radians gives 180 degrees.
        /// </summary>
        private static double RadiansToDegrees(double radians)
        {
            return radians * 180.0 / Math.PI;
        }
    }
}
