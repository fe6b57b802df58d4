/*
 * Describes one planned writeback: its operations, the backup manifest recording how each original
 * is kept, and the decision trace. Operations and backup records share OperationId and UnitId.
 */
using System;
using System.Collections.Generic;
using Drarazo.Core.Processing;

namespace Drarazo.Core.Models.Contracts;

/// <summary>一次写回的全部操作及其备份清单。</summary>
public class WritebackPlan
{
    public int SchemaVersion { get; set; } = 1;
    public string PlanId { get; set; } = string.Empty;
    public string DrawingId { get; set; } = string.Empty;
    public List<WritebackOperation> Operations { get; set; } = new List<WritebackOperation>();
    /// <summary>
    /// The manifest and trace start as empty objects, so a new plan can record into them directly.
    /// </summary>
    public BackupManifest BackupManifest { get; set; } = new BackupManifest();
    public DecisionTrace DecisionTrace { get; set; } = new DecisionTrace();
    public DateTime CreatedAtUtc { get; set; }
}

public class WritebackOperation
{
    public string OperationId { get; set; } = string.Empty;
    public string UnitId { get; set; } = string.Empty;
    /// <summary>
    /// Target and Transform have no initializer and are null until set.
    /// </summary>
    public EntityLocator Target { get; set; }
    public WritebackMode Mode { get; set; }
    /// <summary>
    /// Each operation carries its own strategy, and it defaults to NoBackup (0).
    /// </summary>
    public BackupStrategy BackupStrategy { get; set; }
    public string OriginalText { get; set; } = string.Empty;
    public string TranslatedText { get; set; } = string.Empty;
    public TransformData Transform { get; set; }
    public Dictionary<string, string> StyleProperties { get; set; } = new Dictionary<string, string>();
}

public class BackupManifest
{
    public int SchemaVersion { get; set; } = 1;
    public string ManifestId { get; set; } = string.Empty;
    public string DrawingId { get; set; } = string.Empty;
    public List<BackupRecord> Records { get; set; } = new List<BackupRecord>();
}

public class BackupRecord
{
    public string OperationId { get; set; } = string.Empty;
    public string UnitId { get; set; } = string.Empty;
    /// <summary>
    /// Both locators have no initializer and are null until assigned.
    /// </summary>
    public EntityLocator OriginalLocator { get; set; }
    public EntityLocator BackupLocator { get; set; }
    public BackupStrategy Strategy { get; set; }
    public string OriginalSnapshot { get; set; } = string.Empty;
    public string BackupLayerName { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
}
