using System;
using System.Collections.Generic;

namespace Drarazo.Core.Models.Tianzheng;

/// <summary>
/// The resolved, user-confirmed unit of work handed to the writer.
/// </summary>
public sealed class TianzhengWritebackPlan
{
    public string PlanId { get; set; }
    public string DrawingId { get; set; }

    /// <summary>SHA-256 of the candidate manifest this plan was derived from.</summary>
    public string SourceManifestSha256 { get; set; }

    public TianzhengBackupMode BackupMode { get; set; }
    public string BackupLayerName { get; set; }

    public int IgnoredLongStrokeCount { get; set; }

    public List<TianzhengWritebackItem> Items { get; set; }

    public TianzhengWritebackPlan()
    {
        // 32 hex digits, no hyphens.
        PlanId = Guid.NewGuid().ToString("N");
        Items = new List<TianzhengWritebackItem>();
        BackupMode = TianzhengBackupMode.MoveToBackupLayer;
        // Same layer name TryConfirm falls back to for a blank name; change both together.
        BackupLayerName = "DRARAZO_TZ_BACKUP";
    }
}
