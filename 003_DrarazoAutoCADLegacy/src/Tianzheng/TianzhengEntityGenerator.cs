/*
 * Turns a TianzhengWritebackItem into a new DBText or MText entity carrying the confirmed text, a
 * height derived from the item's box or custom height, its rotation, source layer and a resolved
 * color. CreateEntity picks the type from EntityType, and both builders share ResolveTextHeight
 * and ApplyResolvedColor. The entities are only built here; nothing in this class adds them to a
 * database or transaction.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Drarazo.Core.Models.Tianzheng;
using Drarazo.Core.Processing.Tianzheng;

namespace Drarazo.AutoCAD.Legacy.Tianzheng
{
    /// <summary>
    /// Builds DBText / MText entities from tianzheng write-back items.
    /// </summary>
    public static class TianzhengEntityGenerator
    {
        public static double CalculateEffectiveTextHeight(double bboxHeight, double? customHeight = null)
        {
            return TianzhengGeometryHelper.CalculateEffectiveTextHeight(bboxHeight, customHeight);
        }

        public static DBText CreateDBText(Database db, TianzhengWritebackItem item)
        {
            if (db == null)
            {
                throw new ArgumentNullException("db");
            }
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            DBText dbText = new DBText();
            // SetDatabaseDefaults runs first so the layer and color set below override the
            // defaults instead of being reset by them.
            dbText.SetDatabaseDefaults(db);
            // Null text becomes an empty string.
            dbText.TextString = item.ConfirmedText ?? string.Empty;
            dbText.Height = ResolveTextHeight(item);
            dbText.Rotation = item.RotationRad;
            
            // A blank SourceLayer keeps the layer assigned by SetDatabaseDefaults.
            if (!string.IsNullOrWhiteSpace(item.SourceLayer))
            {
                dbText.Layer = item.SourceLayer;
            }

            ApplyResolvedColor(dbText, item);

            // The anchor is the left-middle point of the rotated box, computed from its center,
            // width and rotation.
            double anchorX, anchorY;
            TianzhengGeometryHelper.GetLeftMidAnchor(
                item.CenterX, item.CenterY, item.Width, item.RotationRad,
                out anchorX, out anchorY);
            Point3d anchor = new Point3d(anchorX, anchorY, 0.0);
            // With this justification the text is placed by AlignmentPoint, and AdjustAlignment
            // recomputes Position from it for this database.
            dbText.HorizontalMode = TextHorizontalMode.TextLeft;
            dbText.VerticalMode = TextVerticalMode.TextVerticalMid;
            dbText.AlignmentPoint = anchor;
            dbText.Position = anchor;
            dbText.AdjustAlignment(db);

            return dbText;
        }

        public static MText CreateMText(Database db, TianzhengWritebackItem item)
        {
            if (db == null)
            {
                throw new ArgumentNullException("db");
            }
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            MText mText = new MText();
            mText.SetDatabaseDefaults(db);
            mText.Contents = item.ConfirmedText ?? string.Empty;
            mText.TextHeight = ResolveTextHeight(item);
            mText.Rotation = item.RotationRad;
            
            if (!string.IsNullOrWhiteSpace(item.SourceLayer))
            {
                mText.Layer = item.SourceLayer;
            }

            ApplyResolvedColor(mText, item);

            // MText is centered on the box center, so no rotated offset is needed, unlike the
            // DBText left anchor.
            mText.Attachment = AttachmentPoint.MiddleCenter;

            mText.Location = new Point3d(item.CenterX, item.CenterY, 0.0);

            return mText;
        }

        private static double ResolveTextHeight(TianzhengWritebackItem item)
        {
            // The custom height, when set, goes to the helper together with the box height; with
            // SnapToStandardHeight the result is then snapped using 0.12.
            double height = CalculateEffectiveTextHeight(item.Height, item.CustomHeight);
            if (item.SnapToStandardHeight)
            {
                height = TianzhengGeometryHelper.SnapToStandardHeight(height, 0.12);
            }
            return height;
        }

        private static void ApplyResolvedColor(Entity entity, TianzhengWritebackItem item)
        {
            int resolvedColorIndex = TianzhengLayerPolicy.ResolveTextColorIndex(item.ColorIndex, item.Confidence);
            // Only ACI values 1 to 256 are applied, 256 meaning ByLayer; 0 or anything out of
            // range keeps the color from SetDatabaseDefaults.
            if (resolvedColorIndex > 0 && resolvedColorIndex <= 256)
            {
                entity.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, (short)resolvedColorIndex);
            }
        }

        public static Entity CreateEntity(Database db, TianzhengWritebackItem item)
        {
            // Any EntityType other than MText produces a DBText.
            if (item.EntityType == TianzhengTargetEntityType.MText)
            {
                return CreateMText(db, item);
            }
            return CreateDBText(db, item);
        }
    }
}
