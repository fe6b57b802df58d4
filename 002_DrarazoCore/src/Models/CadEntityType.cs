/*
 * Lists CAD entity kinds that carry text; AttributeReference is an alias of Attribute.
 */
namespace Drarazo.Core.Models;

/// <summary>文字所在的 CAD 实体种类。</summary>
public enum CadEntityType
{
    DBText,
    MText,
    Attribute,
    AttributeReference = Attribute,
    TableCell,
    Dimension,
    MLeader
}
