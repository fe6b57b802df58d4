/*
 * Turns a set of selected drawing objects into translation units. Each object is opened read-only
 * inside one transaction, and the code branches on its runtime type: attribute definitions,
 * single-line and multiline text, dimensions with parseable override text, multileaders with MText
 * content, table cells, and block references. For block references it takes their attributes plus,
 * through the block-definition helper, text inside the referenced definition. Objects that yield
 * nothing are tallied in the result's unsupported, locked-layer and dynamic-block counters instead
 * of raising errors, and a shared set of used item ids is checked by the block branches when
 * choosing ids. After the scan, straight segments near groups of text sharing an owner layout are
 * gathered as ruling lines, and every unit is stamped with the drawing id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Drarazo.Core.Models;
using Drarazo.Core.Models.Contracts;
using Drarazo.Core.Processing;

namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>
    /// 选择式文字提取：以<strong>只读</strong>方式打开所选对象并生成翻译单元。
    /// </summary>
    public static class SelectionTextExtractor
    {
        /// <summary>
        /// Defaults allowSharedDynamic to false, so a dynamic block variant whose definition is
        /// used by more than one reference is skipped rather than having its definition text
        /// extracted.
        /// </summary>
        public static ScanExtractionResult ExtractFromSelection(Database db, IEnumerable<ObjectId> objectIds)
        {
            return ExtractFromSelection(db, objectIds, false);
        }

        /// <summary>
        /// A null database or id list returns an empty result with all counters at their defaults.
        /// allowSharedDynamic is passed only to the block-definition path, where it lets text be
        /// read from a dynamic variant definition that several references share.
        /// </summary>
        public static ScanExtractionResult ExtractFromSelection(Database db, IEnumerable<ObjectId> objectIds, bool allowSharedDynamic)
        {
            ScanExtractionResult result = new ScanExtractionResult();
            if (db == null || objectIds == null) return result;

            string drawingId = null;
            // A failure to resolve the drawing id is swallowed; the null is turned into an empty
            // string when units are stamped at the end.
            try { drawingId = CadDrawingIdentity.ResolveDrawingId(db, null); } catch { }
            // Duplicate ids in the selection collapse here, so selecting the same entity twice
            // produces one set of units; null or invalid ids are dropped before counting.
            HashSet<ObjectId> uniqueIds = new HashSet<ObjectId>();
            foreach (var id in objectIds)
            {
                if (!id.IsNull && id.IsValid) uniqueIds.Add(id);
            }

            // TotalScannedObjects counts distinct valid ids, including ones later skipped for
            // locked layers or failed opens.
            result.TotalScannedObjects = uniqueIds.Count;
            if (uniqueIds.Count == 0) return result;

            // Ordinal comparison; every branch adds its ids here, and the block attribute and
            // block-definition branches check it before choosing an id.
            HashSet<string> usedItemIds = new HashSet<string>(StringComparer.Ordinal);

            // Every open in the scan uses OpenMode.ForRead; the transaction is committed only
            // after the ruling-line pass has also run inside it.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in uniqueIds)
                {
                    DBObject obj = null;
                    // An object that cannot be opened counts as unsupported but adds no type
                    // count, since its type is not known.
                    try { obj = tr.GetObject(id, OpenMode.ForRead); }
                    catch { result.UnsupportedObjectsCount++; continue; }

                    if (obj == null) { result.UnsupportedObjectsCount++; IncrementCount(result.UnsupportedObjectTypeCounts, "NullObject"); continue; }
                    Entity lockedCheckEntity = obj as Entity;
                    if (lockedCheckEntity != null)
                    {
                        // If the layer record cannot be read, the entity is treated as being on an
                        // unlocked layer and is scanned normally.
                        bool layerLocked = false; string layerName = string.Empty;
                        try
                        {
                            LayerTableRecord layerRec = tr.GetObject(lockedCheckEntity.LayerId, OpenMode.ForRead) as LayerTableRecord;
                            if (layerRec != null) { layerLocked = layerRec.IsLocked; layerName = layerRec.Name ?? string.Empty; }
                        }
                        catch { }
                        // Locked-layer entities are skipped before type counting, so they appear
                        // in LockedLayerSkippedCount and LockedLayerNames but not in
                        // ScannedObjectTypeCounts; an unnamed layer still raises the count but
                        // adds no name entry.
                        if (layerLocked)
                        {
                            result.LockedLayerSkippedCount++;
                            if (string.IsNullOrEmpty(layerName)) continue;
                            int elCount = 0;
                            result.LockedLayerNames.TryGetValue(layerName, out elCount);
                            result.LockedLayerNames[layerName] = elCount + 1;
                            continue;
                        }
                    }

                    // The RX class name is the per-type key for both the scanned and the
                    // unsupported tallies.
                    string objType = GetObjectTypeName(obj);
                    IncrementCount(result.ScannedObjectTypeCounts, objType);

                    // 属性定义
                    AttributeDefinition attDef = obj as AttributeDefinition;
                    if (attDef != null)
                    {
                        string handle = attDef.Handle.ToString();
                        string sourceText = attDef.TextString ?? string.Empty;
                        // The id is keyed only by the definition's own handle, e.g. H:1F:ATTDEF,
                        // and is not checked against usedItemIds.
                        string itemId = string.Format("H:{0}:ATTDEF", handle);
                        TextItem item = new TextItem(itemId, sourceText, CadEntityType.Attribute, handle);
                        result.ExtractedItems.Add(item);
                        result.TranslationUnits.Add(CreateTranslationUnit(item, TranslationUnitType.AttributeDefinition, attDef, sourceText, handle, string.Empty, string.Empty, attDef.Tag ?? string.Empty, -1, -1, GetSpaceType(tr, attDef), GetLayoutKey(tr, attDef)));
                        usedItemIds.Add(itemId);
                        // Each matched branch ends with continue, so an object yields units from
                        // at most one branch.
                        continue;
                    }

                    // 单行文字
                    DBText dbText = obj as DBText;
                    if (dbText != null)
                    {
                        string handle = dbText.Handle.ToString();
                        string itemId = string.Format("H:{0}:DBText", handle);
                        string sourceText = dbText.TextString ?? string.Empty;
                        TextItem item = new TextItem(itemId, sourceText, CadEntityType.DBText, handle);
                        result.ExtractedItems.Add(item);
                        result.TranslationUnits.Add(CreateTranslationUnit(item, TranslationUnitType.DBText, dbText, sourceText, handle, string.Empty, string.Empty, string.Empty, -1, -1, GetSpaceType(tr, dbText), GetLayoutKey(tr, dbText)));
                        usedItemIds.Add(itemId);
                        continue;
                    }

                    // 多行文字
                    MText mText = obj as MText;
                    if (mText != null)
                    {
                        string handle = mText.Handle.ToString();
                        string itemId = string.Format("H:{0}:MText", handle);
                        string sourceText = mText.Contents ?? string.Empty;
                        TextItem item = new TextItem(itemId, sourceText, CadEntityType.MText, handle);
                        result.ExtractedItems.Add(item);
                        // Multiline text is given the DBText unit type, the same as single-line
                        // text, which also places it in the owner groups built by
                        // CollectContextRulingLines.
                        result.TranslationUnits.Add(CreateTranslationUnit(item, TranslationUnitType.DBText, mText, sourceText, handle, string.Empty, string.Empty, string.Empty, -1, -1, GetSpaceType(tr, mText), GetLayoutKey(tr, mText)));
                        usedItemIds.Add(itemId);
                        continue;
                    }

                    Dimension dimension = obj as Dimension;
                    if (dimension != null)
                    {
                        string original = null;
                        // DimensionText holds the user override; if reading it throws, null is
                        // left for TryParse to reject.
                        try { original = dimension.DimensionText; }
                        catch { }
                        DimensionAnnotation parsed;
                        // Dimensions whose override text does not parse into a translatable
                        // annotation are counted unsupported under a fixed label rather than under
                        // their type name.
                        if (!DimensionAnnotation.TryParse(original, out parsed))
                        {
                            result.UnsupportedObjectsCount++;
                            IncrementCount(result.UnsupportedObjectTypeCounts, "尺寸标注（无可翻译说明或格式需人工处理）");
                            continue;
                        }

                        string handle = dimension.Handle.ToString();
                        string itemId = "H:" + handle + ":DIMENSION_NOTE";
                        TextItem item = new TextItem(itemId, parsed.Text, CadEntityType.Dimension, handle);
                        TranslationUnit unit = CreateTranslationUnit(item, TranslationUnitType.DimensionAnnotation, dimension, parsed.Text, handle, string.Empty, string.Empty, string.Empty, -1, -1, GetSpaceType(tr, dimension), GetLayoutKey(tr, dimension));
                        // The unit's source is only the parsed note, so the full unparsed override
                        // string is kept in metadata alongside it.
                        unit.Metadata["dimension_original_override"] = original;
                        // Text height is set to 0 for dimensions and multileaders, matching what
                        // TryGetTextHeight gives for these types, since it reads height only from
                        // text, multiline text and attribute entities.
                        unit.TextHeight = 0;
                        unit.Region = RegionType.Dimension;
                        result.ExtractedItems.Add(item);
                        result.TranslationUnits.Add(unit);
                        usedItemIds.Add(itemId);
                        continue;
                    }

                    MLeader mLeader = obj as MLeader;
                    if (mLeader != null)
                    {
                        string text = null;
                        try
                        {
                            // Only MText content is read; block-content leaders leave text null
                            // and, like leaders with blank text, fall into the unsupported branch
                            // below.
                            if (mLeader.ContentType == ContentType.MTextContent)
                            {
                                // The MText obtained from the leader is disposed as soon as its
                                // Contents string has been read.
                                using (MText content = mLeader.MText)
                                    text = content != null ? content.Contents : null;
                            }
                        }
                        catch { text = null; }
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            result.UnsupportedObjectsCount++;
                            IncrementCount(result.UnsupportedObjectTypeCounts, "多重引线（块内容或无文字）");
                            continue;
                        }

                        string handle = mLeader.Handle.ToString();
                        string itemId = "H:" + handle + ":MLEADER";
                        TextItem item = new TextItem(itemId, text, CadEntityType.MLeader, handle);
                        TranslationUnit unit = CreateTranslationUnit(item, TranslationUnitType.MLeader, mLeader, text, handle, string.Empty, string.Empty, string.Empty, -1, -1, GetSpaceType(tr, mLeader), GetLayoutKey(tr, mLeader));
                        unit.TextHeight = 0;
                        unit.Region = RegionType.Leader;
                        result.ExtractedItems.Add(item);
                        result.TranslationUnits.Add(unit);
                        usedItemIds.Add(itemId);
                        continue;
                    }

                    // 块参照（属性 + 块定义）
                    BlockReference blkRef = obj as BlockReference;
                    // Table is a BlockReference subtype, so it is excluded here to reach the table
                    // branch below.
                    if (blkRef != null && !(obj is Table))
                    {
                        // 外部参照过滤——里面的文字属于别的文档，不是本图内容。
                        bool blkFromXRef = false;
                        try
                        {
                            // If the definition cannot be read, the reference is treated as not
                            // coming from an external reference and scanning continues.
                            if (!blkRef.BlockTableRecord.IsNull)
                            {
                                BlockTableRecord blkDef = tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                                if (blkDef != null && blkDef.IsFromExternalReference) blkFromXRef = true;
                            }
                        }
                        catch { }
                        // Xref block references are counted under their own key and yield no
                        // units, not even for their attributes.
                        if (blkFromXRef)
                        {
                            result.UnsupportedObjectsCount++;
                            IncrementCount(result.UnsupportedObjectTypeCounts, "BlockReference:XRef");
                            continue;
                        }

                        bool foundAttributes = false;
                        if (blkRef.AttributeCollection != null && blkRef.AttributeCollection.Count > 0)
                        {
                            string blockRefHandle = blkRef.Handle.ToString();
                            foreach (ObjectId attId in blkRef.AttributeCollection)
                            {
                                if (attId.IsNull || !attId.IsValid) continue;
                                AttributeReference attRef = null;
                                try { attRef = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference; }
                                catch { attRef = null; }
                                if (attRef == null) continue;

                                string attHandle = attRef.Handle.ToString();
                                string attTag = attRef.Tag ?? string.Empty;
                                string itemId = string.Format("H:{0}:ATTR:{1}", blockRefHandle, attTag);
                                // A repeated tag on the same reference gets the attribute's own
                                // handle appended: with reference 2A holding two attributes tagged
                                // NO, the second becomes H:2A:ATTR:NO:2C when its handle is 2C.
                                if (usedItemIds.Contains(itemId)) itemId = string.Format("H:{0}:ATTR:{1}:{2}", blockRefHandle, attTag, attHandle);

                                // Attribute text is read through
                                // ContractWritebackExecutor.ReadAttributeText rather than from
                                // TextString directly.
                                string sourceText = ContractWritebackExecutor.ReadAttributeText(attRef);
                                TextItem item = new TextItem(itemId, sourceText, CadEntityType.Attribute, attHandle);
                                result.ExtractedItems.Add(item);
                                // The locator carries the attribute's handle as its own and the
                                // reference's handle separately; space type and layout key come
                                // from the block reference, because an attribute reference is
                                // owned by its block reference, not by a layout.
                                result.TranslationUnits.Add(CreateTranslationUnit(item, TranslationUnitType.AttributeReference, attRef, sourceText, attHandle, blockRefHandle, GetBlockDefinitionHandle(tr, blkRef), attTag, -1, -1, GetSpaceType(tr, blkRef), GetLayoutKey(tr, blkRef)));
                                usedItemIds.Add(itemId);
                                foundAttributes = true;
                            }
                        }

                        bool skippedDynamicBlock = false;
                        // Definition text is extracted even when attributes were found;
                        // skippedDynamicBlock reports whether the helper already recorded a skip
                        // in the counters.
                        int blockDefinitionUnits = ExtractBlockDefinitionTextUnits(tr, blkRef, result, usedItemIds, allowSharedDynamic, out skippedDynamicBlock);
                        // A reference counts as unsupported only when it produced no attribute
                        // units and no definition units, and the helper recorded no skip of its
                        // own, so a skipped dynamic block is not counted twice.
                        if (!skippedDynamicBlock && !foundAttributes && blockDefinitionUnits == 0)
                        {
                            result.UnsupportedObjectsCount++;
                            IncrementCount(result.UnsupportedObjectTypeCounts, objType);
                        }
                        continue;
                    }

                    // 表格单元格
                    Table table = obj as Table;
                    if (table != null)
                    {
                        string tableHandle = table.Handle.ToString();
                        // Row and column counts span every cell position; merged areas are
                        // filtered inside the loop.
                        int rows = table.Rows.Count;
                        int cols = table.Columns.Count;

                        for (int r = 0; r < rows; r++)
                        {
                            for (int c = 0; c < cols; c++)
                            {
                                Cell cell = null;
                                string sourceText = null;
                                try { cell = table.Cells[r, c]; }
                                catch { }
                                try { if (cell != null) sourceText = cell.TextString; }
                                catch { }
                                // Empty or whitespace cells, and cells whose text cannot be read,
                                // produce no unit.
                                if (string.IsNullOrWhiteSpace(sourceText)) continue;

                                // 合并单元格：仅左上角原点单元格可精确定位读写；
                                // 其余成员的读取值是左上角的镜像，并非独立翻译单元。
                                string tableReviewReason = null;
                                CellRange mergeRange;
                                bool mergeStateReadable;
                                // TryReadMergeRange reports separately whether a merge range was
                                // found and whether the merge state could be read at all.
                                bool mergeFound = ContractWritebackExecutor.TryReadMergeRange(table, r, c, out mergeRange, out mergeStateReadable);
                                // An unreadable merge state keeps the cell but marks it for
                                // review. If the state is readable and the cell is a non-origin
                                // member, e.g. (1,2) inside a range whose top-left is (0,1), the
                                // cell is skipped, so only (0,1) yields a unit.
                                if (!mergeStateReadable)
                                    tableReviewReason = "merge_state_unreadable";
                                else if (mergeFound && (mergeRange.TopRow != r || mergeRange.LeftColumn != c))
                                    continue;

                                // Each check assigns a reason only if none was set earlier, so the
                                // first problem found wins: an unreadable merge state outranks
                                // not_editable, which outranks the content-type reasons.
                                try { if (cell == null || cell.IsContentEditable != true) tableReviewReason = tableReviewReason ?? "not_editable"; }
                                catch { tableReviewReason = tableReviewReason ?? "content_state_unreadable"; }
                                // A cell whose content type is not Value gets non_text_content; a
                                // Value cell holding other than exactly one content item gets
                                // multi_content.
                                try { if (cell == null || cell.ContentTypes != CellContentTypes.Value || cell.Contents.Count != 1) tableReviewReason = tableReviewReason ?? (cell == null || cell.ContentTypes != CellContentTypes.Value ? "non_text_content" : "multi_content"); }
                                catch { tableReviewReason = tableReviewReason ?? "content_type_unreadable"; }

                                // Ids use zero-based row and column, e.g. H:3B:TABLE:0:2 for the
                                // third cell of the first row.
                                string itemId = string.Format("H:{0}:TABLE:{1}:{2}", tableHandle, r, c);
                                TextItem item = new TextItem(itemId, sourceText, CadEntityType.TableCell, tableHandle) { TableRow = r, TableCol = c };
                                result.ExtractedItems.Add(item);
                                TranslationUnit tableUnit = CreateTranslationUnit(item, TranslationUnitType.TableCell, table, sourceText, tableHandle, string.Empty, string.Empty, string.Empty, r, c, GetSpaceType(tr, table), GetLayoutKey(tr, table));
                                // Cells with a review reason still become units; the reason
                                // travels in metadata under table_cell_review_reason.
                                if (tableReviewReason != null)
                                {
                                    if (tableUnit.Metadata == null) tableUnit.Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                    tableUnit.Metadata["table_cell_review_reason"] = tableReviewReason;
                                }
                                result.TranslationUnits.Add(tableUnit);
                                usedItemIds.Add(itemId);
                            }
                        }
                        continue;
                    }

                    Line scanLine = obj as Line;
                    if (scanLine != null && result.RulingLines.Count < 2000)
                    {
                        try
                        {
                            Point3d start = scanLine.StartPoint;
                            Point3d end = scanLine.EndPoint;
                            result.RulingLines.Add(new Drarazo.Core.Models.Contracts.RulingLine(start.X, start.Y, end.X, end.Y));
                        }
                        catch
                        {
                        }
                    }
                    // Any object that reaches this point, lines included, is counted as
                    // unsupported under its RX class name.
                    result.UnsupportedObjectsCount++;
                    IncrementCount(result.UnsupportedObjectTypeCounts, objType);
                }

                // Runs after all units exist, because the search areas are derived from their
                // bounding boxes.
                CollectContextRulingLines(db, tr, result);

                tr.Commit();
            }

            foreach (TranslationUnit unit in result.TranslationUnits)
            {
                // Every unit gets the same drawing id, and an unresolved id becomes an empty
                // string.
                if (unit != null && unit.Locator != null) unit.Locator.DrawingId = drawingId ?? string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Builds the result's ruling lines from the drawing around groups of DBText-typed units
        /// that share an owner. For each group of two or more units, the search area is the union
        /// of their bounding boxes grown by a margin. Straight Line and Polyline segments in the
        /// owner that touch that area are added, tagged with the owner handle. A group whose scan
        /// throws or hits a cap has each of its units marked merge_geometry_incomplete.
        /// </summary>
        private static void CollectContextRulingLines(Database db, Transaction tr, ScanExtractionResult result)
        {
            result.RulingLines.Clear();
            // Only units of type DBText that have an owner handle are grouped, which leaves out
            // block-definition text (typed BlockTextReference) and table cells; handles are
            // grouped case-insensitively.
            foreach (var group in result.TranslationUnits.Where(u => u.UnitType == TranslationUnitType.DBText && u.Locator != null && !string.IsNullOrEmpty(u.Locator.OwnerHandle)).GroupBy(u => u.Locator.OwnerHandle, StringComparer.OrdinalIgnoreCase))
            {
                // A single text unit forms no group and is not scanned.
                if (group.Count() < 2) continue;
                bool complete = true;
                int before = result.RulingLines.Count;
                try
                {
                    ObjectId ownerId;
                    // The group key is the hex handle string, parsed in base 16; a handle with no
                    // object throws, so the catch marks the group incomplete.
                    if (!db.TryGetObjectId(new Handle(Convert.ToInt64(group.Key, 16)), out ownerId)) throw new InvalidOperationException("Missing text owner");
                    BlockTableRecord owner = tr.GetObject(ownerId, OpenMode.ForRead) as BlockTableRecord;
                    // Owners that are not layouts are passed over without marking the group, since
                    // continue leaves complete true.
                    if (owner == null || !owner.IsLayout) continue;
                    // The margin is twice the larger of 1 and the tallest text height: a tallest
                    // height of 2.5 gives 5, and heights of 0 give 2.
                    double margin = Math.Max(1, group.Max(u => u.TextHeight)) * 2;
                    double minX = group.Min(u => u.BoundingBox.MinX) - margin, maxX = group.Max(u => u.BoundingBox.MaxX) + margin;
                    double minY = group.Min(u => u.BoundingBox.MinY) - margin, maxY = group.Max(u => u.BoundingBox.MaxY) + margin;
                    int objectCount = 0;
                    foreach (ObjectId id in owner)
                    {
                        // Scanning stops after 100000 owner objects, and the group is marked
                        // incomplete.
                        if (++objectCount > 100000) { complete = false; break; }
                        DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                        Line line = obj as Line;
                        Polyline poly = obj as Polyline;
                        // A line has one segment; a polyline with n vertices has n-1 segments when
                        // open and n when closed, e.g. 4 vertices give 3 or 4.
                        int segments = line != null ? 1 : poly != null ? poly.NumberOfVertices - (poly.Closed ? 0 : 1) : 0;
                        for (int s = 0; s < segments; s++)
                        {
                            // A segment with a nonzero bulge is an arc and is not recorded.
                            if (poly != null && Math.Abs(poly.GetBulgeAt(s)) > 1e-10) continue;
                            Point3d a = line != null ? line.StartPoint : poly.GetPoint3dAt(s);
                            // The modulo wraps the closing segment of a closed polyline back to
                            // vertex 0: with 4 vertices, segment 3 runs from vertex 3 to vertex 0.
                            Point3d b = line != null ? line.EndPoint : poly.GetPoint3dAt((s + 1) % poly.NumberOfVertices);
                            // This is an axis-aligned overlap test between the segment's extent
                            // and the search area; a segment only partly inside is kept whole.
                            if (Math.Max(a.X, b.X) < minX || Math.Min(a.X, b.X) > maxX || Math.Max(a.Y, b.Y) < minY || Math.Min(a.Y, b.Y) > maxY) continue;
                            // The cap of 2000 applies per group, counted from the list size before
                            // this group started.
                            if (result.RulingLines.Count - before >= 2000) { complete = false; break; }
                            result.RulingLines.Add(new Drarazo.Core.Models.Contracts.RulingLine(a.X, a.Y, b.X, b.Y) { OwnerHandle = group.Key });
                        }
                        if (!complete) break;
                    }
                }
                catch { complete = false; }
                if (!complete)
                {
                    foreach (TranslationUnit unit in group) unit.Metadata["merge_geometry_incomplete"] = "1";
                }
            }
        }

        #region 辅助方法

        /// <summary>
        /// Builds a unit in Detected state whose normalized text starts equal to the source, with
        /// empty protected and translated text and an unknown region and translate decision.
        /// Geometry, layer, style and height come from helpers that fall back to defaults on
        /// failure. The owner handle comes from the entity's OwnerId. Creation and update times
        /// share one UTC timestamp, and metadata records the legacy item id, legacy entity type and
        /// RX class name.
        /// </summary>
        private static TranslationUnit CreateTranslationUnit(TextItem item, TranslationUnitType unitType, Entity entity, string sourceText, string handle, string blockReferenceHandle, string blockDefinitionHandle, string attributeTag, int tableRow, int tableColumn, SpaceType spaceType, string layoutKey = "")
        {
            DateTime now = DateTime.UtcNow;
            return new TranslationUnit
            {
                UnitId = item.ItemId ?? string.Empty,
                UnitType = unitType,
                Status = TranslationUnitStatus.Detected,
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
                Region = Drarazo.Core.Models.Contracts.RegionType.Unknown,
                ShouldTranslate = ShouldTranslateDecision.Unknown,
                CreatedAtUtc = now,
                UpdatedAtUtc = now,
                Metadata = { { "legacy_item_id", item.ItemId ?? string.Empty }, { "legacy_entity_type", item.EntityType.ToString() }, { "cad_rxclass", GetObjectTypeName(entity) } }
            };
        }

        /// <summary>
        /// An entity that is null, or whose extents throw, gives a box with every coordinate left
        /// at its default.
        /// </summary>
        private static BoundingBoxData GetBoundingBox(Entity entity)
        {
            BoundingBoxData box = new BoundingBoxData();
            if (entity == null) return box;
            try
            {
                Extents3d ext = entity.GeometricExtents;
                box.MinX = ext.MinPoint.X; box.MinY = ext.MinPoint.Y; box.MinZ = ext.MinPoint.Z;
                box.MaxX = ext.MaxPoint.X; box.MaxY = ext.MaxPoint.Y; box.MaxZ = ext.MaxPoint.Z;
            }
            catch { }
            return box;
        }

        /// <summary>
        /// Records insertion point and rotation in degrees for text, multiline text and attribute
        /// references, and also scale factors for block references; other types, and any read
        /// failure, leave defaults.
        /// </summary>
        private static TransformData GetTransform(Entity entity)
        {
            TransformData tf = new TransformData();
            if (entity == null) return tf;
            try
            {
                DBText txt = entity as DBText;
                if (txt != null)
                {
                    Point3d pos = txt.Position;
                    try
                    {
                        // For text justified other than left-baseline, the alignment point
                        // replaces Position as the anchor; if reading the modes throws, Position
                        // stays.
                        if (txt.HorizontalMode != TextHorizontalMode.TextLeft || txt.VerticalMode != TextVerticalMode.TextBase)
                            pos = txt.AlignmentPoint;
                    }
                    catch { }
                    tf.PositionX = pos.X; tf.PositionY = pos.Y; tf.PositionZ = pos.Z;
                    tf.RotationDeg = RadiansToDegrees(txt.Rotation);
                    return tf;
                }

                MText mtxt = entity as MText;
                if (mtxt != null)
                {
                    tf.PositionX = mtxt.Location.X; tf.PositionY = mtxt.Location.Y; tf.PositionZ = mtxt.Location.Z;
                    tf.RotationDeg = RadiansToDegrees(mtxt.Rotation);
                    return tf;
                }

                AttributeReference attRef = entity as AttributeReference;
                if (attRef != null)
                {
                    Point3d pos = attRef.Position;
                    try
                    {
                        if (attRef.HorizontalMode != TextHorizontalMode.TextLeft || attRef.VerticalMode != TextVerticalMode.TextBase)
                            pos = attRef.AlignmentPoint;
                    }
                    catch { }
                    tf.PositionX = pos.X; tf.PositionY = pos.Y; tf.PositionZ = pos.Z;
                    tf.RotationDeg = RadiansToDegrees(attRef.Rotation);
                    return tf;
                }

                // Tables are BlockReferences too, so table units also take their position,
                // rotation and scale from this branch.
                BlockReference blkRef = entity as BlockReference;
                if (blkRef != null)
                {
                    tf.PositionX = blkRef.Position.X; tf.PositionY = blkRef.Position.Y; tf.PositionZ = blkRef.Position.Z;
                    tf.RotationDeg = RadiansToDegrees(blkRef.Rotation);
                    tf.ScaleX = blkRef.ScaleFactors.X; tf.ScaleY = blkRef.ScaleFactors.Y; tf.ScaleZ = blkRef.ScaleFactors.Z;
                }
            }
            catch { }
            return tf;
        }

        private static string TryGetLayer(Entity entity)
        {
            try { return entity != null ? entity.Layer ?? string.Empty : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Returns the owner's handle string, or empty when the owner id is null, invalid or
        /// unreadable.
        /// </summary>
        private static string TryGetOwnerHandle(DBObject obj)
        {
            try { if (obj != null && !obj.OwnerId.IsNull && obj.OwnerId.IsValid) return obj.OwnerId.Handle.ToString(); }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Returns the style name for text, multiline text and attribute entities, and empty for
        /// any other type or on failure.
        /// </summary>
        private static string TryGetTextStyleName(Entity entity)
        {
            try
            {
                DBText txt = entity as DBText;
                if (txt != null) return txt.TextStyleName ?? string.Empty;
                MText mtxt = entity as MText;
                if (mtxt != null) return mtxt.TextStyleName ?? string.Empty;
                AttributeReference att = entity as AttributeReference;
                if (att != null) return att.TextStyleName ?? string.Empty;
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Returns height for the text types only; every other type, including dimensions, leaders
        /// and tables, gives 0.
        /// </summary>
        private static double TryGetTextHeight(Entity entity)
        {
            try
            {
                DBText txt = entity as DBText;
                if (txt != null) return txt.Height;
                MText mtxt = entity as MText;
                if (mtxt != null) return mtxt.TextHeight;
                AttributeReference att = entity as AttributeReference;
                if (att != null) return att.Height;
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
            catch { return false; }
        }

        /// <summary>
        /// Model space is detected by comparing the owner with the database's model space block,
        /// and any other layout block counts as paper space. Entities owned by ordinary block
        /// definitions, or whose owner cannot be read, give Unknown.
        /// </summary>
        private static SpaceType GetSpaceType(Transaction tr, Entity entity)
        {
            try
            {
                if (entity == null) return SpaceType.Unknown;
                if (entity.OwnerId == SymbolUtilityServices.GetBlockModelSpaceId(entity.Database)) return SpaceType.ModelSpace;
                if (tr != null && !entity.OwnerId.IsNull && entity.OwnerId.IsValid)
                {
                    BlockTableRecord btr = tr.GetObject(entity.OwnerId, OpenMode.ForRead) as BlockTableRecord;
                    if (btr != null && btr.IsLayout) return SpaceType.PaperSpace;
                }
            }
            catch { }
            return SpaceType.Unknown;
        }

        /// <summary>
        /// Model space gives MODEL, and a paper layout gives PAPER_BTR: plus the layout block's
        /// handle, which keeps different paper layouts apart; anything else gives empty.
        /// </summary>
        private static string GetLayoutKey(Transaction tr, Entity entity)
        {
            try
            {
                if (entity == null || tr == null || entity.OwnerId.IsNull || !entity.OwnerId.IsValid) return string.Empty;
                if (entity.OwnerId == SymbolUtilityServices.GetBlockModelSpaceId(entity.Database)) return "MODEL";
                BlockTableRecord owner = tr.GetObject(entity.OwnerId, OpenMode.ForRead) as BlockTableRecord;
                if (owner != null && owner.IsLayout) return "PAPER_BTR:" + owner.Handle;
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Returns the handle of the definition the reference points to, or empty if it is missing
        /// or unreadable.
        /// </summary>
        private static string GetBlockDefinitionHandle(Transaction tr, BlockReference blkRef)
        {
            try
            {
                if (tr != null && blkRef != null && !blkRef.BlockTableRecord.IsNull && blkRef.BlockTableRecord.IsValid)
                {
                    BlockTableRecord btr = tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    if (btr != null) return btr.Handle.ToString();
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Adds units for non-blank attribute definitions, single-line text and multiline text
        /// found directly in the definition a block reference points to, and returns how many were
        /// added. BlockDefinitionScanPolicy decides from the dynamic and anonymous flags whether
        /// the definition is read at all. skippedDynamicBlock is set when this method records a
        /// skip itself. Units go into TranslationUnits only, not ExtractedItems, with
        /// SpaceType.BlockDefinition and the reference's layout key.
        /// </summary>
        private static int ExtractBlockDefinitionTextUnits(Transaction tr, BlockReference blkRef, ScanExtractionResult result, HashSet<string> usedItemIds, bool allowSharedDynamic, out bool skippedDynamicBlock)
        {
            skippedDynamicBlock = false;
            // classified separates failures before the policy decision, which are recorded as
            // unknown-block skips, from later ones, which return 0 without recording.
            bool classified = false;
            if (tr == null || blkRef == null || result == null || usedItemIds == null) return 0;
            try
            {
                // An unreadable definition is recorded as an unknown skip rather than left for the
                // caller to count.
                if (blkRef.BlockTableRecord.IsNull || !blkRef.BlockTableRecord.IsValid) { skippedDynamicBlock = true; RecordUnknownBlockSkip(result); return 0; }
                BlockTableRecord btr = tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null) { skippedDynamicBlock = true; RecordUnknownBlockSkip(result); return 0; }
                // Xref definitions return 0 without setting the flag; the caller filters xref
                // references before calling.
                if (btr.IsFromExternalReference) return 0;
                // When a flag read throws, the matching referenceFlag or definitionFlags becomes
                // false so the policy knows that value could not be read.
                bool referenceFlag = true, dynamicReference = false; try { dynamicReference = blkRef.IsDynamicBlock; } catch { referenceFlag = false; }
                bool definitionFlags = true, anonymous = false, dynamicDefinition = false;
                try { anonymous = btr.IsAnonymous; dynamicDefinition = btr.IsDynamicBlock; } catch { definitionFlags = false; }
                BlockDefinitionKind kind = BlockDefinitionScanPolicy.Classify(referenceFlag, definitionFlags, anonymous, dynamicReference, dynamicDefinition, false);
                classified = true;
                if (!BlockDefinitionScanPolicy.ShouldExtractDefinitionText(kind))
                {
                    // Only dynamic definitions, dynamic variants and unknown kinds are recorded as
                    // skips; other kinds the policy rejects return 0 unflagged, so the caller may
                    // count the reference as unsupported.
                    if (kind == BlockDefinitionKind.DynamicDefinition || kind == BlockDefinitionKind.DynamicVariant || kind == BlockDefinitionKind.Unknown) { skippedDynamicBlock = true; RecordDynamicDefinitionSkip(result, tr, blkRef, btr, kind, "块定义跳过:动态块引用定义内容未提取"); }
                    return 0;
                }
                // A variant the policy allows must still be shown to be unique, or sharing must be
                // allowed, before its text is read.
                if (kind == BlockDefinitionKind.DynamicVariant)
                {
                    int refs;
                    // If the references cannot be counted, the variant is skipped and recorded.
                    if (!TryCountTopLevelDynamicReferences(blkRef.Database, tr, blkRef, out refs)) { skippedDynamicBlock = true; RecordDynamicDefinitionSkip(result, tr, blkRef, btr, kind, "块定义跳过:动态块变体唯一性无法核验未提取"); return 0; }
                    // With two or more references sharing the variant definition and sharing not
                    // allowed, the reference adds to SharedDynamicSkippedReferenceCount as well as
                    // to the dynamic skip counters.
                    if (refs > 1 && !allowSharedDynamic) { result.SharedDynamicSkippedReferenceCount++; skippedDynamicBlock = true; RecordDynamicDefinitionSkip(result, tr, blkRef, btr, kind, "块定义跳过:共享动态块变体定义文字未提取"); return 0; }
                }
                int count = 0;
                string refHandle = blkRef.Handle.ToString(), defHandle = btr.Handle.ToString(), blockName = btr.Name ?? string.Empty;
                // Only direct children of the definition are read; block references nested inside
                // it are not followed.
                foreach (ObjectId entityId in btr)
                {
                    if (entityId.IsNull || !entityId.IsValid) continue;
                    Entity entity = null; try { entity = tr.GetObject(entityId, OpenMode.ForRead) as Entity; } catch { }
                    if (entity == null) continue;
                    AttributeDefinition attDef = entity as AttributeDefinition;
                    if (attDef != null)
                    {
                        string attHandle = attDef.Handle.ToString(), sourceText = attDef.TextString ?? string.Empty;
                        // Blank definition text is skipped here, unlike the top-level branches,
                        // which keep empty text.
                        if (string.IsNullOrWhiteSpace(sourceText)) continue;
                        // Ids combine reference handle, tag and definition-entity handle, so one
                        // definition read through two references yields two units; an id already
                        // taken is skipped rather than re-keyed.
                        string attTag = attDef.Tag ?? string.Empty, itemId = string.Format("H:{0}:ATTDEF:{1}:{2}", refHandle, attTag, attHandle);
                        if (usedItemIds.Contains(itemId)) continue;
                        TranslationUnit unit = CreateTranslationUnit(new TextItem(itemId, sourceText, CadEntityType.Attribute, attHandle), TranslationUnitType.AttributeDefinition, attDef, sourceText, attHandle, refHandle, defHandle, attTag, -1, -1, SpaceType.BlockDefinition, GetLayoutKey(tr, blkRef));
                        // BlockPath holds the single definition name, and the scan note marks the
                        // unit as contract-only.
                        unit.Locator.BlockPath.Add(blockName); unit.Metadata["scan_note"] = "contract_only_attribute_definition_not_writable_in_mvp";
                        result.TranslationUnits.Add(unit); usedItemIds.Add(itemId); count++; continue;
                    }
                    DBText dbText = entity as DBText;
                    if (dbText != null)
                    {
                        string textHandle = dbText.Handle.ToString(), sourceText = dbText.TextString ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(sourceText)) continue;
                        string itemId = string.Format("H:{0}:BLOCKTEXT:{1}", refHandle, textHandle);
                        if (usedItemIds.Contains(itemId)) continue;
                        TranslationUnit unit = CreateTranslationUnit(new TextItem(itemId, sourceText, CadEntityType.DBText, textHandle), TranslationUnitType.BlockTextReference, dbText, sourceText, textHandle, refHandle, defHandle, string.Empty, -1, -1, SpaceType.BlockDefinition, GetLayoutKey(tr, blkRef));
                        unit.Locator.BlockPath.Add(blockName); unit.Metadata["scan_note"] = "contract_only_block_definition_text_not_writable_in_mvp";
                        result.TranslationUnits.Add(unit); usedItemIds.Add(itemId); count++; continue;
                    }
                    MText mText = entity as MText;
                    if (mText != null)
                    {
                        string textHandle = mText.Handle.ToString(), sourceText = mText.Contents ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(sourceText)) continue;
                        string itemId = string.Format("H:{0}:BLOCKMTEXT:{1}", refHandle, textHandle);
                        if (usedItemIds.Contains(itemId)) continue;
                        TranslationUnit unit = CreateTranslationUnit(new TextItem(itemId, sourceText, CadEntityType.MText, textHandle), TranslationUnitType.BlockTextReference, mText, sourceText, textHandle, refHandle, defHandle, string.Empty, -1, -1, SpaceType.BlockDefinition, GetLayoutKey(tr, blkRef));
                        unit.Locator.BlockPath.Add(blockName); unit.Metadata["scan_note"] = "contract_only_block_definition_text_not_writable_in_mvp";
                        result.TranslationUnits.Add(unit); usedItemIds.Add(itemId); count++;
                    }
                }
                return count;
            }
            catch { if (!classified && !skippedDynamicBlock) { skippedDynamicBlock = true; RecordUnknownBlockSkip(result); } return 0; }
        }

        /// <summary>
        /// Each call raises the unknown-block counter and the unsupported total, and adds one under
        /// a fixed label.
        /// </summary>
        private static void RecordUnknownBlockSkip(ScanExtractionResult result)
        {
            result.UnknownBlockSkippedReferenceCount++;
            result.UnsupportedObjectsCount++;
            IncrementCount(result.UnsupportedObjectTypeCounts, "块定义跳过:分类读取失败已保守跳过");
        }

        /// <summary>
        /// Unknown kinds are redirected to the unknown-block record. For dynamic kinds, the
        /// reference count rises on every call, while the definition count rises only the first
        /// time a definition id is seen. For a variant that id is the base dynamic definition, so
        /// several variants of one dynamic block count as one definition.
        /// </summary>
        private static void RecordDynamicDefinitionSkip(ScanExtractionResult result, Transaction tr, BlockReference blkRef, BlockTableRecord btr, BlockDefinitionKind kind, string unsupportedKey)
        {
            if (kind == BlockDefinitionKind.Unknown)
            {
                RecordUnknownBlockSkip(result);
                return;
            }
            result.UnsupportedObjectsCount++;
            result.DynamicBlockSkippedReferenceCount++;

            string reportName = ResolveDynamicReportName(tr, blkRef, btr, kind);
            ObjectId definitionId = btr != null ? btr.ObjectId : ObjectId.Null;
            if (kind == BlockDefinitionKind.DynamicVariant && blkRef != null)
            {
                try { definitionId = blkRef.DynamicBlockTableRecord; }
                catch { definitionId = ObjectId.Null; }
            }
            if (!definitionId.IsNull && definitionId.IsValid && result.DynamicBlockSkippedDefinitionIds.Add(definitionId))
                result.DynamicBlockSkippedDefinitionCount++;

            int count;
            // Names are counted per skipped reference: three references to one dynamic block give
            // 3 under its name.
            result.DynamicBlockSkippedNames.TryGetValue(reportName, out count);
            result.DynamicBlockSkippedNames[reportName] = count + 1;
            IncrementCount(result.UnsupportedObjectTypeCounts, unsupportedKey);
        }

        /// <summary>
        /// Counts block references in every block table record, layouts and ordinary definitions
        /// alike, that point to the same definition as the selected reference. It returns true only
        /// if every record and object opened, the count is positive and the selected reference was
        /// among them. The selected reference must be a live dynamic block placed directly in a
        /// layout, and any exception returns false with count reset to 0.
        /// </summary>
        internal static bool TryCountTopLevelDynamicReferences(Database db, Transaction tr, BlockReference selected, out int count)
        {
            count = 0;
            try
            {
                if (db == null || tr == null || selected == null || selected.IsErased ||
                    selected.ObjectId.IsNull || !selected.ObjectId.IsValid ||
                    selected.BlockTableRecord.IsNull || !selected.BlockTableRecord.IsValid ||
                    selected.OwnerId.IsNull || !selected.OwnerId.IsValid || !selected.IsDynamicBlock)
                    return false;

                BlockTableRecord owner = tr.GetObject(selected.OwnerId, OpenMode.ForRead) as BlockTableRecord;
                if (owner == null || !owner.IsLayout) return false;
                ObjectId selectedDefinition = selected.BlockTableRecord;
                BlockTable blockTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (blockTable == null) return false;

                bool includesSelected = false;
                foreach (ObjectId ownerId in blockTable)
                {
                    BlockTableRecord inspectedOwner = tr.GetObject(ownerId, OpenMode.ForRead) as BlockTableRecord;
                    // A null record or object aborts the count, so a partial count is never
                    // reported as verified.
                    if (inspectedOwner == null) return false;
                    foreach (ObjectId entityId in inspectedOwner)
                    {
                        DBObject dbObject = tr.GetObject(entityId, OpenMode.ForRead, false);
                        if (dbObject == null) return false;
                        BlockReference reference = dbObject as BlockReference;
                        // Matching on BlockTableRecord compares the definition each reference
                        // points to, so for a variant only references sharing that exact variant
                        // definition are counted.
                        if (reference == null || reference.BlockTableRecord != selectedDefinition) continue;
                        count++;
                        if (reference.ObjectId == selected.ObjectId) includesSelected = true;
                    }
                }
                // For example, two references sharing the variant give true with count 2, which
                // the caller treats as shared.
                return count > 0 && includesSelected;
            }
            catch { count = 0; return false; }
        }

        /// <summary>
        /// Uses the RX class name when available, otherwise the CLR type name; a null object gives
        /// Unknown.
        /// </summary>
        private static string GetObjectTypeName(DBObject obj)
        {
            try { if (obj != null && obj.GetRXClass() != null) { return obj.GetRXClass().Name ?? obj.GetType().Name; } }
            catch { }
            return obj == null ? "Unknown" : obj.GetType().Name;
        }

        /// <summary>
        /// For a variant, the base dynamic definition's name is preferred, so skips of different
        /// variants report under one name; otherwise the definition's own name is used, then a
        /// fixed fallback label.
        /// </summary>
        private static string ResolveDynamicReportName(Transaction tr, BlockReference blkRef, BlockTableRecord btr, BlockDefinitionKind kind)
        {
            try
            {
                if (kind == BlockDefinitionKind.DynamicVariant && tr != null && blkRef != null)
                {
                    ObjectId dynId = ObjectId.Null;
                    try { dynId = blkRef.DynamicBlockTableRecord; } catch { }
                    if (!dynId.IsNull && dynId.IsValid)
                    {
                        BlockTableRecord dyn = tr.GetObject(dynId, OpenMode.ForRead) as BlockTableRecord;
                        if (dyn != null && !string.IsNullOrEmpty(dyn.Name)) return dyn.Name;
                    }
                }
                if (btr != null && !string.IsNullOrEmpty(btr.Name)) return btr.Name;
            }
            catch { }
            return "(未知动态块)";
        }

        /// <summary>
        /// A null dictionary is ignored and blank keys fold into Unknown; a missing key starts from
        /// the 0 that TryGetValue leaves.
        /// </summary>
        private static void IncrementCount(Dictionary<string, int> counts, string key)
        {
            if (counts == null) return;
            key = string.IsNullOrWhiteSpace(key) ? "Unknown" : key;
            int current;
            counts.TryGetValue(key, out current);
            counts[key] = current + 1;
        }

        /// <summary>
        /// For example, Math.PI / 2 gives 90.
        /// </summary>
        private static double RadiansToDegrees(double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        #endregion
    }
}
