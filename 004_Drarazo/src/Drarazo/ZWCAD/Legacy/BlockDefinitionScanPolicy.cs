/*
 * Decides how each block reference met during a scan is handled. Classify turns read outcomes and
 * block flags into a BlockDefinitionKind, and ShouldExtractDefinitionText says which kinds have
 * their definition text extracted. BuildSkipSummary turns the resulting skip counts into one
 * user-facing message.
 */
using System.Collections.Generic;
using System.Linq;

namespace Drarazo.ZWCAD.Legacy
{
    public static class BlockDefinitionScanPolicy
    {
        /// <summary>
        /// Checks run in a fixed order and the first match wins. A failed read of either side gives
        /// UnknownFailClosed even if the block is also external or dynamic, and a dynamic
        /// definition outranks a dynamic reference.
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
            {
                return BlockDefinitionKind.UnknownFailClosed;
            }
            if (isExternalReference)
            {
                return BlockDefinitionKind.ExternalReference;
            }
            if (definitionIsDynamic)
            {
                return BlockDefinitionKind.DynamicDefinition;
            }
            if (referenceIsDynamic)
            {
                return BlockDefinitionKind.DynamicVariant;
            }
            if (!isAnonymous)
            {
                return BlockDefinitionKind.NamedStatic;
            }
            return BlockDefinitionKind.AnonymousStatic;
        }

        /// <summary>
        /// Only named static blocks and dynamic variants return true, so external references,
        /// dynamic definitions, anonymous blocks and unknown kinds all skip extraction.
        /// </summary>
        public static bool ShouldExtractDefinitionText(BlockDefinitionKind kind)
        {
            return kind == BlockDefinitionKind.NamedStatic
                || kind == BlockDefinitionKind.DynamicVariant;
        }

        /// <summary>
        /// Each part is added only when its count is positive. The definitions count is printed
        /// only inside the references part, so all-zero counts give an empty string.
        /// </summary>
        public static string BuildSkipSummary(int references, int definitions, int unknown)
        {
            List<string> parts = new List<string>();
            if (references > 0)
            {
                parts.Add("动态块定义内容安全跳过：" + references + "个引用，"
                    + definitions + "个已识别独立定义（定义内容未送云、不计费）");
            }
            if (unknown > 0)
            {
                parts.Add("块分类读取失败保守跳过：" + unknown
                    + "个引用（定义内容未送云、不计费）");
            }
            return string.Join("；", parts.ToArray());
        }
    }
}
