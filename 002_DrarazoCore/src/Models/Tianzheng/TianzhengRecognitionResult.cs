namespace Drarazo.Core.Models.Tianzheng;

/// <summary>
/// Result of OCR recognition for a single candidate.
/// </summary>
public sealed class TianzhengRecognitionResult
{
    public string GroupId { get; set; }
    public string Text { get; set; }
    public double? Confidence { get; set; }
    public string Engine { get; set; }
    /// <summary>
    /// Null means the caller gave no verdict; ResolveStatus then derives the status from text and
    /// confidence alone.
    /// </summary>
    public TianzhengRecognitionStatus? Status { get; set; }

    public TianzhengRecognitionResult()
    {
        GroupId = string.Empty;
        Text = string.Empty;
        Engine = string.Empty;
    }
}
