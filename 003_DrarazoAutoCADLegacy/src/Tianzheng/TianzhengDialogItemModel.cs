/*
 * Holds one row of the Tianzheng text confirmation dialog: the recognizer's suggestion, risk and
 * reason and the candidate's measurements, kept apart from the text the user confirms. It also
 * supplies display strings for the size, the stroke count, the risk-tagged suggestion and the
 * recognition status.
 */
using Drarazo.Core.Models.Tianzheng;

namespace Drarazo.AutoCAD.Legacy.Tianzheng
{
    /// <summary>
    /// Row for the confirmation dialog. The recognizer's value stays in ModelSuggestion /
    /// ModelRisk and is shown next to the text the user confirms.
    /// </summary>
    public sealed class TianzhengDialogItemModel
    {
        public string CandidateId { get; set; }
        public string RawOcrText { get; set; }
        public string ModelSuggestion { get; set; }
        public string ModelRisk { get; set; }
        public string ModelReason { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int StrokeCount { get; set; }
        public string SourceLayer { get; set; }
        public TianzhengTargetEntityType TargetType { get; set; }
        public TianzhengRecognitionStatus? RecognitionStatus { get; set; }
        public TianzhengWritebackItem RawItem { get; set; }

        public string ConfirmedText { get; set; }
        public bool HasManualConfirmationEdit { get; set; }
        /// <summary>
        /// New rows start selected, so a row is only left out if the user unticks it.
        /// </summary>
        public bool IsSelected { get; set; } = true;

        /// <summary>
        /// Both sides use one decimal place, for example Width 12.345 and Height 3 give "12.3 ×
        /// 3.0".
        /// </summary>
        public string DimensionDesc => $"{Width:F1} × {Height:F1}";
        public string StrokesDesc => $"{StrokeCount} 笔";

        /// <summary>
        /// Empty when there is no suggestion. The risk is matched case-insensitively: "LOW" shows 低
        /// and "Medium" shows 中, and any other value, including null, shows 高.
        /// </summary>
        public string ModelSuggestionDisplay =>
            string.IsNullOrEmpty(ModelSuggestion) ? string.Empty :
            $"[风险:{(string.Equals(ModelRisk, "low", System.StringComparison.OrdinalIgnoreCase) ? "低" : string.Equals(ModelRisk, "medium", System.StringComparison.OrdinalIgnoreCase) ? "中" : "高")}] {ModelSuggestion}";

        /// <summary>
        /// A null status or an unlisted value shows a dash.
        /// </summary>
        public string StatusDesc => RecognitionStatus switch
        {
            TianzhengRecognitionStatus.Green => "绿·可自动",
            TianzhengRecognitionStatus.NeedsHuman => "黄·待看",
            TianzhengRecognitionStatus.Blocked => "红·不写",
            _ => "—"
        };
    }
}
