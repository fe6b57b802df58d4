/*
 * Chooses the colour index for written-back text from a recognition confidence and the source
 * entity colour, and fixes the layer name and grey colour for the backup copy of the original
 * strokes. IsLowConfidence is the single test for the 0.85 cut-off. ResolveTextColorIndex builds
 * on it, and TianzhengWritebackValidator calls it too, so its warning and the red colour follow
 * the same rule.
 */
using Drarazo.Core.Models.Tianzheng;

namespace Drarazo.Core.Processing.Tianzheng
{
    /// <summary>文字图层与颜色策略（红色占位语义）</summary>
    /// <remarks>
    /// 低置信度识别结果统一用 1 号红色承接，便于 CAD 校核时一眼定位未确认文本；
    /// 备份原始线条使用 8 号灰色层独立于正文，便于还原；
    /// 高置信度结果按源信息 ColorIndex 继承，未知则回落 256（ByLayer）。
    /// </remarks>
    public static class TianzhengLayerPolicy
    {
        /// <summary>备份原始线条临时层名（灰色）</summary>
        public const string EvidenceLayerName = "DRARAZO_TZ_BACKUP";

        /// <summary>备份原始线条颜色索引（灰色 = 8）</summary>
        public const short EvidenceColorIndex = 8;

        /// <summary>低置信度阈值（低于 0.85 视为低置信，红色占位）</summary>
        public const double LowConfidenceThreshold = 0.85;

        /// <summary>低置信度红色占位颜色索引（红 = 1）</summary>
        public const short LowConfidenceColorIndex = 1;

        /// <summary>判断是否为低置信度（null 或非有限值不视为低置信，仅 0 到阈值之间视为低置信）</summary>
        public static bool IsLowConfidence(double? confidence)
        {
            if (!confidence.HasValue)
            {
                return false;
            }
            var c = confidence.Value;
            if (double.IsNaN(c) || double.IsInfinity(c))
            {
                return false;
            }
            // For example, 0.84 is low and 0.85 is not. A negative value is not low, so it keeps
            // the source colour.
            return c >= 0.0 && c < LowConfidenceThreshold;
        }

        /// <summary>根据置信度与源 ColorIndex 决定正文文字颜色</summary>
        public static int ResolveTextColorIndex(int sourceColorIndex, double? confidence)
        {
            if (IsLowConfidence(confidence))
            {
                return LowConfidenceColorIndex;
            }
            // Indices 1 to 256 pass through, with 256 itself meaning ByLayer. For example, source
            // 0 with confidence 0.9 gives 256, and source 3 with confidence 0.5 gives 1.
            if (sourceColorIndex > 0 && sourceColorIndex <= 256)
            {
                return sourceColorIndex;
            }
            return 256; // ByLayer
        }
    }
}
