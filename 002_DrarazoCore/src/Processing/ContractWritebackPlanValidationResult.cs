/*
 * Holds the outcome of checking a contract-level WritebackPlan: validity and execute flags, error
 * and warning lists that the constructor creates empty, and operation counts by category.
 */
using System.Collections.Generic;

namespace Drarazo.Core.Processing;

/// <summary>
/// 契约层 WritebackPlan 校验结果，供 CLI/GUI 在调用 Windows COM 之前展示风险。
/// </summary>
public sealed class ContractWritebackPlanValidationResult
{
    public bool IsValid { get; set; }

    public bool CanExecute { get; set; }

    public List<string> Errors { get; set; }

    public List<string> Warnings { get; set; }

    public int TotalOperationCount { get; set; }

    public int ExecutableOperationCount { get; set; }

    public int ReviewOperationCount { get; set; }

    public int SkipOperationCount { get; set; }

    public ContractWritebackPlanValidationResult()
    {
        Errors = new List<string>();
        Warnings = new List<string>();
    }

    /// <summary>
    /// Checks in priority order: joined errors, then pending review operations, then no executable
    /// ones; a result with none of these still returns a generic refusal.
    /// </summary>
    public string GetExecutionBlockReason()
    {
        if (Errors != null && Errors.Count > 0)
            return string.Join("; ", Errors);
        if (ReviewOperationCount > 0)
            return "review_required";
        if (ExecutableOperationCount <= 0)
            return "no_executable_operations";
        return "execution_not_allowed";
    }
}
