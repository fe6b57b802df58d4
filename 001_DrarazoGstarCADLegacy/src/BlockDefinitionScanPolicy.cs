using System.Collections.Generic;
using GdbObjectId = Gssoft.Gscad.DatabaseServices.ObjectId;

namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>Classification decisions for block references.</summary>
    public static class BlockDefinitionScanPolicy
    {
        /// <summary>
        /// The order of the checks decides the result. A read failure overrides every flag, an
        /// external reference comes before any dynamic flag, and a dynamic definition comes before
        /// a dynamic reference.
        /// </summary>
        public static BlockDefinitionKind Classify(
            bool referenceReadOk,
            bool definitionReadOk,
            bool isAnonymous,
            bool referenceIsDynamic,
            bool definitionIsDynamic,
            bool isExternalReference)
        {
            if (!referenceReadOk || !definitionReadOk)
                return BlockDefinitionKind.UnknownFailClosed;
            if (isExternalReference)
                return BlockDefinitionKind.ExternalReference;
            if (definitionIsDynamic)
                return BlockDefinitionKind.DynamicDefinition;
            // A static instance of a dynamic block carries GUID/property overrides in its
            // reference, while its text content remains in the shared definition. Treating it as
            // ordinary static data would emit/bill an unsafe unit in the definition language.
            if (referenceIsDynamic)
                return BlockDefinitionKind.DynamicVariant;
            if (!isAnonymous)
                return BlockDefinitionKind.NamedStatic;
            return BlockDefinitionKind.AnonymousStatic;
        }

        /// <summary>
        /// Definition text is extracted only for these two kinds. The other kinds never have
        /// definition text extracted.
        /// </summary>
        public static bool ShouldExtractDefinitionText(BlockDefinitionKind kind)
        {
            return kind == BlockDefinitionKind.NamedStatic ||
                   kind == BlockDefinitionKind.DynamicVariant;
        }

        /// <summary>
        /// Returns an empty string when both references and unknown are zero. The definitions count
        /// appears only inside the references part. When both parts are present they are joined
        /// with a full-width semicolon.
        /// </summary>
        public static string BuildSkipSummary(int references, int definitions, int unknown)
        {
            var parts = new List<string>();
            if (references > 0)
                parts.Add(string.Format(
                    "动态块定义内容安全跳过：{0}个引用，{1}个已识别独立定义（定义内容未送云、不计费）",
                    references, definitions));
            if (unknown > 0)
                parts.Add(string.Format(
                    "块分类读取失败保守跳过：{0}个引用（定义内容未送云、不计费）",
                    unknown));
            return string.Join("；", parts.ToArray());
        }
    }
}
