namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>
    /// What a block reference's definition is, as BlockDefinitionScanPolicy.Classify decides it.
    /// Unknown and UnknownFailClosed name one value: a definition that could not be read is skipped.
    /// </summary>
    public enum BlockDefinitionKind
    {
        Unknown = 0,
        UnknownFailClosed = Unknown,
        ExternalReference,
        DynamicDefinition,
        DynamicVariant,
        NamedStatic,
        AnonymousStatic
    }
}
