// Stand-in for the GstarCAD host's .NET API: Gssoft.Gscad.ApplicationServices (application, documents, command events).
using System;
using System.Collections;
using System.Collections.Generic;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;

namespace Gssoft.Gscad.ApplicationServices
{
    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    /// <summary>A document lock; releasing it does nothing.</summary>
    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>An open drawing. The host program makes one from a Database and sets it active.</summary>
    public class Document
    {
        public Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public string Name { get; }
        public Editor Editor { get; }
        public TransactionManager TransactionManager => Database.TransactionManager;
        public event CommandEventHandler CommandWillStart, CommandEnded, CommandCancelled;
        public event EventHandler LispEnded, LispCancelled;

        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>Queues the text as command-line input: the host program reads it before standard input.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            foreach (var part in command.Split('\n'))
                if (part.Trim().Length > 0) Editor.Pending.Enqueue(part.Trim());
        }

        /// <summary>For the host program: runs a command between CommandWillStart and CommandEnded (CommandCancelled if it throws).</summary>
        public void ExecuteCommand(string globalName, Action command)
        {
            CommandWillStart?.Invoke(this, new CommandEventArgs(globalName));
            Core.Application.SystemVariables["CMDACTIVE"] = 1;
            try { command(); }
            catch { Core.Application.SystemVariables["CMDACTIVE"] = 0; CommandCancelled?.Invoke(this, new CommandEventArgs(globalName)); throw; }
            Core.Application.SystemVariables["CMDACTIVE"] = 0;
            CommandEnded?.Invoke(this, new CommandEventArgs(globalName));
        }

        /// <summary>For the host program: raises LispEnded, or LispCancelled when the call failed.</summary>
        public void EndLisp(bool cancelled) => (cancelled ? LispCancelled : LispEnded)?.Invoke(this, EventArgs.Empty);
    }

    public class DocumentCollection : IEnumerable
    {
        readonly List<Document> _docs = new List<Document>();
        Document _active;

        /// <summary>Setting a document also adds it to the collection.</summary>
        public Document MdiActiveDocument
        {
            get => _active;
            set { if (value != null && !_docs.Contains(value)) _docs.Add(value); _active = value; }
        }
        public int Count => _docs.Count;
        public IEnumerator GetEnumerator() => _docs.GetEnumerator();
    }

    /// <summary>The same application as Core.Application, as the older namespace names it.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static event EventHandler Idle { add => Core.Application.Idle += value; remove => Core.Application.Idle -= value; }
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static bool? ShowModalWindow(System.Windows.Window window) => Core.Application.ShowModalWindow(window);
    }
}

namespace Gssoft.Gscad.ApplicationServices.Core
{
    public static class Application
    {
        internal static readonly Dictionary<string, object> SystemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["CMDACTIVE"] = 0, ["FILEDIA"] = 1, ["MODEMACRO"] = "", ["SYSCODEPAGE"] = "ANSI_936",
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static Version Version { get; } = new Version(25, 0, 0, 0);
        public static event EventHandler Idle;

        /// <summary>For the host program: raises Idle, as the host does when the command line waits.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        /// <summary>Unknown names give null.</summary>
        public static object GetSystemVariable(string name) => SystemVariables.TryGetValue(name, out var v) ? v : null;
        public static void SetSystemVariable(string name, object value) => SystemVariables[name] = value;
        public static bool? ShowModalWindow(System.Windows.Window window) => window.ShowDialog();
    }
}
