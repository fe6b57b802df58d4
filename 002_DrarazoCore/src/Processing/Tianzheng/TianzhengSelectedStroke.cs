namespace Drarazo.Core.Processing.Tianzheng
{
    /// <summary>学习工作流：所选几何线条（笔画包围盒）数据结构</summary>
    public sealed class TianzhengSelectedStroke
    {
        /// <summary>实体句柄 (Hex)</summary>
        public string Handle { get; set; }

        /// <summary>WCS 最小 X</summary>
        public double MinX { get; set; }

        /// <summary>WCS 最小 Y</summary>
        public double MinY { get; set; }

        /// <summary>WCS 最大 X</summary>
        public double MaxX { get; set; }

        /// <summary>WCS 最大 Y</summary>
        public double MaxY { get; set; }

        /// <summary>实体所在图层</summary>
        public string Layer { get; set; }

        /// <summary>实体颜色索引（默认 256 ByLayer）</summary>
        public int ColorIndex { get; set; }

        /// <summary>
        /// These defaults make sure a new stroke never holds a null handle or layer. It starts on
        /// layer "0" with ByLayer colour.
        /// </summary>
        public TianzhengSelectedStroke()
        {
            Handle = string.Empty;
            Layer = "0";
            ColorIndex = 256;
        }
    }
}
