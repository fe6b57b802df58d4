/*
 * Builds a single-line or multi-line text entity from a confirmed writeback item. Both builders
 * share one height rule, take the source layer when one is given, and pick a colour from the
 * item's colour index and confidence. CreateEntity chooses between them by the item's target type.
 * The entities are only created here and are not appended to any database.
 */
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Drarazo.Core.Models.Tianzheng;
using Drarazo.Core.Processing.Tianzheng;
using System;

namespace Drarazo.GstarCAD.Legacy.Tianzheng
{
    public static class TianzhengEntityGenerator
    {
        public static double CalculateEffectiveTextHeight(double bboxHeight, double? customHeight = null)
        {
            return TianzhengGeometryHelper.CalculateEffectiveTextHeight(bboxHeight, customHeight);
        }

        public static DBText CreateDBText(Database db, TianzhengWritebackItem item)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));
            if (item == null) throw new ArgumentNullException(nameof(item));

            var text = new DBText();
            // Defaults come first so the layer, colour and geometry set afterwards override them;
            // an empty or whitespace layer keeps the database's current layer.
            text.SetDatabaseDefaults(db);
            
            text.TextString = item.ConfirmedText ?? string.Empty;
            text.Height = ResolveTextHeight(item);
            text.Rotation = item.RotationRad;
            if (!string.IsNullOrWhiteSpace(item.SourceLayer))
            {
                text.Layer = item.SourceLayer;
            }
            ApplyResolvedColor(text, item);

            // Anchors at the middle of the box's left edge, following its rotation, so with
            // left-and-middle justification the text starts at the box's left side and is centred
            // across its height.
            TianzhengGeometryHelper.GetLeftMidAnchor(item.CenterX, item.CenterY, item.Width, item.RotationRad, out double ax, out double ay);

            var pos = new Point3d(ax, ay, 0);
            text.HorizontalMode = TextHorizontalMode.TextLeft;
            text.VerticalMode = TextVerticalMode.TextVerticalMid;
            // With a non-default justification the alignment point drives placement, and
            // AdjustAlignment recomputes the position from it for this database.
            text.AlignmentPoint = pos;
            text.Position = pos;
            text.AdjustAlignment(db);

            return text;
        }

        public static MText CreateMText(Database db, TianzhengWritebackItem item)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));
            if (item == null) throw new ArgumentNullException(nameof(item));

            var text = new MText();
            text.SetDatabaseDefaults(db);
            
            text.Contents = item.ConfirmedText ?? string.Empty;
            text.TextHeight = ResolveTextHeight(item);
            text.Rotation = item.RotationRad;
            if (!string.IsNullOrWhiteSpace(item.SourceLayer))
            {
                text.Layer = item.SourceLayer;
            }
            ApplyResolvedColor(text, item);

            // Middle-centre attachment lets the box centre serve directly as the location, so no
            // edge anchor is needed, unlike for DBText.
            text.Attachment = AttachmentPoint.MiddleCenter;
            text.Location = new Point3d(item.CenterX, item.CenterY, 0);

            return text;
        }

        private static double ResolveTextHeight(TianzhengWritebackItem item)
        {
            // The helper derives the height from the box height and the optional custom height;
            // with SnapToStandardHeight set, that value goes through the snapping helper with 0.12
            // as its second argument.
            var height = CalculateEffectiveTextHeight(item.Height, item.CustomHeight);
            return item.SnapToStandardHeight
                ? TianzhengGeometryHelper.SnapToStandardHeight(height, 0.12)
                : height;
        }

        private static void ApplyResolvedColor(Entity entity, TianzhengWritebackItem item)
        {
            // Only indexes 1 to 256 are applied; 0, negatives or larger values leave the colour
            // set by SetDatabaseDefaults.
            int colorIndex = TianzhengLayerPolicy.ResolveTextColorIndex(item.ColorIndex, item.Confidence);
            if (colorIndex > 0 && colorIndex <= 256)
            {
                entity.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);
            }
        }

        public static Entity CreateEntity(Database db, TianzhengWritebackItem item)
        {
            // Every target type other than MText yields a DBText.
            if (item.EntityType == TianzhengTargetEntityType.MText)
            {
                return CreateMText(db, item);
            }
            return CreateDBText(db, item);
        }
    }
}
