/*
 * Two enums with fixed numeric values. Because aliases share a value, a switch can list only one
 * name per value, and turning a value back into text gives just one of its names.
 */
namespace Drarazo.Core.Processing;

/// <summary>
/// 写回方式：既是翻译设置里的写入方式，也是写回计划中每个操作的模式。同一取值的别名指向同一成员。
/// </summary>
public enum WritebackMode
{
    InPlace = 0,
    ReplaceInPlace = InPlace,
    Replace = InPlace,
    DirectReplace = InPlace,
    BilingualAppend = 1,
    Bilingual = BilingualAppend,
    BilingualStack = BilingualAppend,
    AttributeInstance = 2,
    MultiToOne = 3,
    BlockDefinition = 4,
    Review = 5,
    Skip = 6,
    GroupOnly = 7,
    ReferenceModification = 8
}

/// <summary>双语对照时译文相对原文的位置。</summary>
public enum BilingualPosition
{
    Below = 0,
    Above = 1,
    ABOVE = Above,
    Left = 2,
    LEFT = Left,
    Right = 3,
    RIGHT = Right
}
