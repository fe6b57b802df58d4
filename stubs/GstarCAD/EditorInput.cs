// Stand-in for the GstarCAD host's .NET API: Gssoft.Gscad.EditorInput (the command line on standard input/output).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;

namespace Gssoft.Gscad.EditorInput
{
    public enum PromptStatus { None = 5000, OK = 5100, Error = -5001, Cancel = -5002, Keyword = -5005 }

    public class PromptOptions
    {
        internal PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AllowNone { get; set; }
    }

    public class KeywordCollection : List<string>
    {
        public string Default { get; set; }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
    }

    public class PromptIntegerOptions : PromptOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public bool AllowDuplicates { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text) { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, int value) : base(status, null) { Value = value; }
        public int Value { get; }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : IEnumerable<SelectedObject>
    {
        readonly ObjectId[] _ids;
        internal SelectionSet(ObjectId[] ids) { _ids = ids; }
        public int Count => _ids.Length;
        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
        public IEnumerator<SelectedObject> GetEnumerator() => _ids.Select(i => new SelectedObject(i)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Keeps entities whose DXF name is in the list given with DxfCode.Start (comma-separated).</summary>
    public class SelectionFilter
    {
        readonly TypedValue[] _values;
        public SelectionFilter(TypedValue[] values) { _values = values; }
        /// <summary>
        /// Only DxfCode.Start entries are tested, by exact name without wildcards. Entries with any
        /// other code, such as a layer name, are ignored, whereas the host filter applies every
        /// code and matches wildcard patterns.
        /// </summary>
        internal bool Accepts(DBObject o) => _values.Where(v => v.TypeCode == (int)DxfCode.Start)
            .All(v => Convert.ToString(v.Value).Split(',').Any(n => string.Equals(n.Trim(), o.GetRXClass().DxfName, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The command line. Messages go to standard output; each prompt reads one line of standard input
    /// (after any text queued by Document.SendStringToExecute). End of input answers Cancel.
    /// A selection answer is <c>all</c> (every entity in model space) or handles (hex) separated by spaces or commas.
    /// </summary>
    public class Editor
    {
        internal static readonly Queue<string> Pending = new Queue<string>();
        readonly Document _doc;
        internal Editor(Document doc) { _doc = doc; }

        public void WriteMessage(string message, params object[] parameter)
            => Console.Write(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));

        /// <summary>The next input line: queued text first, then standard input; null at the end of input.</summary>
        public static string ReadLine() => Pending.Count > 0 ? Pending.Dequeue() : Console.In.ReadLine();

        /// <summary>For the host program: whether text queued by Document.SendStringToExecute waits to be read.</summary>
        public static bool HasPending => Pending.Count > 0;

        string Ask(string prompt)
        {
            Console.Write(prompt);
            string line = ReadLine();
            if (line != null && Console.IsInputRedirected) Console.WriteLine(line);
            return line?.Trim();
        }

        /// <summary>
        /// Empty here; the host regenerates the drawing display.
        /// </summary>
        public void Regen() { }

        public PromptResult GetString(PromptStringOptions options)
        {
            string s = Ask(options.Message);
            if (s != null && !options.AllowSpaces && s.Contains(" ")) s = s.Substring(0, s.IndexOf(' '));
            return new PromptResult(s == null ? PromptStatus.Cancel : PromptStatus.OK, s ?? "");
        }

        /// <summary>Enter gives the default keyword, else None when allowed; an unknown answer asks again.</summary>
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            var kws = options.Keywords;
            while (true)
            {
                string s = Ask(options.Message + " [" + string.Join("/", kws) + "]" + (kws.Default != null ? " <" + kws.Default + ">" : "") + ": ");
                if (s == null) return new PromptResult(PromptStatus.Cancel, "");
                if (s.Length == 0 && kws.Default != null) return new PromptResult(PromptStatus.OK, kws.Default);
                if (s.Length == 0 && options.AllowNone) return new PromptResult(PromptStatus.None, "");
                string k = kws.FirstOrDefault(w => w.StartsWith(s, StringComparison.OrdinalIgnoreCase));
                if (s.Length > 0 && k != null) return new PromptResult(PromptStatus.OK, k);
                Console.WriteLine("Invalid option keyword.");
            }
        }

        /// <summary>Enter gives None when allowed; a number outside the limits asks again.</summary>
        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                string s = Ask(options.Message);
                if (s == null) return new PromptIntegerResult(PromptStatus.Cancel, 0);
                if (s.Length == 0 && options.AllowNone) return new PromptIntegerResult(PromptStatus.None, 0);
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v >= options.LowerLimit && v <= options.UpperLimit)
                    return new PromptIntegerResult(PromptStatus.OK, v);
                Console.WriteLine("Requires an integer between " + options.LowerLimit + " and " + options.UpperLimit + ".");
            }
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        /// <summary>An answer that selects nothing gives Error, as the host does.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            string s = Ask(options.MessageForAdding ?? "\nSelect objects: ");
            if (s == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var db = _doc.Database;
            var space = (BlockTableRecord)db.CurrentSpaceId.Object;
            IEnumerable<ObjectId> ids = s.Equals("all", StringComparison.OrdinalIgnoreCase) ? space
                : s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(h => long.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long v) && db.TryGetObjectId(new Handle(v), out var id) ? id : ObjectId.Null)
                    .Where(id => !id.IsNull && !id.IsErased && id.Object is Entity);
            var chosen = ids.Where(id => filter == null || filter.Accepts(id.Object)).Distinct().ToArray();
            return chosen.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(chosen));
        }
    }
}
