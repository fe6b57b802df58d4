/*
 * Holds the two caps on a multi-file batch and the messages shown when either is hit. A caller
 * checks the file count with ExceedsFileLimit, then adds files one at a time while
 * ShouldStopAddingFiles returns false, and reports included and deferred files through
 * CharLimitUserMessage.
 */
namespace Drarazo.Core.Processing
{
    /// <summary>
    /// Windows 多选批上限。单文件与<strong>单批有效字符</strong>互不冲突：
    /// 例如选 100 个小文件只要合计不超过 200 万字即可开跑。
    /// 本批有效字符 = 去重、去格式标记、计费规则后的字符数（与估价/计费同源）。
    /// </summary>
    public static class BatchTranslationLimits
    {
        /// <summary>单批最多提交的 DWG 文件数（防误选数百文件）。</summary>
        public const int MaxFilesPerBatch = 100;

        /// <summary>单批本批有效字符上限（去重、过滤后）。</summary>
        public const int MaxBillableCharsPerBatch = 2_000_000;

        public static bool ExceedsFileLimit(int fileCount) => fileCount > MaxFilesPerBatch;

        /// <summary>
        /// 是否应停止继续累加字符（当前已累计 accumulated，下一文件需 nextFile 字符）。
        /// 恰好等于上限可纳入；超过上限则停止。
        /// </summary>
        public static bool ShouldStopAddingFiles(int accumulatedBillableChars, int nextFileBillableChars)
        {
            // Negative counts are clamped to zero, so bad input can neither lower the running
            // total nor make a file look free of characters.
            if (accumulatedBillableChars < 0) accumulatedBillableChars = 0;
            if (nextFileBillableChars < 0) nextFileBillableChars = 0;
            // A total already at or over the cap stops even a file with no billable characters.
            if (accumulatedBillableChars >= MaxBillableCharsPerBatch) return true;
            if (nextFileBillableChars == 0) return false;
            // Example: 1,999,000 + 1,000 = 2,000,000 is not over the cap, so that file is
            // included; with 1,001 the batch stops. The long sum cannot overflow for any two int
            // inputs.
            return (long)accumulatedBillableChars + nextFileBillableChars > MaxBillableCharsPerBatch;
        }

        public static string FileLimitUserMessage(int selectedCount)
        {
            return
                $"本批最多处理 {MaxFilesPerBatch} 个 DWG 文件，当前选中 {selectedCount} 个。\n\n" +
                "请减少文件后分批提交，或联系企业版咨询大客户方案。本次未开始翻译、未扣积分。";
        }

        public static string CharLimitUserMessage(int includedFiles, int deferredFiles, int accumulatedChars)
        {
            // No file fitted, for example because the first file alone is over the cap, so a
            // different message is shown that says nothing will run.
            if (includedFiles <= 0 && deferredFiles > 0)
            {
                return
                    $"本批有效字符上限为 {MaxBillableCharsPerBatch:N0}（去重、过滤后）。\n\n" +
                    "当前待翻文件的有效字符均已超过该上限，无法纳入本批。\n" +
                    "请拆分图纸后分批提交，或联系企业版。本次未开始翻译、未扣积分。";
            }

            return
                $"本批有效字符上限为 {MaxBillableCharsPerBatch:N0}（去重、过滤后）。\n\n" +
                $"已纳入 {includedFiles} 个文件（约 {accumulatedChars:N0} 字符）；" +
                $"另有 {deferredFiles} 个文件请下一批再提交，或联系企业版。\n\n" +
                "本次仅处理已纳入的文件。";
        }
    }
}
