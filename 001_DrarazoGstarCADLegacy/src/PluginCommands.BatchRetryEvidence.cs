/*
 * Holds one per-file record of how far a batch translation got, using string fields for stages
 * such as submission, cancel, persistence, receipt and journal cleanup. CreateInitial gives the
 * starting state, Clone copies every field, and ToDictionary and FromDictionary convert to and
 * from a string-keyed map whose keys are the field names. The round trip is not always exact.
 * ToDictionary writes empty strings for null text, while FromDictionary gives missing keys null
 * text or sentinel numbers. The PluginCommands part here declares no members.
 */
using System;
using System.Collections.Generic;

namespace Drarazo.GstarCAD.Legacy
{
    public partial class PluginCommands
    {
    }

    internal sealed class BatchRetryEvidence
    {
        /// <summary>
        /// Field names are written exactly as the dictionary keys used in ToDictionary and
        /// FromDictionary, so renaming a field means changing its key in both places.
        /// </summary>
        public int schema = 1;
        public string run_id = string.Empty;
        public string relative_path = string.Empty;
        public int sequence;
        public string phase = "before_translation";
        public string submission = "not_started";
        public string job_id;
        public string cancel = "not_applicable";
        public string persistence = "not_started";
        public string receipt = "not_applicable";
        public string journal_cleanup = "not_applicable";

        /// <summary>
        /// The result matches a fresh instance's field defaults, except that the two arguments are
        /// filled in. Null arguments become empty strings.
        /// </summary>
        public static BatchRetryEvidence CreateInitial(string runId, string relativePath)
        {
            return new BatchRetryEvidence
            {
                schema = 1,
                run_id = runId ?? string.Empty,
                relative_path = relativePath ?? string.Empty,
                sequence = 0,
                phase = "before_translation",
                submission = "not_started",
                job_id = null,
                cancel = "not_applicable",
                persistence = "not_started",
                receipt = "not_applicable",
                journal_cleanup = "not_applicable"
            };
        }

        /// <summary>
        /// Member-wise copy. Every field is an int or an immutable string, so changing a field on
        /// the copy never affects the original.
        /// </summary>
        public BatchRetryEvidence Clone()
        {
            return new BatchRetryEvidence
            {
                schema = schema,
                run_id = run_id,
                relative_path = relative_path,
                sequence = sequence,
                phase = phase,
                submission = submission,
                job_id = job_id,
                cancel = cancel,
                persistence = persistence,
                receipt = receipt,
                journal_cleanup = journal_cleanup
            };
        }

        /// <summary>
        /// Every key is always written, and job_id is written as null rather than left out. Other
        /// null strings become empty strings.
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            var row = new Dictionary<string, object>
            {
                { "schema", schema },
                { "run_id", run_id ?? string.Empty },
                { "relative_path", relative_path ?? string.Empty },
                { "sequence", sequence },
                { "phase", phase ?? string.Empty },
                { "submission", submission ?? string.Empty },
                { "cancel", cancel ?? string.Empty },
                { "persistence", persistence ?? string.Empty },
                { "receipt", receipt ?? string.Empty },
                { "journal_cleanup", journal_cleanup ?? string.Empty }
            };
            if (job_id != null) row["job_id"] = job_id; else row["job_id"] = null;
            return row;
        }

        /// <summary>
        /// Missing keys do not take CreateInitial's defaults. For example, a row holding only
        /// run_id "r1" gives schema 0, sequence -1, and phase null.
        /// </summary>
        public static BatchRetryEvidence FromDictionary(Dictionary<string, object> row)
        {
            if (row == null) return null;
            var evidence = new BatchRetryEvidence();
            object value;
            // Convert.ToInt32 accepts other boxed numeric types and numeric strings. A non-numeric
            // string throws FormatException.
            evidence.schema = row.TryGetValue("schema", out value) && value != null ? Convert.ToInt32(value) : 0;
            // A key that is present with a null value becomes an empty string, because
            // Convert.ToString of a null object returns empty. An absent key gives null.
            evidence.run_id = row.TryGetValue("run_id", out value) ? Convert.ToString(value) : null;
            evidence.relative_path = row.TryGetValue("relative_path", out value) ? Convert.ToString(value) : null;
            evidence.sequence = row.TryGetValue("sequence", out value) && value != null ? Convert.ToInt32(value) : -1;
            evidence.phase = row.TryGetValue("phase", out value) ? Convert.ToString(value) : null;
            evidence.submission = row.TryGetValue("submission", out value) ? Convert.ToString(value) : null;
            evidence.job_id = row.TryGetValue("job_id", out value) && value != null && !(value is DBNull)
                ? Convert.ToString(value)
                : null;
            // Null, DBNull and empty text all mean no job. For example, a stored job_id of ""
            // reads back as null.
            if (evidence.job_id != null && evidence.job_id.Length == 0) evidence.job_id = null;
            evidence.cancel = row.TryGetValue("cancel", out value) ? Convert.ToString(value) : null;
            evidence.persistence = row.TryGetValue("persistence", out value) ? Convert.ToString(value) : null;
            evidence.receipt = row.TryGetValue("receipt", out value) ? Convert.ToString(value) : null;
            evidence.journal_cleanup = row.TryGetValue("journal_cleanup", out value) ? Convert.ToString(value) : null;
            return evidence;
        }
    }
}
