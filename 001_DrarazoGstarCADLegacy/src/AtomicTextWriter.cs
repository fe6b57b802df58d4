/*
 * Writes translated strings from a batch of validated plan items back into a GstarCAD drawing
 * database inside one transaction, so the batch is either committed as a whole or rolled back.
 * ExecuteWriteback turns each item's hex handle into an object, checks that the object still
 * exists and that its layer is not locked, then dispatches on the item's entity type to one of
 * four writers. Each writer either replaces the text (overwrite mode) or combines source and
 * translation (bilingual mode), using the optional height scale, colour index and position from
 * TranslationOptions. Any exception that reaches ExecuteWriteback aborts the transaction and
 * reports failure with zero applied.
 */
using System;
using System.Collections.Generic;
using Gssoft.Gscad.DatabaseServices;
using Drarazo.Core.Models;
using Drarazo.Core.Processing;

namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>
    /// Outcome of one batch. AppliedCount counts items whose writer returned normally, and
    /// SkippedEmptyCount counts null items or items whose translation is blank. On failure both
    /// counts stay 0 because nothing was committed.
    /// </summary>
    public class WritebackResult
    {
        public bool Success { get; set; }
        public int AppliedCount { get; set; }
        public int SkippedEmptyCount { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public static class AtomicTextWriter
    {
        /// <summary>
        /// 真正将 ValidatedWritebackItem 里的翻译结果写入图纸。
        /// </summary>
        public static WritebackResult ExecuteWriteback(Database db, IEnumerable<ValidatedWritebackItem> planItems, WritebackMode mode)
        {
            // Wraps the mode in fresh options, so height scale, colour and bilingual position all
            // take their defaults.
            return ExecuteWriteback(db, planItems, new TranslationOptions { WriteMode = mode });
        }

        public static WritebackResult ExecuteWriteback(Database db, IEnumerable<ValidatedWritebackItem> planItems, TranslationOptions options)
        {
            if (db == null) throw new ArgumentNullException("db");
            if (planItems == null) throw new ArgumentNullException("planItems");

            // A null options object becomes defaults here, yet the writers still guard against
            // null options themselves.
            if (options == null) options = new TranslationOptions();

            int successCount = 0;
            int skippedCount = 0;
            // Worked out once for the whole batch. Any mode other than Bilingual takes the
            // overwrite path.
            bool isBilingual = options.WriteMode == WritebackMode.Bilingual;

            // One transaction covers every item, so no change becomes permanent until Commit at
            // the end of the loop.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    foreach (var item in planItems)
                    {
                        // Blank items are skipped before the handle check, so a blank item with no
                        // handle is counted as skipped instead of aborting the batch.
                        if (item == null || string.IsNullOrWhiteSpace(item.TranslatedText))
                        {
                            skippedCount++;
                            continue;
                        }

                        if (string.IsNullOrEmpty(item.EntityHandle))
                        {
                            throw new InvalidOperationException($"条目 {item.ItemId} 缺少图元句柄，终止写回");
                        }

                        // The handle string is read as hexadecimal, for example "2A" gives 42. A
                        // string that is not hex throws here, which is caught below and aborts the
                        // whole batch.
                        long handleValue = System.Convert.ToInt64(item.EntityHandle, 16);
                        Gssoft.Gscad.DatabaseServices.Handle objHandle = new Gssoft.Gscad.DatabaseServices.Handle(handleValue);

                        // A missing or erased object stops the batch instead of being skipped, so
                        // the drawing is never left partly translated.
                        if (!db.TryGetObjectId(objHandle, out var objId) || objId.IsNull || objId.IsErased)
                        {
                            throw new InvalidOperationException($"图元句柄 {item.EntityHandle} 已被删除或不存在，安全中止整批写回");
                        }

                        var dbObj = tr.GetObject(objId, OpenMode.ForWrite);

                        if (dbObj == null)
                        {
                            throw new InvalidOperationException($"无法以写入模式打开图元 {item.EntityHandle}");
                        }

                        // ==========================================
                        // 防锁定图层校验 (Anti-Locked Layer Check)
                        // ==========================================
                        if (dbObj is Entity entity)
                        {
                            // The layer is opened read-only just for the lock test. A locked layer
                            // aborts the whole batch, and objects that are not entities skip this
                            // test.
                            if (tr.GetObject(entity.LayerId, OpenMode.ForRead) is LayerTableRecord layer)
                            {
                                if (layer.IsLocked)
                                {
                                    throw new InvalidOperationException($"图元 {item.EntityHandle} 所在的图层 [{layer.Name}] 已被锁定，无法修改。请先解锁图层。");
                                }
                            }
                        }

                        // Dispatch follows the item's declared type, not the object's real type.
                        // The `as` casts give null on a mismatch, and every writer throws on null.
                        switch (item.EntityType)
                        {
                            case CadEntityType.DBText:
                                WriteDBText(tr, dbObj as DBText, item, isBilingual, options);
                                break;

                            case CadEntityType.MText:
                                WriteMText(dbObj as MText, item, isBilingual, options);
                                break;

                            case CadEntityType.AttributeReference:
                                WriteAttribute(dbObj as AttributeReference, item, isBilingual, options);
                                break;

                            case CadEntityType.TableCell:
                                WriteTableCell(dbObj as Table, item, isBilingual, options);
                                break;

                            default:
                                throw new NotSupportedException($"暂不支持的实体类型: {item.EntityType}");
                        }

                        // Incremented only after the writer returns without throwing.
                        successCount++;
                    }

                    tr.Commit();

                    return new WritebackResult
                    {
                        Success = true,
                        AppliedCount = successCount,
                        SkippedEmptyCount = skippedCount
                    };
                }
                catch (Exception ex)
                {
                    // Abort discards every change made in this batch, including any DBText copies
                    // appended by bilingual writes.
                    tr.Abort();
                    return new WritebackResult { Success = false, AppliedCount = 0, ErrorMessage = ex.Message };
                }
            }
        }

        /// <summary>
        /// Overwrite mode changes the original DBText in place. Bilingual mode leaves it untouched
        /// and appends a positioned copy that holds the translation. If the owning block record
        /// cannot be opened, or any step throws, the original is rewritten as "source
        /// (translation)" instead of aborting the batch.
        /// </summary>
        private static void WriteDBText(Transaction tr, DBText? dbText, ValidatedWritebackItem item, bool isBilingual, TranslationOptions options)
        {
            if (dbText == null) throw new InvalidOperationException("对象不是有效的 DBText");

            // A scale of zero or below falls back to 1.0. In overwrite mode, a scale within 0.001
            // of 1 leaves the height untouched.
            double heightScale = (options != null && options.HeightScale > 0) ? options.HeightScale : 1.0;
            int colorIndex = options?.ColorIndex ?? 0;

            if (!isBilingual)
            {
                dbText.TextString = item.TranslatedText;
                if (Math.Abs(heightScale - 1.0) > 0.001)
                {
                    dbText.Height *= heightScale;
                }
                // Only indexes from 1 to 256 are applied. Zero or any out-of-range value keeps the
                // existing colour.
                if (colorIndex > 0 && colorIndex <= 256)
                {
                    dbText.ColorIndex = colorIndex;
                }
            }
            else
            {
                // 双语追加模式不覆盖底层 TextString，而是复制一个新 DBText
                try
                {
                    // The owner is opened for write because the new entity is appended to it.
                    var btr = tr.GetObject(dbText.BlockId, OpenMode.ForWrite) as BlockTableRecord;
                    if (btr != null)
                    {
                        // The copy takes only layer, style, rotation, text, height and colour from
                        // the original. Every other property keeps the database defaults set on
                        // the next line.
                        var newDbText = new DBText();
                        newDbText.SetDatabaseDefaults();
                        newDbText.Layer = dbText.Layer;
                        newDbText.TextStyleId = dbText.TextStyleId;
                        newDbText.Rotation = dbText.Rotation;
                        newDbText.TextString = item.TranslatedText;
                        newDbText.Height = dbText.Height * heightScale;
                        
                        if (colorIndex > 0 && colorIndex <= 256)
                        {
                            newDbText.ColorIndex = colorIndex;
                        }
                        else
                        {
                            newDbText.ColorIndex = dbText.ColorIndex;
                        }

                        var pos = options?.Position ?? BilingualPosition.Below;
                        double offsetRatio = (options != null && options.DownOffsetRatio > 0) ? options.DownOffsetRatio : 1.0;
                        
                        Gssoft.Gscad.Geometry.Vector3d offset;
                        // |sin(rotation)| ≥ 0.707 marks text within about 45° of vertical. For
                        // example, 90° gives 1 and counts as vertical, while 30° gives 0.5 and
                        // counts as horizontal.
                        bool isVertical = Math.Abs(Math.Sin(dbText.Rotation)) >= 0.707;

                        // Calculate estimated text width to prevent overlap
                        double avgCharWidth = dbText.Height * ((dbText.WidthFactor > 0) ? dbText.WidthFactor : 0.7) * 0.85;
                        // Widths are estimated as character count × height × width factor (0.7
                        // when unset) × 0.85, with an empty string counted as one character. With
                        // height 2.5, factor 1 and a 4-character source, the width is 4 × 2.5 ×
                        // 0.85 = 8.5. The target width uses the scaled height and ignores the
                        // width factor.
                        double sourceTextWidth = Math.Max(1, item.SourceText.Length) * avgCharWidth;
                        double targetTextWidth = Math.Max(1, item.TranslatedText.Length) * (dbText.Height * heightScale) * 0.85;

                        switch (pos)
                        {
                            case BilingualPosition.Above:
                                double angleUp = dbText.Rotation + Math.PI / 2.0;
                                // The offset runs perpendicular to the baseline. With height 2.5
                                // and ratio 1 it is 2.5 × 1.35 = 3.375 along rotation + 90°.
                                double distUp = dbText.Height * (1.0 + offsetRatio * 0.35);
                                offset = new Gssoft.Gscad.Geometry.Vector3d(Math.Cos(angleUp) * distUp, Math.Sin(angleUp) * distUp, 0);
                                break;
                                
                            case BilingualPosition.Right:
                                if (isVertical)
                                {
                                    // Horizontal offset with clearance for vertical text
                                    double distRight = dbText.Height * (1.2 + offsetRatio * 0.35);
                                    // Vertical text is shifted along world X, not along its own
                                    // rotation. With height 2.5 and ratio 1 the shift is 2.5 ×
                                    // 1.55 = 3.875.
                                    offset = new Gssoft.Gscad.Geometry.Vector3d(distRight, 0, 0);
                                }
                                else
                                {
                                    // Overlap-free dynamic logic: Add original source text width + parametric offset
                                    double totalRightDist = sourceTextWidth + dbText.Height * offsetRatio * 0.5;
                                    // The shift runs along the baseline past the estimated source
                                    // width. For example, 8.5 + 2.5 × 1 × 0.5 = 9.75.
                                    offset = new Gssoft.Gscad.Geometry.Vector3d(Math.Cos(dbText.Rotation) * totalRightDist, Math.Sin(dbText.Rotation) * totalRightDist, 0);
                                }
                                break;
                                
                            case BilingualPosition.Left:
                                if (isVertical)
                                {
                                    // Horizontal offset with clearance for vertical text
                                    double distLeft = dbText.Height * (1.2 + offsetRatio * 0.35);
                                    offset = new Gssoft.Gscad.Geometry.Vector3d(-distLeft, 0, 0);
                                }
                                else
                                {
                                    // Overlap-free dynamic logic: Subtract translated text width + parametric offset
                                    double totalLeftDist = targetTextWidth + dbText.Height * offsetRatio * 0.5;
                                    // The shift runs backward along the baseline by the estimated
                                    // translation width plus a gap, so the copy should end before
                                    // the source begins.
                                    offset = new Gssoft.Gscad.Geometry.Vector3d(-Math.Cos(dbText.Rotation) * totalLeftDist, -Math.Sin(dbText.Rotation) * totalLeftDist, 0);
                                }
                                break;
                                
                            case BilingualPosition.Below:
                            default:
                                // Below is also the fallback for any unknown position and mirrors
                                // Above, using rotation − 90°.
                                double angleDown = dbText.Rotation - Math.PI / 2.0;
                                double distDown = dbText.Height * (1.0 + offsetRatio * 0.35);
                                offset = new Gssoft.Gscad.Geometry.Vector3d(Math.Cos(angleDown) * distDown, Math.Sin(angleDown) * distDown, 0);
                                break;
                        }

                        // The offset is added to the original's Position, so the copy keeps the
                        // same relative placement at any rotation.
                        newDbText.Position = dbText.Position + offset;
                        
                        btr.AppendEntity(newDbText);
                        // Registering the copy with the transaction means it is committed or
                        // discarded together with the rest of the batch.
                        tr.AddNewlyCreatedDBObject(newDbText, true);
                    }
                    else
                    {
                        // Fallback if block table record fails to open
                        dbText.TextString = item.SourceText + " (" + item.TranslatedText + ")";
                    }
                }
                catch
                {
                    // Safe fallback
                    dbText.TextString = item.SourceText + " (" + item.TranslatedText + ")";
                }
            }
        }

        /// <summary>
        /// Overwrite mode replaces Contents and may recolour the whole MText. Bilingual mode joins
        /// source and translation in one Contents string, with \P as the paragraph break or two
        /// spaces on one line. In both modes, a height scale other than 1 resizes the entire
        /// entity.
        /// </summary>
        private static void WriteMText(MText? mText, ValidatedWritebackItem item, bool isBilingual, TranslationOptions options)
        {
            if (mText == null) throw new InvalidOperationException("对象不是有效的 MText");

            double heightScale = (options != null && options.HeightScale > 0) ? options.HeightScale : 1.0;
            int colorIndex = options?.ColorIndex ?? 0;

            if (!isBilingual)
            {
                mText.Contents = item.TranslatedText;
                if (Math.Abs(heightScale - 1.0) > 0.001)
                {
                    mText.TextHeight *= heightScale;
                }
                if (colorIndex > 0 && colorIndex <= 256)
                {
                    mText.ColorIndex = colorIndex;
                }
            }
            else
            {
                var pos = options?.Position ?? BilingualPosition.Below;
                // In bilingual mode colour is set only inline with \C codes, and the entity's own
                // ColorIndex is left as it was. Above and Left wrap the translation in braces so
                // its colour does not reach the source text, while Right and Below put the
                // translation last and need no group.
                string colorPrefix = (colorIndex > 0 && colorIndex <= 256) ? $"\\C{colorIndex};" : "";

                switch (pos)
                {
                    case BilingualPosition.Above:
                        // With colour 3, source "A" and translation "B", Above yields
                        // "{\C3;B}\PA".
                        mText.Contents = "{" + colorPrefix + item.TranslatedText + "}\\P" + item.SourceText;
                        break;
                    case BilingualPosition.Right:
                        mText.Contents = item.SourceText + "  " + colorPrefix + item.TranslatedText;
                        break;
                    case BilingualPosition.Left:
                        mText.Contents = "{" + colorPrefix + item.TranslatedText + "}  " + item.SourceText;
                        break;
                    case BilingualPosition.Below:
                    default:
                        // With the same values, Below yields "A\P\C3;B".
                        mText.Contents = item.SourceText + "\\P" + colorPrefix + item.TranslatedText;
                        break;
                }

                // This scales the whole MText, so the source text grows or shrinks along with the
                // translation.
                if (Math.Abs(heightScale - 1.0) > 0.001)
                {
                    mText.TextHeight *= heightScale;
                }
            }
        }

        /// <summary>
        /// Both modes write through ContractWritebackExecutor.WriteAttributeText. Bilingual mode
        /// keeps a single line joined by " / ". No height scale is applied to attributes.
        /// </summary>
        private static void WriteAttribute(AttributeReference? attRef, ValidatedWritebackItem item, bool isBilingual, TranslationOptions options)
        {
            if (attRef == null) throw new InvalidOperationException("对象不是有效的 AttributeReference");

            int colorIndex = options?.ColorIndex ?? 0;

            if (!isBilingual)
            {
                ContractWritebackExecutor.WriteAttributeText(attRef, item.TranslatedText);
            }
            else
            {
                var pos = options?.Position ?? BilingualPosition.Below;
                string combined;
                switch (pos)
                {
                    case BilingualPosition.Above:
                    // Above and Left put the translation first. Right, Below and any other
                    // position put the source first.
                    case BilingualPosition.Left:
                        combined = item.TranslatedText + " / " + item.SourceText;
                        break;
                    default:
                        combined = item.SourceText + " / " + item.TranslatedText;
                        break;
                }
                ContractWritebackExecutor.WriteAttributeText(attRef, combined);
            }

            // Unlike bilingual MText, colour here is set on the whole attribute in both modes, so
            // the source text is recoloured too.
            if (colorIndex > 0 && colorIndex <= 256)
            {
                attRef.ColorIndex = colorIndex;
            }
        }

        /// <summary>
        /// The target cell comes from the item's TableRow and TableCol. No height scale or colour
        /// is applied to cells. Above and Below stack the two texts with "\n", while Left and Right
        /// join them with two spaces.
        /// </summary>
        private static void WriteTableCell(Table? table, ValidatedWritebackItem item, bool isBilingual, TranslationOptions options)
        {
            if (table == null) throw new InvalidOperationException("对象不是有效的 Table");

            if (!isBilingual)
            {
                table.Cells[item.TableRow, item.TableCol].TextString = item.TranslatedText;
            }
            else
            {
                var pos = options?.Position ?? BilingualPosition.Below;
                switch (pos)
                {
                    case BilingualPosition.Above:
                        table.Cells[item.TableRow, item.TableCol].TextString = item.TranslatedText + "\n" + item.SourceText;
                        break;
                    case BilingualPosition.Right:
                        table.Cells[item.TableRow, item.TableCol].TextString = item.SourceText + "  " + item.TranslatedText;
                        break;
                    case BilingualPosition.Left:
                        table.Cells[item.TableRow, item.TableCol].TextString = item.TranslatedText + "  " + item.SourceText;
                        break;
                    case BilingualPosition.Below:
                    default:
                        table.Cells[item.TableRow, item.TableCol].TextString = item.SourceText + "\n" + item.TranslatedText;
                        break;
                }
            }
        }
    }
}
