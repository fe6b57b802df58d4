/*
 * Holds the data of a merge graph: nodes pair a unit id with its locator, edges record a decision
 * and confidence for a pair of units, and groups collect unit ids under one decision.
 */
using System.Collections.Generic;

namespace Drarazo.Core.Models.Contracts;

/// <summary>段落合并图：节点为翻译单元，边为两两合并决策，组为聚类结果。</summary>
public class MergeGraph
{
    public string GraphId { get; set; } = string.Empty;
    public List<MergeNode> Nodes { get; set; } = new List<MergeNode>();
    public List<MergeEdge> Edges { get; set; } = new List<MergeEdge>();
    public List<MergeGroup> Groups { get; set; } = new List<MergeGroup>();
}

public class MergeNode
{
    public string UnitId { get; set; } = string.Empty;
    /// <summary>
    /// Unlike TranslationUnit.Locator, this has no initializer and stays null until assigned.
    /// </summary>
    public EntityLocator Locator { get; set; }
}

public class MergeEdge
{
    public string FromUnitId { get; set; } = string.Empty;
    public string ToUnitId { get; set; } = string.Empty;
    public ShouldMergeDecision Decision { get; set; }
    public double Confidence { get; set; }
    /// <summary>
    /// Every edge and group starts with an empty trace, so adding decisions needs no null check.
    /// </summary>
    public DecisionTrace Trace { get; set; } = new DecisionTrace();
}

public class MergeGroup
{
    public string GroupId { get; set; } = string.Empty;
    public List<string> UnitIds { get; set; } = new List<string>();
    public ShouldMergeDecision Decision { get; set; }
    public DecisionTrace Trace { get; set; } = new DecisionTrace();
}

/// <summary>表格线框等分隔线段；OwnerHandle 为空时对所有单元生效。</summary>
public class RulingLine
{
    /// <summary>
    /// The constructor sets only the endpoints; OwnerHandle keeps its empty default.
    /// </summary>
    public RulingLine(double x1, double y1, double x2, double y2) { X1 = x1; Y1 = y1; X2 = x2; Y2 = y2; }

    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
    public string OwnerHandle { get; set; } = string.Empty;
}
