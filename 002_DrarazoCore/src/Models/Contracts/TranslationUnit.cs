/*
 * Defines the records that move a piece of text through scanning, decision, merge and writeback. A
 * TranslationUnit ties its successive text forms to an EntityLocator, a geometry box, a transform
 * and a decision trace. The string and collection properties start empty rather than null, except
 * where noted.
 */
using System;
using System.Collections.Generic;

namespace Drarazo.Core.Models.Contracts;

/// <summary>扫描、决策、合并与写回之间传递的翻译单元。</summary>
public class TranslationUnit
{
    /// <summary>
    /// Starts at 1 in every record here, so a newly created object carries the current schema
    /// number.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public string UnitId { get; set; } = string.Empty;
    public TranslationUnitType UnitType { get; set; }
    public TranslationUnitStatus Status { get; set; }
    /// <summary>
    /// The text stages are the raw text, a normalized form, a form with placeholders from
    /// ProtectedTokens, and the translation.
    /// </summary>
    public string SourceText { get; set; } = string.Empty;
    public string NormalizedText { get; set; } = string.Empty;
    public string ProtectedText { get; set; } = string.Empty;
    public string TranslatedText { get; set; } = string.Empty;
    public EntityLocator Locator { get; set; } = new EntityLocator();
    public BoundingBoxData BoundingBox { get; set; } = new BoundingBoxData();
    public TransformData Transform { get; set; } = new TransformData();
    public string LayerName { get; set; } = string.Empty;
    public string TextStyleName { get; set; } = string.Empty;
    public double TextHeight { get; set; }
    public RegionType Region { get; set; }
    public string Domain { get; set; } = string.Empty;
    public ShouldTranslateDecision ShouldTranslate { get; set; }
    public List<ProtectedToken> ProtectedTokens { get; set; } = new List<ProtectedToken>();
    /// <summary>
    /// This has no initializer, unlike Locator and Transform, so it is null until a decision step
    /// sets it.
    /// </summary>
    public DecisionTrace DecisionTrace { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
    /// <summary>
    /// Both timestamps are DateTime.MinValue until assigned.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>图纸中实体的稳定定位信息。</summary>
public class EntityLocator
{
    public int SchemaVersion { get; set; } = 1;
    public string DrawingId { get; set; } = string.Empty;
    public string LayoutKey { get; set; } = string.Empty;
    public string Handle { get; set; } = string.Empty;
    public string OwnerHandle { get; set; } = string.Empty;
    public string BlockDefinitionHandle { get; set; } = string.Empty;
    public string BlockReferenceHandle { get; set; } = string.Empty;
    public string AttributeTag { get; set; } = string.Empty;
    /// <summary>
    /// A value of -1 in the row and column means no table cell has been set.
    /// </summary>
    public int TableRow { get; set; } = -1;
    public int TableColumn { get; set; } = -1;
    public SpaceType SpaceType { get; set; }
    public List<string> BlockPath { get; set; } = new List<string>();
}

public class TransformData
{
    public int SchemaVersion { get; set; } = 1;
    /// <summary>4x4 行主序矩阵；未知时为 null。</summary>
    public double[] Matrix { get; set; }
    public double PositionX { get; set; }
    public double PositionY { get; set; }
    public double PositionZ { get; set; }
    public double RotationDeg { get; set; }
    /// <summary>
    /// The scale factors default to 1, so an otherwise unset transform leaves size unchanged.
    /// </summary>
    public double ScaleX { get; set; } = 1.0;
    public double ScaleY { get; set; } = 1.0;
    public double ScaleZ { get; set; } = 1.0;
}

public class BoundingBoxData
{
    /// <summary>
    /// An unset box has every bound at 0.
    /// </summary>
    public double MinX { get; set; }
    public double MinY { get; set; }
    public double MinZ { get; set; }
    public double MaxX { get; set; }
    public double MaxY { get; set; }
    public double MaxZ { get; set; }
}

/// <summary>翻译前被占位符替换、翻译后需还原的片段。</summary>
public class ProtectedToken
{
    public string Token { get; set; } = string.Empty;
    public string OriginalText { get; set; } = string.Empty;
    public ProtectedTokenType Type { get; set; }
}

/// <summary>可审计的单条决策。</summary>
public class DecisionResult
{
    public int SchemaVersion { get; set; } = 1;
    public string DecisionId { get; set; } = string.Empty;
    public string UnitId { get; set; } = string.Empty;
    public DecisionType Type { get; set; }
    public DecisionSource Source { get; set; }
    public string Value { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public string Reason { get; set; } = string.Empty;
    public Dictionary<string, string> Evidence { get; set; } = new Dictionary<string, string>();
    public DateTime CreatedAtUtc { get; set; }
}

public class DecisionTrace
{
    public int SchemaVersion { get; set; } = 1;
    public string UnitId { get; set; } = string.Empty;
    public List<DecisionResult> Decisions { get; set; } = new List<DecisionResult>();
}
