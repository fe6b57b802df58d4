using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Drarazo.Core.Network;
using Drarazo.Core.Processing;

namespace Drarazo.GstarCAD.Legacy
{
    public partial class PluginCommands
    {
        // 批量单张翻译的云端任务与写回回执状态（TranslateOneDrawing 每张开头重置）。
        private JobResponseData job;
        private QuoteResponseData quote;
        private List<ApiItemPayload> quotedItems;
        private int commitAppliedItemCount;
        private List<string> commitAppliedItemIds;
        private string commitDrawingFingerprint;
        // 当前图纸的选项、图纸身份与证据写入回调，供下列无参步骤使用。
        private TranslationOptions batchOptions;
        private string batchDrawingId;
        private Action<Action<BatchRetryEvidence>> batchEvidence;

        /// <summary>一张图的批量结果：报表 CSV/JSON/TXT 的一行。</summary>
        sealed class BatchFileResult
        {
            public string FileName;
            public string Status;
            public string ErrorCode;
            public string OutputFile;
            public int SourceCount;
            public int AppliedCount;
            public int Points;
            public double ElapsedSec;
            public BatchRetryEvidence RetryEvidence;
            public List<Dictionary<string, string>> ReviewDetails = new List<Dictionary<string, string>>();
        }

        /// <summary>一张图的只读预扫结果与估价。</summary>
        sealed class BatchFilePlan
        {
            public string FilePath;
            public string FileName;
            public string RelativePath;
            public string BlockSkipSummary;
            public bool AlreadyDone;
            public bool OpenFailed;
            public bool DeferredCharLimit;
            public bool EstimateApproximate;
            public int BillableChars;
            public int EstPoints;
            public int StandardPoints;
            public int SkippedAttributeCount;
            public int SkippedAttributeDefinitionCount;
        }

        /// <summary>重试证据写盘失败：终止整批，而不是记成单张失败。</summary>
        sealed class BatchEvidenceWriteException : Exception
        {
            /// <summary>
            /// Takes the inner message so the batch stop reports the original cause.
            /// </summary>
            public BatchEvidenceWriteException(Exception inner) : base(inner.Message, inner) { }
        }

        /// <summary>
        /// Sends the same quotedItems that the job later carries, so the job's items match what was
        /// quoted.
        /// </summary>
        private Task<QuoteResponseData> GetBatchQuoteAsync()
        {
            return _apiClient.GetQuoteAsync(new QuoteRequestPayload
            {
                source_lang = batchOptions.SourceLang,
                target_lang = batchOptions.TargetLang,
                engine = "deepseek",
                domain = batchOptions.Domain,
                items = quotedItems
            });
        }

        // 先落证据：此后云端任务（及其冻结积分）可能已存在。
        private void SaveBatchJob()
        {
            batchEvidence(e => { e.phase = "submission"; e.submission = "may_have_started"; e.cancel = "not_requested"; });
        }

        // 按报价创建云端任务，排队完成后带回译文。
        private void DeleteBatchJob()
        {
            // Blocks until the job returns. Task.Run moves the async call off the calling thread's
            // context, so this wait cannot deadlock on it.
            job = Task.Run(() => _apiClient.CreateJobAsync(new CreateJobRequestPayload
            {
                client_job_id = Guid.NewGuid().ToString("D"),
                quote_id = quote.quote_id,
                drawing_fingerprint = batchDrawingId,
                domain = batchOptions.Domain,
                terms_accepted = batchOptions.TermsAccepted,
                source_lang = batchOptions.SourceLang,
                target_lang = batchOptions.TargetLang,
                items = quotedItems,
                queue_class = "batch"
            })).GetAwaiter().GetResult();
        }

        private void ConfirmExistingJobPaths(BatchRetryEvidence e)
        {
            e.phase = "translated";
            e.submission = "returned";
            // Requires job to be set, i.e. only after the job request has returned.
            e.job_id = job.id;
        }

        // 确认请求发出前：回执结果未知，直到服务端确认。
        private void ConfirmCommitPolicy(BatchRetryEvidence e)
        {
            e.phase = "receipt";
            e.receipt = "unknown";
        }

        private Task<JobResponseData> UpdateBatchJobAsync()
        {
            // Reports what was actually written to the drawing. The job must already exist, and
            // the three commit fields are set by the caller beforehand.
            return _apiClient.CommitJobAsync(job.id, new CommitJobRequestPayload
            {
                applied_item_count = commitAppliedItemCount,
                applied_item_ids = commitAppliedItemIds,
                drawing_fingerprint = commitDrawingFingerprint
            });
        }

        private Task<DrarazoApiClient.EnterpriseLease> AcquireLeaseAsync(EnterpriseSettings enterprise, CancellationToken cancellationToken)
        {
            return _apiClient.CheckEnterpriseAsync(enterprise);
        }
    }
}
