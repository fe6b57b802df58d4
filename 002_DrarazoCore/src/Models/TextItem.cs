using System;

namespace Drarazo.Core.Models;

public class TextItem
{
    /// <summary>
    /// Unique identifier for this item. Backed by a new Guid when the
    /// parameterless constructor is used.
    /// </summary>
    public string ItemId { get; set; }

    /// <summary>
    /// Handle of the drawing entity that this item belongs to.
    /// </summary>
    public string EntityHandle { get; set; }
    public CadEntityType EntityType { get; set; }

    /// <summary>
    /// Text exactly as it appears in the drawing (e.g. contains MText formatting codes).
    /// </summary>
    public string SourceText { get; set; }

    /// <summary>
    /// Cleaned text sent to the translator.
    /// </summary>
    public string CleanedText { get; set; }

    /// <summary>
    /// Translated text produced by the translation engine.
    /// Empty until the translation engine fills it in.
    /// </summary>
    public string TranslatedText { get; set; }

    /// <summary>
    /// Table row (1-based). 0 = unassigned.
    /// </summary>
    public int TableRow { get; set; }

    /// <summary>
    /// Table column (1-based). 0 = unassigned.
    /// </summary>
    public int TableCol { get; set; }

    /// <summary>
    /// Only this constructor generates an ItemId, as 32 hex digits without hyphens. EntityHandle
    /// stays null here.
    /// </summary>
    public TextItem()
    {
        ItemId = Guid.NewGuid().ToString("N");
        SourceText = string.Empty;
        CleanedText = string.Empty;
        TranslatedText = string.Empty;
    }

    /// <summary>
    /// The id is taken as given, even when null. CleanedText starts as a copy of the source text,
    /// not a cleaned one.
    /// </summary>
    public TextItem(string itemId, string sourceText, CadEntityType entityType, string handle = "")
    {
        ItemId = itemId;
        SourceText = sourceText ?? string.Empty;
        CleanedText = sourceText ?? string.Empty;
        TranslatedText = string.Empty;
        EntityType = entityType;
        EntityHandle = handle ?? string.Empty;
    }
}
