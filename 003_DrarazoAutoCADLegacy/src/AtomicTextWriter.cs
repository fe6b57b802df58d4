/*
 * Writes translated text back into an AutoCAD drawing database inside a single transaction, either
 * replacing the source text or combining source and translation. ExecuteWriteback turns each plan
 * item's hex handle into an object id and rejects erased objects and locked layers. It then
 * dispatches on the item's entity type to one of four writers: single-line text, multi-line text,
 * block attributes or table cells. Any exception from lookup or from a writer aborts the
 * transaction, so either every non-blank item is written or none is. The outcome comes back as a
 * WritebackResult rather than as a thrown exception.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Drarazo.Core.Models;
using Drarazo.Core.Processing;

namespace Drarazo.AutoCAD.Legacy
{
    /// <summary>
    /// 工程级防御交易写回结果
    /// </summary>
    public class WritebackResult
    {
        /// <summary>
        /// Success is true only after the transaction committed. On failure AppliedCount is 0,
        /// SkippedEmptyCount keeps its default and ErrorMessage holds the message of the exception
        /// that stopped the batch.
        /// </summary>
        public bool Success { get; set; }
        public int AppliedCount { get; set; }
        public int SkippedEmptyCount { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// 模块 8.1：交易日志级防御原子写回器 (AtomicTextWriter)
    /// 保障大批量图元内容混合写回时，互斥事务安全。支持单语与双语（原文或译文）合写，
    /// 写回前通过 BlockTableRecord.AppendEntity 确保附加双语实体完全入库代数循环。
    /// </summary>
    public static class AtomicTextWriter
    {
        /// <summary>
        /// 安全执行防御事务写回
        /// </summary>
        public static WritebackResult ExecuteWriteback(Database db, IEnumerable<ValidatedWritebackItem> planItems, WritebackMode mode)
        {
            // Only the mode is set here; scale, color, position and offset ratio keep whatever
            // defaults TranslationOptions initialises.
            return ExecuteWriteback(db, planItems, new TranslationOptions { WriteMode = mode });
        }

        /// <summary>
        /// 安全执行防御事务写回（支持扩展排版参数）
        /// </summary>
        public static WritebackResult ExecuteWriteback(Database db, IEnumerable<ValidatedWritebackItem> planItems, TranslationOptions options)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));
            if (planItems == null) throw new ArgumentNullException(nameof(planItems));
            // A null options object means defaults rather than an error; the writers still check
            // options for null themselves.
            if (options == null) options = new TranslationOptions();

            int applied = 0;
            int skipped = 0;
            // Every mode other than Bilingual is handled as plain replacement.
            bool isBilingual = options.WriteMode == WritebackMode.Bilingual;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The try sits inside the using block, so Abort in the catch runs before the
                // transaction is disposed.
                try
                {
                    foreach (var item in planItems)
                    {
                        // Null items and blank translations are counted and passed over without
                        // touching any entity, so they never fail the batch; for example, 10 items
                        // with 2 blank give 8 applied and 2 skipped.
                        if (item == null || string.IsNullOrWhiteSpace(item.TranslatedText))
                        {
                            skipped++;
                            continue;
                        }

                        // Unlike blank text, a missing handle aborts the whole batch.
                        if (string.IsNullOrEmpty(item.EntityHandle))
                        {
                            throw new InvalidOperationException($"条目 {item.ItemId} 缺少图元句柄，终止写回");
                        }

                        // ==========================================================
                        // 双向句柄与图元解除检测校验
                        // ==========================================================
                        long handleVal = Convert.ToInt64(item.EntityHandle, 16);
                        // The handle string was parsed as hexadecimal just above. A non-hex string
                        // makes Convert.ToInt64 throw, and the outer catch turns that into a
                        // failed result.
                        Handle handle = new Handle(handleVal);
                        // An unknown, null or erased id stops the entire batch, so a stale handle
                        // cannot leave the drawing half written.
                        if (!db.TryGetObjectId(handle, out ObjectId entityId) || entityId.IsNull || entityId.IsErased)
                        {
                            throw new InvalidOperationException($"图元句柄 {item.EntityHandle} 已被删除或不存在，安全中止整批写回");
                        }

                        // Opened for write so the writers can change it directly; the object
                        // belongs to the transaction until commit or abort.
                        DBObject obj = tr.GetObject(entityId, OpenMode.ForWrite);
                        if (obj == null)
                        {
                            throw new InvalidOperationException($"无法以写入模式打开图元 {item.EntityHandle}");
                        }

                        // 图层锁定状态二次防守检查
                        if (obj is Entity entity)
                        {
                            // Only Entity objects get the layer check, and read mode is enough to
                            // inspect the layer's lock flag.
                            LayerTableRecord ltr = tr.GetObject(entity.LayerId, OpenMode.ForRead) as LayerTableRecord;
                            if (ltr != null && ltr.IsLocked)
                            {
                                throw new InvalidOperationException($"图元 {item.EntityHandle} 所在的图层 [{ltr.Name}] 已被锁定，无法修改。请先解锁图层。");
                            }
                        }

                        // ==========================================================
                        // 实体写回行为分发
                        // ==========================================================
                        switch (item.EntityType)
                        {
                            // Each writer receives an 'as' cast, which is null when the object's
                            // real type does not match EntityType; the writer then throws and the
                            // batch aborts.
                            case CadEntityType.DBText:
                                WriteDBText(tr, obj as DBText, item, isBilingual, options);
                                break;
                            case CadEntityType.MText:
                                WriteMText(obj as MText, item, isBilingual, options);
                                break;
                            case CadEntityType.BlockAttribute:
                                WriteAttribute(obj as AttributeReference, item, isBilingual, options);
                                break;
                            case CadEntityType.TableCell:
                                WriteTableCell(obj as Table, item, isBilingual, options);
                                break;
                            default:
                                throw new NotSupportedException($"暂不支持的实体类型: {item.EntityType}");
                        }
                        // Counts items, not entities: a bilingual DBText adds a second entity but
                        // still counts once.
                        applied++;
                    }

                    // Commit is reached only after every item was written.
                    tr.Commit();
                    return new WritebackResult
                    {
                        Success = true,
                        AppliedCount = applied,
                        SkippedEmptyCount = skipped
                    };
                }
                catch (Exception ex)
                {
                    // Abort discards every change in the batch, including text entities appended
                    // by bilingual DBText writes, which is why AppliedCount is reported as 0.
                    tr.Abort();
                    return new WritebackResult
                    {
                        Success = false,
                        AppliedCount = 0,
                        ErrorMessage = ex.Message
                    };
                }
            }
        }

        /// <summary>
        /// Replace mode edits the text in place. Bilingual mode leaves the original string
        /// untouched and adds a second DBText next to it in the same block record. If no block
        /// record is found, or any step of building the copy throws, it instead writes the merged
        /// form "source (translation)" into the original.
        /// </summary>
        private static void WriteDBText(Transaction tr, DBText dbText, ValidatedWritebackItem item, bool isBilingual, TranslationOptions options)
        {
            if (dbText == null) throw new InvalidOperationException("对象不是有效的 DBText");

            // A non-positive HeightScale falls back to 1.0, and a color of 0 means keep the
            // current color.
            double scale = options != null && options.HeightScale > 0 ? options.HeightScale : 1.0;
            int color = options != null ? options.ColorIndex : 0;

            if (!isBilingual)
            {
                // 仅替换译文模式
                dbText.TextString = item.TranslatedText;

                // 应用字号缩放
                if (Math.Abs(scale - 1.0) > 0.001)
                {
                    // The tolerance means a scale such as 1.0005 leaves the height unchanged.
                    dbText.Height = dbText.Height * scale;
                }

                // 应用颜色
                if (color > 0 && color <= 256)
                {
                    // Only indexes 1 to 256 are applied; 0 or anything out of range keeps the
                    // existing color.
                    dbText.ColorIndex = color;
                }
            }
            else
            {
                // 真实双语：创建新 DBText 实体，源文本 + 译文排版在所属块记录中
                try
                {
                    // The record that owns the source text is opened for write, so the copy lands
                    // in the same space or block as the original.
                    BlockTableRecord ms = tr.GetObject(dbText.BlockId, OpenMode.ForWrite) as BlockTableRecord;
                    if (ms != null)
                    {
                        DBText newText = new DBText();
                        newText.SetDatabaseDefaults();
                        newText.Layer = dbText.Layer;
                        newText.TextStyleId = dbText.TextStyleId;
                        newText.Rotation = dbText.Rotation;
                        newText.TextString = item.TranslatedText;
                        // The copy's height is always multiplied by scale; there is no tolerance
                        // check like the one in replace mode.
                        newText.Height = dbText.Height * scale;

                        // 应用自定义颜色，否则继承原实体颜色
                        if (color > 0 && color <= 256)
                        {
                            newText.ColorIndex = color;
                        }
                        else
                        {
                            // Without a valid custom color the copy inherits the source's color
                            // index.
                            newText.ColorIndex = dbText.ColorIndex;
                        }

                        BilingualPosition pos = options != null ? options.Position : BilingualPosition.Below;
                        // A non-positive ratio falls back to 1.0. The ratio widens the gap between
                        // source and copy in every position case.
                        double downRatio = (options != null && options.DownOffsetRatio > 0) ? options.DownOffsetRatio : 1.0;

                        // 位置偏移计算：结合原始文本旋转角计算正交侧向方向向量
                        Vector3d offset;
                        // Text counts as vertical when |sin(rotation)| is at least 0.707, roughly
                        // within 45 degrees of upright; rotation π/2 gives sin 1, so it is
                        // vertical.
                        bool isVertical = Math.Abs(Math.Sin(dbText.Rotation)) >= 0.707;
                        // Character width is estimated as height × width factor (0.7 when
                        // non-positive) × 0.85, while the translation estimate ignores the width
                        // factor. For example, height 2.5, factor 1 and a four-character source
                        // give 2.125 per character and a span of 8.5; an empty string still counts
                        // as one character.
                        double srcCharWidth = dbText.Height * (dbText.WidthFactor > 0 ? dbText.WidthFactor : 0.7) * 0.85;
                        double srcSpanLen = Math.Max(1, item.SourceText.Length) * srcCharWidth;
                        double transCharWidth = (dbText.Height * scale) * 0.85;
                        double transSpanLen = Math.Max(1, item.TranslatedText.Length) * transCharWidth;

                        switch (pos)
                        {
                            case BilingualPosition.Above:
                                // Above steps perpendicular to the baseline by height × (1 + 0.35
                                // × ratio); height 2.5 and ratio 1 give 3.375.
                                double aboveAngle = dbText.Rotation + Math.PI / 2.0;
                                double aboveDist = dbText.Height * (1.0 + downRatio * 0.35);
                                offset = new Vector3d(Math.Cos(aboveAngle) * aboveDist, Math.Sin(aboveAngle) * aboveDist, 0.0);
                                break;
                            case BilingualPosition.Right:
                                if (isVertical)
                                {
                                    // For vertical text the offset runs along world X, not along
                                    // the rotation: height 2.5 and ratio 1 give 2.5 × 1.55 =
                                    // 3.875.
                                    double rightDist = dbText.Height * (1.2 + downRatio * 0.35);
                                    offset = new Vector3d(rightDist, 0.0, 0.0);
                                }
                                else
                                {
                                    // The copy starts past the estimated source span plus half a
                                    // height × ratio along the baseline; with the numbers above
                                    // this is 8.5 + 1.25 = 9.75.
                                    double horizDist = srcSpanLen + dbText.Height * downRatio * 0.5;
                                    offset = new Vector3d(Math.Cos(dbText.Rotation) * horizDist, Math.Sin(dbText.Rotation) * horizDist, 0.0);
                                }
                                break;
                            case BilingualPosition.Left:
                                if (isVertical)
                                {
                                    double leftDist = dbText.Height * (1.2 + downRatio * 0.35);
                                    offset = new Vector3d(-leftDist, 0.0, 0.0);
                                }
                                else
                                {
                                    // Left uses the translation's span, so the copy ends about
                                    // half a height × ratio before the source's insertion point.
                                    double horizDist = transSpanLen + dbText.Height * downRatio * 0.5;
                                    offset = new Vector3d(-Math.Cos(dbText.Rotation) * horizDist, -Math.Sin(dbText.Rotation) * horizDist, 0.0);
                                }
                                break;
                            case BilingualPosition.Below:
                            default:
                                // With rotation 0 the angle is -π/2, so height 2.5 and ratio 1
                                // give an offset of (0, -3.375).
                                double belowAngle = dbText.Rotation - Math.PI / 2.0;
                                double belowDist = dbText.Height * (1.0 + downRatio * 0.35);
                                offset = new Vector3d(Math.Cos(belowAngle) * belowDist, Math.Sin(belowAngle) * belowDist, 0.0);
                                break;
                        }

                        // The offset is added to the source's Position, so rotation and offset
                        // combine into an absolute point.
                        newText.Position = dbText.Position + offset;

                        ms.AppendEntity(newText);
                        // Registering the new entity with the transaction makes commit keep it and
                        // abort remove it, along with the rest of the batch.
                        tr.AddNewlyCreatedDBObject(newText, true);
                    }
                    else
                    {
                        // When the owner is not a BlockTableRecord, both texts go into the
                        // original entity, such as "门 (Door)".
                        dbText.TextString = $"{item.SourceText} ({item.TranslatedText})";
                    }
                }
                catch
                {
                    // Any exception while building the copy ends here with the same merged string,
                    // so it never reaches the outer catch and the batch goes on.
                    dbText.TextString = $"{item.SourceText} ({item.TranslatedText})";
                }
            }
        }

        /// <summary>
        /// MText is always edited in place; bilingual mode builds one Contents string with inline
        /// format codes instead of adding an entity.
        /// </summary>
        private static void WriteMText(MText mText, ValidatedWritebackItem item, bool isBilingual, TranslationOptions options)
        {
            if (mText == null) throw new InvalidOperationException("对象不是有效的 MText");

            double scale = options != null && options.HeightScale > 0 ? options.HeightScale : 1.0;
            int color = options != null ? options.ColorIndex : 0;

            if (!isBilingual)
            {
                // 仅替换译文模式
                mText.Contents = item.TranslatedText;

                // 应用字号缩放
                if (Math.Abs(scale - 1.0) > 0.001)
                {
                    // In replace mode the height changes only when scale differs from 1.0 by more
                    // than 0.001.
                    mText.TextHeight = mText.TextHeight * scale;
                }

                // 应用颜色
                if (color > 0 && color <= 256)
                {
                    // In replace mode the color goes onto the whole entity; in bilingual mode it
                    // is written inline instead.
                    mText.ColorIndex = color;
                }
            }
            else
            {
                // 双语写回：提取原文+译文合写，支持排版、字号、颜色
                BilingualPosition pos = options != null ? options.Position : BilingualPosition.Below;
                
                // \C{n}; is the MText inline color code and \P is a paragraph break. Above and
                // Left wrap the translation in braces so the color does not reach the source.
                string colorCmd = (color > 0 && color <= 256) ? $"\\C{color};" : "";

                // For example, Below with color 1 produces "门\P\C1;Door", putting source and
                // translation on separate paragraphs.
                switch (pos)
                {
                    case BilingualPosition.Above:
                        mText.Contents = "{" + colorCmd + item.TranslatedText + "}\\P" + item.SourceText;
                        break;
                    case BilingualPosition.Right:
                        // Right puts the two texts on one line, two spaces apart, and adds no
                        // braces around the color code.
                        mText.Contents = item.SourceText + "  " + colorCmd + item.TranslatedText;
                        break;
                    case BilingualPosition.Left:
                        mText.Contents = "{" + colorCmd + item.TranslatedText + "}  " + item.SourceText;
                        break;
                    case BilingualPosition.Below:
                    default:
                        mText.Contents = item.SourceText + "\\P" + colorCmd + item.TranslatedText;
                        break;
                }

                // 应用整体字高缩放
                if (Math.Abs(scale - 1.0) > 0.001)
                {
                    // The height scale applies to the whole MText, so the source text is resized
                    // along with the translation.
                    mText.TextHeight = mText.TextHeight * scale;
                }
            }
        }

        /// <summary>
        /// Text is set through ContractWritebackExecutor.WriteAttributeText in both modes;
        /// attributes get no height scaling.
        /// </summary>
        private static void WriteAttribute(AttributeReference attRef, ValidatedWritebackItem item, bool isBilingual, TranslationOptions options)
        {
            if (attRef == null) throw new InvalidOperationException("对象不是有效的 AttributeReference");

            int color = options != null ? options.ColorIndex : 0;

            if (!isBilingual)
            {
                ContractWritebackExecutor.WriteAttributeText(attRef, item.TranslatedText);
            }
            else
            {
                BilingualPosition pos = options != null ? options.Position : BilingualPosition.Below;
                string mergedText;
                
                // Right has no case of its own and falls to the default, so only Above and Left
                // put the translation first, as in "Door / 门".
                switch (pos)
                {
                    case BilingualPosition.Above:
                    case BilingualPosition.Left:
                        mergedText = item.TranslatedText + " / " + item.SourceText;
                        break;
                    case BilingualPosition.Below:
                    default:
                        mergedText = item.SourceText + " / " + item.TranslatedText;
                        break;
                }
                
                ContractWritebackExecutor.WriteAttributeText(attRef, mergedText);
            }

            // 应用颜色
            if (color > 0 && color <= 256)
            {
                // Unlike the other writers, the color goes onto the whole attribute in both modes.
                attRef.ColorIndex = color;
            }
        }

        /// <summary>
        /// Writes into the cell at the item's TableRow and TableCol; this writer applies neither
        /// height scale nor color.
        /// </summary>
        private static void WriteTableCell(Table table, ValidatedWritebackItem item, bool isBilingual, TranslationOptions options)
        {
            if (table == null) throw new InvalidOperationException("对象不是有效的 Table");

            if (!isBilingual)
            {
                table.Cells[item.TableRow, item.TableCol].TextString = item.TranslatedText;
            }
            else
            {
                BilingualPosition pos = options != null ? options.Position : BilingualPosition.Below;
                switch (pos)
                {
                    case BilingualPosition.Above:
                        // Above and Below stack the two texts with a newline inside the cell,
                        // while Left and Right keep them on one line two spaces apart.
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
