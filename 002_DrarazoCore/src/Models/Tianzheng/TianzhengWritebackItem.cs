using System.Collections.Generic;

namespace Drarazo.Core.Models.Tianzheng;

/// <summary>
/// A single candidate region and its recognized text.
/// </summary>
public sealed class TianzhengWritebackItem
{
    /// <summary>Stable identity, matched against the recognition result's GroupId.</summary>
    public string CandidateId { get; set; }

    /// <summary>Text confirmed for write-back.</summary>
    public string ConfirmedText { get; set; }

    /// <summary>Text as read back by the OCR engine.</summary>
    public string RawOcrText { get; set; }

    /// <summary>Handles of the original strokes composing this text.</summary>
    public List<string> StrokeHandles { get; set; }

    public double CenterX { get; set; }
    public double CenterY { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    public double RotationRad { get; set; }

    /// <summary>Layer of the original strokes.</summary>
    public string SourceLayer { get; set; }

    /// <summary>ACI color index (0 = BYBLOCK, 256 = BYLAYER).</summary>
    public int ColorIndex { get; set; }

    public TianzhengTargetEntityType EntityType { get; set; }

    public double? CustomHeight { get; set; }
    public int EstimatedCharCount { get; set; }
    /// <summary>
    /// The applier sets this only to a value within [0, 1], otherwise null.
    /// </summary>
    public double? Confidence { get; set; }
    /// <summary>
    /// Null means not recognized yet, and DefaultSelected treats that as selected.
    /// </summary>
    public TianzhengRecognitionStatus? RecognitionStatus { get; set; }
    public string RecognitionEngine { get; set; }
    public bool SnapToStandardHeight { get; set; }

    public TianzhengWritebackItem()
    {
        // CandidateId stays null here, and items without an id are skipped when recognition
        // results are applied.
        StrokeHandles = new List<string>();
        SourceLayer = "0";
        ConfirmedText = string.Empty;
        RawOcrText = string.Empty;
        ColorIndex = 256; // BYLAYER
        EntityType = TianzhengTargetEntityType.DBText;
    }

    public override string ToString()
    {
        return $"[{CandidateId}] '{ConfirmedText}' at ({CenterX:F2}, {CenterY:F2}) ({StrokeHandles.Count} strokes)";
    }
}
