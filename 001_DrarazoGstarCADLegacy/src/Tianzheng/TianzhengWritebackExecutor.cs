using System;
using System.Collections.Generic;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Drarazo.Core.Models.Tianzheng;
using Drarazo.Core.Processing.Tianzheng;

namespace Drarazo.GstarCAD.Legacy.Tianzheng
{
    /// <summary>
    /// Writes a confirmed plan into the drawing: each item with text becomes a native DBText or
    /// MText, and its original strokes move to the hidden backup layer. Everything happens in one
    /// transaction, so the whole run is undone by a single U.
    /// </summary>
    public static class TianzhengWritebackExecutor
    {
        /// <summary>
        /// Fail-closed: the plan is validated against this drawing first, and a missing, erased or
        /// locked stroke aborts the transaction, leaving the drawing untouched and the counts at 0.
        /// Items with blank text are skipped.
        /// </summary>
        public static TianzhengWritebackResult Execute(Database db, TianzhengWritebackPlan plan)
        {
            var result = new TianzhengWritebackResult { PlanId = plan?.PlanId };
            if (db == null)
            {
                result.ErrorMessage = "图纸数据库为空，未修改图纸。";
                return result;
            }

            var validation = TianzhengWritebackValidator.Validate(plan, CadDrawingIdentity.ResolveDrawingId(db));
            result.ValidationErrors.AddRange(validation.Errors);
            result.ValidationWarnings.AddRange(validation.Warnings);
            if (!validation.CanExecute)
            {
                result.ErrorMessage = "写回计划校验未通过，未修改图纸。";
                return result;
            }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // MoveToBackupLayer is the only backup mode.
                    EnsureBackupLayer(tr, db, plan.BackupLayerName);
                    foreach (var item in plan.Items)
                    {
                        if (string.IsNullOrWhiteSpace(item.ConfirmedText))
                        {
                            result.SkippedCount++;
                            continue;
                        }

                        // Every stroke is opened before anything is written for this item.
                        var strokes = new List<Entity>();
                        foreach (var handle in item.StrokeHandles ?? new List<string>())
                        {
                            if (!db.TryGetObjectId(new Handle(Convert.ToInt64(handle, 16)), out ObjectId id) || id.IsNull || id.IsErased)
                                throw new InvalidOperationException($"候选 [{item.CandidateId}] 的原始笔画 {handle} 已不存在");
                            var stroke = (Entity)tr.GetObject(id, OpenMode.ForRead);
                            var layer = tr.GetObject(stroke.LayerId, OpenMode.ForRead) as LayerTableRecord;
                            if (layer != null && layer.IsLocked)
                                throw new InvalidOperationException($"候选 [{item.CandidateId}] 的笔画位于锁定图层 [{layer.Name}]，请解锁后重试");
                            stroke.UpgradeOpen();
                            strokes.Add(stroke);
                        }

                        // The text goes into the space that holds the strokes.
                        ObjectId spaceId = strokes.Count > 0 ? strokes[0].OwnerId : db.CurrentSpaceId;
                        var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForWrite);
                        Entity text = TianzhengEntityGenerator.CreateEntity(db, item);
                        space.AppendEntity(text);
                        tr.AddNewlyCreatedDBObject(text, true);
                        result.CreatedEntityHandles.Add(text.Handle.ToString());

                        foreach (var stroke in strokes)
                        {
                            stroke.Layer = plan.BackupLayerName;
                            result.BackedUpStrokeCount++;
                        }
                        result.AppliedCount++;
                    }
                    tr.Commit();
                }
                catch (Exception ex)
                {
                    tr.Abort();
                    result.AppliedCount = 0;
                    result.BackedUpStrokeCount = 0;
                    result.SkippedCount = 0;
                    result.CreatedEntityHandles.Clear();
                    result.ErrorMessage = "写回已整体回滚，未修改图纸：" + ex.Message;
                    return result;
                }
            }

            result.Success = true;
            return result;
        }

        /// <summary>
        /// The backup layer is grey (ACI 8), off and not plotted, so the strokes disappear from
        /// view and print but stay in the drawing. An existing layer is turned off and unlocked.
        /// </summary>
        private static void EnsureBackupLayer(Transaction tr, Database db, string layerName)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            LayerTableRecord layer;
            if (lt.Has(layerName))
            {
                layer = (LayerTableRecord)tr.GetObject(lt[layerName], OpenMode.ForWrite);
            }
            else
            {
                lt.UpgradeOpen();
                layer = new LayerTableRecord { Name = layerName };
                lt.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
            }
            layer.Color = Color.FromColorIndex(ColorMethod.ByAci, TianzhengLayerPolicy.EvidenceColorIndex);
            layer.IsPlottable = false;
            layer.IsOff = true;
            layer.IsLocked = false;
        }
    }
}
