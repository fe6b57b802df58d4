/*
 * Carries the outcome of a writeback run: a success flag, applied, backed-up and skipped counts,
 * the applied unit ids, an error message, and validation errors and warnings, all starting as
 * false, zero or empty.
 */
using System.Collections.Generic;

namespace Drarazo.GstarCAD.Legacy
{
    public sealed class ContractWritebackExecutionResult
    {
        public bool Success { get; set; } = false;
        public int AppliedCount { get; set; } = 0;
        public List<string> AppliedUnitIds { get; set; } = new List<string>();
        public int BackedUpCount { get; set; } = 0;
        public int SkippedCount { get; set; } = 0;
        public string ErrorMessage { get; set; } = string.Empty;
        public List<string> ValidationErrors { get; set; } = new List<string>();
        public List<string> ValidationWarnings { get; set; } = new List<string>();
    }
}
