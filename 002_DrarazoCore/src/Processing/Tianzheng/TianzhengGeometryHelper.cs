/*
 * Static geometry for placing recognised text. It derives a text height from a bounding-box height
 * and snaps a height to the nearest standard drafting size. It also maps a rotated box, given by
 * its centre, size and an angle in radians, to its left-middle anchor or its four corners. The
 * methods keep no state and read only constants, so they can be called in any order. The output of
 * CalculateEffectiveTextHeight is a valid input for SnapToStandardHeight.
 */
using System;

namespace Drarazo.Core.Processing.Tianzheng
{
    /// <summary>文字 CAD 几何算法辅助类</summary>
    public static class TianzhengGeometryHelper
    {
        /// <summary>垫肉比例补偿系数 1.3</summary>
        public const double PaddingRatioCompensation = 1.3;

        /// <summary>推断文字高度时，与几个标准字号的容差阈值</summary>
        public const double StandardHeightSnapTolerance = 0.12;

        /// <summary>建筑制图标准字号</summary>
        public static readonly double[] StandardTextHeights = new[] { 2.5, 3.5, 5.0, 7.0 };

        /// <summary>计算有效文字高度 = 包围盒高度 / 1.3。若给定自定义高度则优先使用。</summary>
        public static double CalculateEffectiveTextHeight(double bboxHeight, double? customHeight = null)
        {
            // The custom height wins only when it is strictly positive; a null, zero, negative or
            // NaN custom height falls through to the value derived from the box.
            if (customHeight.HasValue && customHeight.Value > 0.0)
            {
                return customHeight.Value;
            }

            // NaN, infinite, zero or negative box heights all return 2.5, the smallest standard
            // size.
            if (double.IsNaN(bboxHeight) || double.IsInfinity(bboxHeight) || bboxHeight <= 0.0)
            {
                return 2.5; // 安全防御默认文字高度
            }

            // For example, a box height of 4.55 gives 4.55 / 1.3 = 3.5. A box height of 0.39 gives
            // 0.3, which is raised to the 0.5 floor. The result is rounded to three decimals.
            var h = bboxHeight / PaddingRatioCompensation;
            return Math.Round(Math.Max(0.5, h), 3);
        }

        /// <summary>将文字高度按照容差吸附到最接近的建筑制图标准字号（2.5 / 3.5 / 5 / 7）</summary>
        public static double SnapToStandardHeight(double height, double tolerance = StandardHeightSnapTolerance)
        {
            // Invalid heights and a negative tolerance return the input unchanged, with no
            // snapping.
            if (double.IsNaN(height) || double.IsInfinity(height) || height <= 0.0 || tolerance < 0.0)
            {
                return height;
            }

            // If no standard size lies within tolerance, the original height is returned.
            var bestMatch = height;
            var minDelta = double.MaxValue;

            foreach (var std in StandardTextHeights)
            {
                var delta = Math.Abs(height - std);
                // For example, 3.4 is 0.1 from 3.5, which is within 0.12, so it snaps to 3.5,
                // while 3.3 is 0.2 away and stays 3.3. Because of the strict <, a tie keeps the
                // earlier and smaller size: with tolerance 0.5, 3.0 snaps to 2.5.
                if (delta <= tolerance && delta < minDelta)
                {
                    minDelta = delta;
                    bestMatch = std;
                }
            }
            return bestMatch;
        }

        /// <summary>骨架算法：计算左侧中点定位对齐锚点 (Left Mid Alignment)</summary>
        public static void GetLeftMidAnchor(double centerX, double centerY, double width, double rotationRad, out double anchorX, out double anchorY)
        {
            // A negative, NaN or infinite width becomes 0, which puts the anchor on the centre.
            var safeWidth = double.IsNaN(width) || double.IsInfinity(width) || width < 0.0 ? 0.0 : width;
            var halfW = safeWidth * 0.5;

            var cos = Math.Cos(rotationRad);
            var sin = Math.Sin(rotationRad);

            // 在主本地局部坐标下，左中点的偏移量为 (-halfW, 0)
            // 经过旋转矩阵变换后：X_offset = -halfW * cos(theta), Y_offset = -halfW * sin(theta)
            anchorX = centerX - (halfW * cos);
            // For example, centre (10, 0), width 4 and rotation π/2 give halfW 2, cos 0 and sin 1,
            // so the anchor is (10, -2).
            anchorY = centerY - (halfW * sin);
        }

        /// <summary>骨架算法：生成旋转定向文本包围盒的 4 个角点</summary>
        public static void GetOrientedBoxCorners(double centerX, double centerY, double width, double height, double rotationRad, double[] xs, double[] ys)
        {
            // Longer arrays are accepted, and only their first four slots are written.
            if (xs == null || ys == null || xs.Length < 4 || ys.Length < 4)
            {
                throw new ArgumentException("xs/ys 必须至少能放下 4 个角点");
            }

            // Widths and heights below 0.05, including negative ones, are raised to 0.05 so the
            // box always has some extent.
            var halfW = Math.Max(0.05, width) * 0.5;
            var halfH = Math.Max(0.05, height) * 0.5;

            var cos = Math.Cos(rotationRad);
            var sin = Math.Sin(rotationRad);

            // 局部坐标定义：左下 -> 右下 -> 右上 -> 左上
            var localX = new[] { -halfW, halfW, halfW, -halfW };
            var localY = new[] { -halfH, -halfH, halfH, halfH };

            for (var i = 0; i < 4; i++)
            {
                // 旋转矩阵：[x', y'] = [ x*cos - y*sin , x*sin + y*cos ]
                xs[i] = centerX + localX[i] * cos - localY[i] * sin;
                // For example, centre (0, 0), width 2, height 1 and rotation 0 give (-1, -0.5),
                // (1, -0.5), (1, 0.5), (-1, 0.5), running counter-clockwise.
                ys[i] = centerY + localX[i] * sin + localY[i] * cos;
            }
        }
    }
}
