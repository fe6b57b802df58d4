/*
 * Finishes batch translation runs and handles related plugin tasks. It cancels a cloud job and
 * records the outcome in retry evidence, writes per-file results as a CSV log, a JSON report and a
 * text summary, and finds the failed files from the latest retry report. A folder check first
 * scans drawings read-only for external reference definitions, unresolved fonts and empty or
 * zero-height text. After a yes/no prompt it erases only that empty text and saves each writable
 * file in place. Client update checks run on background tasks and are shown from AutoCAD's Idle
 * event once the task is done and no command is active, with static fields passing the task and
 * timing from the starter to the handler.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Drarazo.Core.Network;
using Drarazo.Core.Processing;
using Drarazo.Core.Security;
using Drarazo.Core.Translation;
using Drarazo.ModernJson;
using SysIO = System.IO;
using SysWF = System.Windows.Forms;
using SysDrawing = System.Drawing.Drawing2D;
using BrandColor = System.Windows.Media.Color;
using BrandObject = System.Object;
using BrandWpfApp = System.Windows.Application;
using BrandWpfButton = System.Windows.Controls.Button;
using BrandWpfClipboard = System.Windows.Clipboard;
using BrandWpfFontStyles = System.Windows.FontStyles;
using BrandWpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using BrandWpfInput = System.Windows.Input;
using BrandWpfMessageBox = System.Windows.MessageBox;
using BrandWpfMessageBoxButton = System.Windows.MessageBoxButton;
using BrandWpfMessageBoxImage = System.Windows.MessageBoxImage;
using BrandWpfMessageBoxResult = System.Windows.MessageBoxResult;
using BrandWpfOrientation = System.Windows.Controls.Orientation;
using BrandWpfPanel = System.Windows.Controls.Panel;
using BrandWpfStackPanel = System.Windows.Controls.StackPanel;
using BrandWpfTextBox = System.Windows.Controls.TextBox;
using BrandWpfThickness = System.Windows.Thickness;
using BrandWpfVisibility = System.Windows.Visibility;
using BrandWpfVisual = System.Windows.Media.Visual;
using BrandWpfWindow = System.Windows.Window;
using BrandRect = Autodesk.AutoCAD.DatabaseServices.Extents3d;

namespace Drarazo.AutoCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>
        /// Calls the cloud cancel synchronously and reduces the result to cancel and
        /// journal-cleanup status strings plus an optional warning. A null job or blank id gives
        /// "not_applicable" for both and leaves JobId unset. Success confirms both. An API error
        /// whose code matches LOCAL_CANCEL_CLEANUP_FAILED (case-insensitive) means the cancel was
        /// confirmed but cleanup is unknown. Every other failure leaves both "unknown". A warning
        /// is set only on failure, and it carries the job id.
        /// </summary>
        private static BatchCancelOutcome CancelBatchJob(JobResponseData job, string reason)
        {
            var outcome = new BatchCancelOutcome();
            if(job==null||string.IsNullOrWhiteSpace(job.id))
            {
                outcome.Cancel="not_applicable";
                outcome.JournalCleanup="not_applicable";
                return outcome;
            }
            outcome.JobId=job.id;
            try
            {
                // Task.Run runs the async call on a pool thread before the caller blocks on it, so
                // the awaited continuation does not need the blocked caller's context.
                Task.Run(async()=>await _apiClient.CancelJobAsync(job.id,reason)).GetAwaiter().GetResult();
                outcome.Cancel="confirmed";
                outcome.JournalCleanup="confirmed";
            }
            catch(DrarazoApiException ex)
            {
                if(string.Equals(ex.ErrorCode,"LOCAL_CANCEL_CLEANUP_FAILED",StringComparison.OrdinalIgnoreCase))
                {
                    outcome.Cancel="confirmed";
                    outcome.JournalCleanup="unknown";
                    outcome.Warning="；服务端已确认取消，但本地恢复记录未清理，请勿重新提交；任务编号："+job.id;
                }
                else
                {
                    outcome.Cancel="unknown";
                    outcome.JournalCleanup="unknown";
                    outcome.Warning="；云端取消未确认，请核对任务与积分状态，任务编号："+job.id;
                }
            }
            catch
            {
                outcome.Cancel="unknown";
                outcome.JournalCleanup="unknown";
                outcome.Warning="；云端取消未确认，请核对任务与积分状态，任务编号："+job.id;
            }
            return outcome;
        }

        // 修订08 §4.5.1：把取消结果与降级告警写进 retryEvidence（action mutation 模式）。
        private static string ApplyCancelEvidence(JobResponseData job,string reason,Action<Action<BatchRetryEvidence>> persistEvidence)
        {
            if(persistEvidence==null)throw new ArgumentNullException("persistEvidence");
            // Without a job id no cancel call is made. If submission never started, all three
            // fields become not_applicable. Otherwise, fields that still say nothing applies are
            // raised to unknown or not_requested, since a submission had begun and its remote
            // state was never confirmed.
            if(job==null||string.IsNullOrWhiteSpace(job.id))
            {
                persistEvidence(e=>
                {
                    e.phase="failed";
                    if(e.submission=="not_started")
                    {
                        e.cancel="not_applicable";
                        e.journal_cleanup="not_applicable";
                        e.receipt="not_applicable";
                        return;
                    }
                    if(e.cancel=="not_applicable"||e.cancel=="not_requested")e.cancel="unknown";
                    if(e.journal_cleanup=="not_applicable")e.journal_cleanup="unknown";
                    if(e.receipt=="not_applicable")e.receipt="not_requested";
                });
                // No cancel was attempted, so there is no warning to return.
                return string.Empty;
            }
            // The remote cancel runs first and its outcome is then written through
            // persistEvidence. job_id falls back to job.id, although CancelBatchJob sets JobId
            // whenever the id is non-blank.
            var outcome=CancelBatchJob(job,reason);
            persistEvidence(e=>
            {
                e.phase="failed";
                e.submission="returned";
                e.job_id=outcome.JobId??job.id;
                e.cancel=outcome.Cancel;
                e.journal_cleanup=outcome.JournalCleanup;
                e.receipt="not_requested";
                // persistence keeps saved, may_have_started or unknown. Any other value, including
                // null, is reset to not_started.
                if(e.persistence!="saved"&&e.persistence!="may_have_started"&&e.persistence!="unknown")e.persistence="not_started";
            });
            // A failure warning begins with a full-width semicolon, so it reads as a continuation
            // of other text. Success returns an empty string rather than null.
            return outcome.Warning??string.Empty;
        }

        // ---------- 批量产品化 2026-06-12：进度与汇总 ----------
        private static string FormatDuration(double seconds)
        {
            // Negative input is clamped to zero and fractions are truncated before formatting. For
            // example, 3725.9 becomes 3725 and prints as 01:02:05. Hours are not capped, because
            // D2 is only a minimum width, so 360000 seconds prints as 100:00:00.
            if(seconds<0)seconds=0;
            int s=(int)seconds;
            return string.Format("{0:D2}:{1:D2}:{2:D2}",s/3600,(s%3600)/60,s%60);
        }

        private static string CsvCell(string s)
        {
            s=s??string.Empty;
            // Quotes the cell only when it contains a comma, double quote or line feed, doubling
            // each inner quote: a"b,c becomes "a""b,c". A carriage return on its own does not
            // trigger quoting.
            if(s.Contains(",")||s.Contains("\"")||s.Contains("\n"))
                s="\""+s.Replace("\"","\"\"")+"\"";
            return s;
        }

        private static void WriteBatchCsvHeader(string csvPath)
        {
            // CreateNew throws if the file already exists, so the header is written only to a new
            // report path. UTF8Encoding(true) puts a byte order mark at the start of the file.
            using(var fs=new SysIO.FileStream(csvPath,SysIO.FileMode.CreateNew,SysIO.FileAccess.Write,SysIO.FileShare.None))
            using(var sw=new SysIO.StreamWriter(fs,new UTF8Encoding(true)))
            {
                sw.Write("图名,状态,原文条目,成功写回,积分,耗时秒,输出文件,失败原因,分类,需复核数量\n");
            }
        }

        /// <summary>
        /// Builds one row in the same order as the ten header columns. Text fields pass through
        /// CsvCell, counts are written raw, and elapsed seconds keep one decimal place. The
        /// category comes from BatchPathPolicy using status and error code, and the last column is
        /// the number of review details.
        /// </summary>
        private static void AppendBatchCsvRow(string csvPath,BatchFileResult r)
        {
            var line=string.Join(",",new string[]{
                CsvCell(r.FileName),
                CsvCell(r.Status),
                r.SourceCount.ToString(),
                r.AppliedCount.ToString(),
                r.Points.ToString(),
                r.ElapsedSec.ToString("0.0"),
                CsvCell(r.OutputFile),
                CsvCell(r.ErrorCode),
                CsvCell(BatchPathPolicy.ResultCategory(r.Status,r.ErrorCode)),
                r.ReviewDetails.Count.ToString()
            })+"\n";
            // Each row opens, appends to and closes the file, so rows already written stay on disk
            // if the batch stops partway through.
            SysIO.File.AppendAllText(csvPath,line,new UTF8Encoding(true));
        }

        /// <summary>
        /// Rebuilds the whole report from the full result list on every call instead of appending,
        /// and stores the finished flag exactly as passed in. relative_path receives the same
        /// FileName value as file.
        /// </summary>
        private static void WriteBatchJson(string jsonPath,string folder,string stamp,TranslationOptions options,List<BatchFileResult> results,bool finished)
        {
            var files=new List<Dictionary<string,object>>();
            foreach(var r in results)
            {
                var fileObject=new Dictionary<string,object>
                {
                    {"file",r.FileName},
                    {"relative_path",r.FileName},
                    {"status",r.Status},
                    {"category",BatchPathPolicy.ResultCategory(r.Status,r.ErrorCode)},
                    {"source_count",r.SourceCount},
                    {"applied",r.AppliedCount},
                    {"points",r.Points},
                    {"elapsed_sec",Math.Round(r.ElapsedSec,1)},
                    {"output",r.OutputFile??string.Empty},
                    {"error",r.ErrorCode},
                    {"review_details",r.ReviewDetails}
                };
                // retry_evidence appears only for files that carry evidence, so readers of the
                // JSON must treat this key as optional.
                if(r.RetryEvidence!=null)fileObject["retry_evidence"]=r.RetryEvidence.ToDictionary();
                files.Add(fileObject);
            }
            var doc=new Dictionary<string,object>
            {
                {"folder",folder},
                {"stamp",stamp},
                {"finished",finished},
                {"source_lang",options.SourceLang},
                {"target_lang",options.TargetLang},
                {"domain",options.Domain},
                {"files",files}
            };
            // Serialization and the file write are both delegated to BatchPathPolicy, and the
            // output path comes from the caller.
            BatchPathPolicy.WriteReportAtomically(jsonPath,BatchPathPolicy.SerializeBatchReport(doc));
        }

        /// <summary>
        /// The summary has a heading block, one line counting files per result category with the
        /// total points, a rule of 60 dashes, and then one line per file. totalPoints is taken from
        /// the caller, not summed from results. GroupBy lists categories in the order each first
        /// appears in results, so the tally follows file order.
        /// </summary>
        private static void WriteBatchTxt(string txtPath,string folder,string stamp,TranslationOptions options,List<BatchFileResult> results,int totalPoints)
        {
            var sb=new StringBuilder();
            sb.AppendLine("calravel CAD 批量翻译汇总单");
            sb.AppendLine("文件夹: "+folder);
            sb.AppendLine("时间: "+stamp);
            sb.AppendLine(string.Format("配置: {0} -> {1} | 行业: {2}",options.SourceLang,options.TargetLang,options.Domain));
            sb.AppendLine("文件："+string.Join("，",results.GroupBy(r=>BatchPathPolicy.ResultCategory(r.Status,r.ErrorCode)).Select(g=>g.Key+" "+g.Count()).ToArray())+"；总积分 "+totalPoints);
            sb.AppendLine(new string('-',60));
            foreach(var r in results)
                sb.AppendLine(string.Format("{0} | {1} | 原文{2} 写回{3} 积分{4} {5}s {6}",r.FileName,r.Status,r.SourceCount,r.AppliedCount,r.Points,r.ElapsedSec.ToString("0"),r.ErrorCode));
            BatchPathPolicy.WriteReportAtomically(txtPath,sb.ToString());
        }

        // ====================================================================
        // 批量重做（2026-06-12，引顾问意见）
        // ====================================================================
        private static HashSet<string> ReadLastFailedSet(string folder, IList<string> inputs)
        {
            // Finds the newest retry report in the folder and reads it against the current input
            // list. Both the lookup and the parsing, including what an absent report yields, are
            // left to BatchPathPolicy.
            string report = BatchPathPolicy.FindLatestRetryReport(folder);
            return BatchPathPolicy.ReadRetryReport(folder, inputs, report);
        }

        // ====================================================================
        // 体检/清理 2026-06-12 上午：MSCHECK 图纸体检（反虚报铁律：判定标准确定才报，清理需二次确认）
        // ====================================================================
        private void BroomCheckCore(Document baseDoc,Editor ed)
        {
            // Cancelling the folder dialog or the options dialog, or choosing a folder that no
            // longer exists, ends the command before any drawing is opened.
            string folder=null;
            using(var fbd=new SysWF.FolderBrowserDialog())
            {
                fbd.Description="选择待体检的文件夹（含 *.dwg）";
                if(fbd.ShowDialog()!=SysWF.DialogResult.OK)return;
                folder=fbd.SelectedPath;
            }
            if(string.IsNullOrEmpty(folder)||!SysIO.Directory.Exists(folder))return;
            // The batch options window is reused here, and only its IncludeSub choice is read.
            var dlg=new BatchOptionsWindow("墨鼠CAD · 图纸体检选项",false,false);
            var ok=BrandDialog.ShowModal(dlg);
            if(!ok.GetValueOrDefault())
            {
                BWrite(ed,"\n[墨鼠CAD-体检] 用户已取消。\n");
                return;
            }
            bool includeSub=dlg.IncludeSub;
            var files=EnumerateBatchInputs(folder,includeSub);
            // Sorting case-insensitively fixes the order of the report lines and of the later
            // cleanup pass, whatever order the enumeration returns.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            BWrite(ed,"\n[墨鼠CAD-体检] 第一步只读统计（不修改任何文件），清理需二次确认...\n");
            int total=0;
            var withEmpty=new List<string>();
            foreach(var f in files)
            {
                string name=SysIO.Path.GetFileName(f);
                // The read-only attribute is only reported in this pass. The cleanup pass checks
                // it again and skips such files.
                bool ro=(SysIO.File.GetAttributes(f)&SysIO.FileAttributes.ReadOnly)!=0;
                Database db=null;
                try
                {
                    // Database(false,true) creates an empty database with no document attached, so
                    // the drawing is read without opening it in the editor.
                    db=new Database(false,true);
                    // OpenForReadAndReadShare lets other processes keep reading the file during
                    // the scan. The null argument means no password is supplied.
                    db.ReadDwgFile(f,FileOpenMode.OpenForReadAndReadShare,false,null);
                    int xref=0,missFont=0,emptyTxt=0;
                    var missNames=new List<string>();
                    using(Transaction tr=db.TransactionManager.StartTransaction())
                    {
                        var bt=tr.GetObject(db.BlockTableId,OpenMode.ForRead) as BlockTable;
                        if(bt!=null)
                        {
                            foreach(ObjectId bid in bt)
                            {
                                BlockTableRecord br=null;
                                // A record that fails to open is skipped, so one bad record does
                                // not abort the whole file.
                                try{br=tr.GetObject(bid,OpenMode.ForRead) as BlockTableRecord;}catch{continue;}
                                if(br==null)continue;
                                // Counts block definitions that come from external references, not
                                // the number of places they are inserted.
                                if(br.IsFromExternalReference)xref++;
                            }
                        }
                        var fsTbl=tr.GetObject(db.TextStyleTableId,OpenMode.ForRead) as TextStyleTable;
                        if(fsTbl!=null)
                        {
                            foreach(ObjectId sid in fsTbl)
                            {
                                TextStyleTableRecord fr=null;
                                try{fr=tr.GetObject(sid,OpenMode.ForRead) as TextStyleTableRecord;}catch{continue;}
                                if(fr==null||fr.IsErased)continue;
                                string fsFile=fr.FileName??string.Empty;
                                // A style with no font file name is not checked and not counted as
                                // missing.
                                if(string.IsNullOrWhiteSpace(fsFile))continue;
                                if(!FontAvailable(fsFile))
                                {
                                    missFont++;
                                    // missFont counts every unresolved style, but only the first
                                    // five are kept for naming in the output.
                                    if(missNames.Count<5)missNames.Add(fr.Name+"("+fsFile+")");
                                }
                            }
                        }
                        foreach(ObjectId mid in bt)
                        {
                            BlockTableRecord mr=null;
                            try{mr=tr.GetObject(mid,OpenMode.ForRead) as BlockTableRecord;}catch{continue;}
                            // Entities in model space, paper space layouts and ordinary named
                            // block definitions are counted; anonymous, erased and xref blocks are
                            // skipped. The cleanup
                            // pass uses the same filter, so what it erases matches what was
                            // counted here.
                            if(mr==null||mr.IsErased||(mr.IsAnonymous&&!mr.IsLayout)||mr.IsFromExternalReference)continue;
                            foreach(ObjectId eid in mr)
                            {
                                DBObject obj=null;
                                try{obj=tr.GetObject(eid,OpenMode.ForRead);}catch{continue;}
                                var t=obj as DBText;
                                if(t!=null)
                                {
                                    // DBText counts as empty when its text is blank or its height
                                    // is zero or negative. MText counts as empty only when its
                                    // contents are blank, because MText height is not checked. For
                                    // example, a DBText "A" with height 0 counts, while an MText
                                    // "A" always does not.
                                    if(string.IsNullOrWhiteSpace(t.TextString)||t.Height<=0)emptyTxt++;
                                }
                                else
                                {
                                    var m=obj as MText;
                                    if(m!=null&&string.IsNullOrWhiteSpace(m.Contents))emptyTxt++;
                                }
                            }
                        }
                        // The transaction only read objects, so committing leaves the drawing
                        // unchanged.
                        tr.Commit();
                    }
                    total+=emptyTxt;
                    // Only files with at least one empty text go on the cleanup list, and total
                    // adds up those counts across files.
                    if(emptyTxt>0)withEmpty.Add(f);
                    BWrite(ed,string.Format("\n  {0}：只读={1} 外参={2} 缺字体={3} 空文字={4}",
                        name,ro?"是":"否",xref,missFont,emptyTxt));
                    foreach(var tn in missNames)
                        BWrite(ed,string.Format("\n      缺字体: {0}",tn));
                }
                catch(System.Exception ex)
                {
                    // A file that cannot be opened or read is reported by exception type only. It
                    // never reaches the cleanup list, because the add comes after the read.
                    BWrite(ed,string.Format("\n  {0}：❌ 打不开（{1}），批量会跳过",name,ex.GetType().Name));
                }
                finally
                {
                    // Disposal happens in finally, so each in-memory database is released even
                    // when reading threw.
                    try
                    {
                        if(db!=null)db.Dispose();
                    }
                    catch
                    {
                        // 释放失败不影响体检结果
                    }
                }
            }
            bool doClean=false;
            // The cleanup prompt is shown only when at least one empty text was found, so a clean
            // folder never reaches the second phase.
            if(total>0)
                doClean=AskYesNo(ed,string.Format("\n共发现空文字/零高文字 {0} 处（{1} 个文件）。是否一键清理？（只删空文字，不碰正常图元）[Y/N]",total,withEmpty.Count),true);
            if(total>0&&doClean)
            {
                int cleaned=0;
                foreach(var f in withEmpty)
                {
                    try
                    {
                        // Read-only files are skipped silently at cleanup time, so cleaned can end
                        // up lower than the total reported earlier.
                        bool roFile=(SysIO.File.GetAttributes(f)&SysIO.FileAttributes.ReadOnly)!=0;
                        if(roFile)continue;
                        using(var db=new Database(false,true))
                        {
                            // OpenForReadAndWriteNoShare opens the file without sharing, which
                            // lets it be saved back to the same path below.
                            db.ReadDwgFile(f,FileOpenMode.OpenForReadAndWriteNoShare,false,null);
                            using(Transaction tr=db.TransactionManager.StartTransaction())
                            {
                                var bt=tr.GetObject(db.BlockTableId,OpenMode.ForRead) as BlockTable;
                                foreach(ObjectId bid in bt)
                                {
                                    BlockTableRecord br=null;
                                    try{br=tr.GetObject(bid,OpenMode.ForRead) as BlockTableRecord;}catch{continue;}
                                    if(br==null||br.IsErased||(br.IsAnonymous&&!br.IsLayout)||br.IsFromExternalReference)continue;
                                    // bw records whether the owning block record has already been
                                    // reopened for write. This happens lazily, at most once per
                                    // block and only when an empty text is found. If reopening
                                    // fails, the rest of that block is skipped.
                                    BlockTableRecord bw=null;
                                    foreach(ObjectId eid in br)
                                    {
                                        DBObject obj=null;
                                        try{obj=tr.GetObject(eid,OpenMode.ForRead);}catch{continue;}
                                        bool empty=false;
                                        var t=obj as DBText;
                                        // Emptiness is judged again on the contents read now with
                                        // the same rule as the scan, so a file that changed after
                                        // the scan is cleaned by what it currently holds.
                                        if(t!=null)empty=string.IsNullOrWhiteSpace(t.TextString)||t.Height<=0;
                                        else
                                        {
                                            var m=obj as MText;
                                            if(m!=null)empty=string.IsNullOrWhiteSpace(m.Contents);
                                        }
                                        if(!empty)continue;
                                        if(bw==null)
                                        {
                                            bw=tr.GetObject(bid,OpenMode.ForWrite) as BlockTableRecord;
                                            if(bw==null)break;
                                        }
                                        var wobj=tr.GetObject(eid,OpenMode.ForWrite);
                                        // cleaned counts only the erasures actually made, and an
                                        // entity that is already erased is not counted.
                                        if(wobj!=null&&!wobj.IsErased){wobj.Erase();cleaned++;}
                                    }
                                }
                                tr.Commit();
                            }
                            // The file is overwritten at its original path in the
                            // DwgVersion.AC1032 format, whatever format it was read in. This runs
                            // even when the pass erased nothing.
                            db.SaveAs(f,DwgVersion.AC1032);
                        }
                    }
                    catch
                    {
                        // 单文件清理失败不阻塞，继续下一个文件
                    }
                }
                BWrite(ed,string.Format("\n[墨鼠CAD-体检] 已清理空文字 {0} 处。\n",cleaned));
            }
            BWrite(ed,"\n[墨鼠CAD-体检] 完成：先体检再 MSBATCH，缺字体请先修字体（后续 MSFONT 接上）。\n");
        }

        // 字体体检：判断样式指向的字体文件是否能在系统里找到。
        private static bool FontFileResolves(string fontFile)
        {
            // Forwards to FontAvailable unchanged.
            return FontAvailable(fontFile);
        }
        /// <summary>
        /// A non-null task means the startup check has already started, so it runs at most once per
        /// session. The notice is held back until StartupNoticeDelay has passed after this call.
        /// RunStartupAsync receives the current version string and a delegate that fetches the
        /// latest release from the API base address.
        /// </summary>
        internal static void StartClientUpdateCheck()
        {
            if(_startupUpdateTask!=null)return;
            _startupUpdateNotBeforeUtc=DateTime.UtcNow+StartupNoticeDelay;
            _startupUpdateTask=Task.Run(()=>
            {
                string currentVersion="2.0.3";
                Func<Task<ClientReleaseInfo>> fetchLatest=()=>ClientUpdateService.FetchLatestAsync(_apiClient.BaseUrl);
                return ClientUpdateService.RunStartupAsync(currentVersion,fetchLatest);
            });
            // The handler is attached only after the task field is set, so its null-task guard
            // never fires for a check started here.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle+=OnClientUpdateIdle;
        }

        private static void OnClientUpdateIdle(object sender,EventArgs e)
        {
            Task<ClientUpdateStartupResult> task=_startupUpdateTask;
            // Until the task completes and the delay has passed, the handler returns while staying
            // subscribed, and it is checked again on every Idle event.
            if(task==null||!task.IsCompleted||DateTime.UtcNow<_startupUpdateNotBeforeUtc)return;
            try
            {
                // A non-zero CMDACTIVE means a command is in progress, so the notice waits for a
                // later Idle event instead of interrupting it.
                if(Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE"),CultureInfo.InvariantCulture)!=0)return;
            }
            catch
            {
                // 系统变量读取失败时不阻断，继续展示。
            }
            // The handler unsubscribes before checking the result, so the notice is attempted only
            // once. A faulted or cancelled task, or a null result, ends quietly.
            // _startupUpdateTask is not cleared, so later calls to StartClientUpdateCheck return
            // immediately.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle-=OnClientUpdateIdle;
            if(task.Status!=TaskStatus.RanToCompletion || task.Result==null)return;
            try
            {
                Document doc=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if(doc==null || doc.Editor==null)return;
                string currentVersion="2.0.3";
                ClientUpdateStartupResult result=task.Result;
                // A non-null UpgradedFrom prints an editor line, and also shows a message box when
                // release details for the current version exist. A newer release only adds an
                // editor line pointing to MSUPDATE. Both can happen in the same call.
                if(result.UpgradedFrom != null)
                {
                    doc.Editor.WriteMessage("\n[墨鼠CAD] 已从 "+result.UpgradedFrom+" 升级到 "+currentVersion+"。\n");
                    if(result.CurrentRelease != null)
                    {
                        BrandMessageBox.Show(BuildReleaseText("calravel CAD 已从 "+result.UpgradedFrom+" 升级到 "+currentVersion+"。",result.CurrentRelease,"本次更新内容："),"calravel CAD · 更新完成",BrandWpfMessageBoxButton.OK,BrandWpfMessageBoxImage.None);
                    }
                }
                if(result.NewerRelease != null)
                {
                    doc.Editor.WriteMessage("\n[墨鼠CAD] 发现新版本 "+result.NewerRelease.version+"（当前 "+currentVersion+"），输入 MSUPDATE 查看更新内容。\n");
                }
            }
            catch
            {
                // 启动时的自更新只是体验增强，不能让无关异常打断 CAD 加载。
            }
        }

        /// <summary>
        /// Builds the headline, an optional publication line, a blank line, the notes title, and
        /// then one bulleted line per note. release and release.notes are dereferenced without
        /// checks, so both must be non-null.
        /// </summary>
        private static string BuildReleaseText(string headline,ClientReleaseInfo release,string notesTitle)
        {
            var sb=new StringBuilder(headline);
            if(!string.IsNullOrEmpty(release.published_at))sb.Append("\n发布日期："+release.published_at);
            sb.Append("\n\n"+notesTitle);
            foreach(string note in release.notes)sb.Append("\n· "+note);
            return sb.ToString();
        }

        /// <summary>
        /// The command starts the fetch on a background task and returns at once, and
        /// OnManualUpdateIdle shows the result later. A repeat call while a fetch is still running
        /// only prints a wait message, so at most one manual fetch is in progress.
        /// </summary>
        [CommandMethod("MSUPDATE")]
        public void ShowClientUpdate()
        {
            Document doc=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if(doc==null)return;
            if(_manualUpdateTask!=null && !_manualUpdateTask.IsCompleted)
            {
                doc.Editor.WriteMessage("\n[墨鼠CAD] 正在检查新版本，请稍候...\n");
                return;
            }
            doc.Editor.WriteMessage("\n[墨鼠CAD] 正在检查新版本...");
            // The start time is recorded for the 12-second timeout checked in the Idle handler.
            _manualUpdateStartedUtc=DateTime.UtcNow;
            _manualUpdateTask=Task.Run(()=>ClientUpdateService.FetchLatestAsync(_apiClient.BaseUrl));
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle+=OnManualUpdateIdle;
        }

        private static void OnManualUpdateIdle(object sender,EventArgs e)
        {
            Task<ClientReleaseInfo> task=_manualUpdateTask;
            if(task==null)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle-=OnManualUpdateIdle;
                return;
            }
            // After 12 seconds a fetch that is still running counts as unreachable. For example, a
            // fetch started at t=0 and still running at t=13 gives timedOut true, so reached stays
            // false and the network message is shown. The abandoned task's result is ignored
            // because the field is cleared below.
            bool timedOut=!task.IsCompleted && DateTime.UtcNow-_manualUpdateStartedUtc>TimeSpan.FromSeconds(12);
            if(!task.IsCompleted && !timedOut)return;
            try
            {
                if(Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE"),CultureInfo.InvariantCulture)!=0)return;
            }
            catch
            {
                // 系统变量读取失败时不阻断，继续展示。
            }
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle-=OnManualUpdateIdle;
            Document doc=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the fetch is dropped without any message.
            if(doc==null){_manualUpdateTask=null;return;}
            ClientReleaseInfo latest=null;
            bool reached=false;
            // reached is true only when the fetch finished normally. A fault, cancellation or
            // timeout leaves latest null and reached false, which selects the cannot-connect
            // message.
            if(task.IsCompleted && task.Status==TaskStatus.RanToCompletion)
            {
                reached=true;
                latest=task.Result;
            }
            // The field is cleared before presenting, so a new MSUPDATE can start even if
            // presenting the result throws.
            _manualUpdateTask=null;
            try
            {
                PresentManualUpdateResult(doc,latest,reached);
            }
            catch
            {
                // CAD UI 刷新失败不应该影响 AutoCAD 本身
            }
        }

        /// <summary>
        /// Produces one of three results: no release information, with a message that depends on
        /// reached; already up to date, with the current notes; or a newer version, with a yes/no
        /// prompt to open the download page.
        /// </summary>
        private static void PresentManualUpdateResult(Document doc,ClientReleaseInfo latest,bool reached)
        {
            string currentVersion="2.0.3";
            if(latest == null)
            {
                doc.Editor.WriteMessage(reached
                    ? "\n[墨鼠CAD] 当前版本 "+currentVersion+"，服务端暂未发布更新信息。\n"
                    : "\n[墨鼠CAD] 暂时无法连接更新服务，请检查网络后重试。当前版本 "+currentVersion+"。\n");
                return;
            }
            // A null comparison, such as for a version string the service cannot compare, becomes
            // 0 through GetValueOrDefault and is reported as up to date. So are an equal version
            // (0) and an older one (negative).
            if(ClientUpdateService.CompareVersions(latest.version,currentVersion).GetValueOrDefault()<=0)
            {
                doc.Editor.WriteMessage("\n[墨鼠CAD] 当前已是最新版本 "+currentVersion+"。\n");
                BrandMessageBox.Show(BuildReleaseText("当前已是最新版本 "+currentVersion+"。",latest,latest.version+" 更新内容："),"calravel CAD · 版本信息",BrandWpfMessageBoxButton.OK,BrandWpfMessageBoxImage.None);
                return;
            }
            doc.Editor.WriteMessage("\n[墨鼠CAD] 发现新版本 "+latest.version+"。\n");
            var answer=BrandMessageBox.Show(
                BuildReleaseText("发现新版本 "+latest.version+"（当前 "+currentVersion+"）。",latest,"更新内容：")+"\n\n安装前请保存图纸并关闭 CAD。是否打开下载页面？",
                "calravel CAD · 发现新版本",
                BrandWpfMessageBoxButton.YesNo,
                BrandWpfMessageBoxImage.None);
            if(answer!=BrandWpfMessageBoxResult.Yes)return;
            Uri downloadUri;
            // Only an absolute http or https URL is opened. Anything else is printed for the user
            // to visit by hand.
            if(!Uri.TryCreate(latest.download_url,UriKind.Absolute,out downloadUri)||(downloadUri.Scheme!=Uri.UriSchemeHttps&&downloadUri.Scheme!=Uri.UriSchemeHttp))
            {
                doc.Editor.WriteMessage("\n[墨鼠CAD] 无法打开浏览器，请手动访问："+latest.download_url+"\n");
                return;
            }
            try
            {
                // UseShellExecute hands the URL to the shell, which opens it with the system's
                // default handler.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(latest.download_url){UseShellExecute=true});
            }
            catch(System.Exception ex)
            {
                doc.Editor.WriteMessage("\n[墨鼠CAD] 无法打开浏览器，请手动访问："+latest.download_url+"（"+ex.Message+"）\n");
            }
        }

        /// <summary>
        /// Shows the enterprise window modally through AutoCAD's ShowModalWindow. Any exception
        /// from creating or showing it is turned into a message box with the exception text, so it
        /// does not propagate out of the command.
        /// </summary>
        public void ConfigureEnterprise()
        {
            try
            {
                var window=new EnterpriseWindow(_apiClient);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(window);
            }
            catch(System.Exception ex)
            {
                BrandMessageBox.Show(ex.Message,"墨鼠企业版",BrandWpfMessageBoxButton.OK,BrandWpfMessageBoxImage.None);
            }
        }
    }
}
