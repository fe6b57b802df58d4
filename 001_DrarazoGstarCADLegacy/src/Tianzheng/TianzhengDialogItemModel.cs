/*
 * Flattens one recognition candidate into a grid row. The caller sets the raw fields, and the
 * read-only properties turn width, height, stroke count, model risk and recognition status into
 * display strings each time they are read.
 */
using System;
using Drarazo.Core.Models.Tianzheng;

namespace Drarazo.GstarCAD.Legacy.Tianzheng;

/// <summary>
/// View-model row bound to the Tianzheng recognition DataGrid.
/// All text/risk/status display strings are precomputed so WPF bindings stay simple
/// and do not depend on Core DTOs being INotifyPropertyChanged.
/// </summary>
public sealed class TianzhengDialogItemModel
{
    public string CandidateId { get; set; }
    public string RawOcrText { get; set; }
    public string? ModelSuggestion { get; set; }
    public string? ModelRisk { get; set; }
    public string? ModelReason { get; set; }
    public string ConfirmedText { get; set; }
    public bool HasManualConfirmationEdit { get; set; }
    /// <summary>
    /// Every new row starts selected unless the caller sets it false.
    /// </summary>
    public bool IsSelected { get; set; } = true;
    public double Width { get; set; }
    public double Height { get; set; }
    public int StrokeCount { get; set; }
    public string SourceLayer { get; set; }
    public TianzhengTargetEntityType TargetType { get; set; }
    public TianzhengRecognitionStatus? RecognitionStatus { get; set; }
    public TianzhengWritebackItem RawItem { get; set; }

    /// <summary>
    /// Shows one decimal for each value, so Width 12.34 and Height 5 give "12.3 × 5.0".
    /// </summary>
    public string DimensionDesc => string.Format("{0:F1} × {1:F1}", Width, Height);
    public string StrokesDesc => string.Format("{0} 笔", StrokeCount);

    public string ModelSuggestionDisplay
    {
        get
        {
            if (string.IsNullOrEmpty(ModelSuggestion)) return string.Empty;
            // Only "low" and "medium" match, ignoring case; any other risk, null included, falls
            // to the high label, so "LOW" with suggestion "A" gives "[风险:低] A".
            string riskLabel = string.Equals(ModelRisk, "low", StringComparison.OrdinalIgnoreCase) ? "低"
                : string.Equals(ModelRisk, "medium", StringComparison.OrdinalIgnoreCase) ? "中"
                : "高";
            return string.Format("[风险:{0}] {1}", riskLabel, ModelSuggestion);
        }
    }

    public string StatusDesc
    {
        get
        {
            // A missing status and any enum value outside the three named cases both show the
            // dash.
            if (!RecognitionStatus.HasValue) return "—";
            return RecognitionStatus.Value switch
            {
                TianzhengRecognitionStatus.Green => "绿·可自动",
                TianzhengRecognitionStatus.Yellow => "黄·待看",
                TianzhengRecognitionStatus.Red => "红·不写",
                _ => "—"
            };
        }
    }
}
