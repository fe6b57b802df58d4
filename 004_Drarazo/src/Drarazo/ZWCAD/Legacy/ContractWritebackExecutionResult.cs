/*
 * Carries the outcome of one run as plain settable properties: a success flag, applied, backed-up
 * and skipped counts, applied unit IDs, an error message, and validation errors and warnings.
 */
namespace Drarazo.ZWCAD.Legacy
{
    public sealed class ContractWritebackExecutionResult
    {
        public bool Success { get; set; }

        /// <summary>
        /// Set on its own; nothing here keeps it equal to the number of AppliedUnitIds.
        /// </summary>
        public int AppliedCount { get; set; }

        public System.Collections.Generic.List<string> AppliedUnitIds { get; set; }

        public int BackedUpCount { get; set; }

        public int SkippedCount { get; set; }

        public string ErrorMessage { get; set; }

        public System.Collections.Generic.List<string> ValidationErrors { get; set; }

        public System.Collections.Generic.List<string> ValidationWarnings { get; set; }

        /// <summary>
        /// A new instance starts with empty lists and an empty message rather than nulls, so
        /// entries can be added straight away.
        /// </summary>
        public ContractWritebackExecutionResult()
        {
            ValidationErrors = new System.Collections.Generic.List<string>();
            ValidationWarnings = new System.Collections.Generic.List<string>();
            AppliedUnitIds = new System.Collections.Generic.List<string>();
            ErrorMessage = string.Empty;
        }
    }
}
