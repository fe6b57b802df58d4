using System.Collections.Generic;

namespace Drarazo.Core.Models.Tianzheng;

/// <summary>
/// Outcome of a single write-back transaction against a drawing.
/// </summary>
public sealed class TianzhengWritebackResult
{
    public bool Success { get; set; }
    public string PlanId { get; set; }
    public int AppliedCount { get; set; }
    public int BackedUpStrokeCount { get; set; }
    public int SkippedCount { get; set; }

    /// <summary>Entity handles of the replacement text entities created inside
    /// the drawing.</summary>
    public List<string> CreatedEntityHandles { get; set; }

    public string ErrorMessage { get; set; }

    public List<string> ValidationErrors { get; set; }
    public List<string> ValidationWarnings { get; set; }

    public TianzhengWritebackResult()
    {
        // The lists and ErrorMessage start empty, not null. Success starts false and PlanId null
        // until they are set.
        CreatedEntityHandles = new List<string>();
        ValidationErrors = new List<string>();
        ValidationWarnings = new List<string>();
        ErrorMessage = string.Empty;
    }
}
