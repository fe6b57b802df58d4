/*
 * Defines the enums used by translation units, merge graphs and writeback contracts. Aliases share
 * one numeric value, so comparing or switching on any alias matches the same member.
 */
namespace Drarazo.Core.Models.Contracts;

/// <summary>翻译单元类型。同一取值的别名指向同一成员。</summary>
public enum TranslationUnitType
{
    /// <summary>
    /// Numbering starts at 1, so default(TranslationUnitType), which is 0, is not a named member.
    /// </summary>
    SingleText = 1,
    DBText = SingleText,
    TextEntity = SingleText,
    MText = 2,
    GroupedText = 3,
    TableCell = 4,
    BilingualTable = TableCell,
    Attribute = 5,
    AttributeReference = Attribute,
    BlockAttribute = Attribute,
    TitleBlockAttribute = Attribute,
    AttributeDefinition = 6,
    BlockNested = 7,
    BlockText = BlockNested,
    BlockTextReference = BlockNested,
    DimensionText = 8,
    Dimension = DimensionText,
    DimensionAnnotation = DimensionText,
    LeaderText = 9,
    Leader = LeaderText,
    MLeader = LeaderText,
    MultiLeader = LeaderText,
    MultiLeaderText = LeaderText
}

public enum TranslationUnitStatus { Detected, Clustered }

public enum ShouldTranslateDecision
{
    /// <summary>
    /// Unknown is the default value of an unset decision.
    /// </summary>
    Unknown = 0,
    LocalFilterCandidate = 1,
    Translate = 2,
    Yes = Translate,
    KeepOriginal = 3,
    No = KeepOriginal,
    Skip = KeepOriginal,
    ContextRequired = 4
}

public enum ShouldMergeDecision { Separate, Merge, NeedContext }

public enum DecisionType { ShouldTranslate, ShouldMerge, WritebackMode, BackupStrategy }

public enum DecisionSource { LocalRule }

public enum ProtectedTokenType { Placeholder, MTextControlCode }

public enum SpaceType { Unknown, ModelSpace, PaperSpace, BlockDefinition }

public enum RegionType { Unknown, Dimension, Leader }

public enum BackupStrategy
{
    /// <summary>
    /// NoBackup is the default for an operation whose strategy is never set. SplitProxy is the same
    /// value as MoveToBackupLayer.
    /// </summary>
    NoBackup = 0,
    CloneEntity = 1,
    FullEntityClone = CloneEntity,
    MoveToBackupLayer = 2,
    SplitProxy = MoveToBackupLayer,
    SnapshotOnly = 3,
    PreserveOriginal = 4
}
