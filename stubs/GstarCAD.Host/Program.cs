// Example host: stands in for the CAD program's part. It opens a drawing from the stand-in's text
// form, loads the plug-in, calls its start class's Initialize(), then reads command names from standard input as
// the CAD command line does and runs the matching [CommandMethod] or [LispFunction]. The rest of the
// input answers the commands' prompts. LIST prints the drawing's entities; SAVE path writes them.
// PDFIMPORT stands in for the host's own PDF import (see PdfImport).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using CadApp = Gssoft.Gscad.ApplicationServices.Core.Application;

static class Program
{
    static int Main(string[] args)
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        string drawing = args.Length > 0 ? args[0] : Path.Combine(here, "sample-drawing.txt");
        string plugin = args.Length > 1 ? args[1] : Path.Combine(here, "Drarazo.GstarCAD.Legacy.dll");

        var db = new Database(false, true);
        db.ReadDwgFile(drawing, FileOpenMode.OpenForReadAndReadShare, false, null);
        var doc = new Document(db, drawing);
        CadApp.DocumentManager.MdiActiveDocument = doc;

        Assembly asm = Assembly.LoadFrom(plugin);
        var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        var lisp = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        // WPF windows cannot load under Mono; the host looks at every type that does.
        Type[] types;
        try { types = asm.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
        foreach (Type t in types)
        {
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
            {
                try
                {
                    foreach (var c in m.GetCustomAttributes<CommandMethodAttribute>()) commands[c.GlobalName] = m;
                    foreach (var l in m.GetCustomAttributes<LispFunctionAttribute>()) lisp[l.GlobalName] = m;
                }
                catch (FileNotFoundException) { } // a method whose signature names a WPF type
            }
        }
        Type start = StartClass(asm, types);
        if (start != null) ((IExtensionApplication)Activator.CreateInstance(start)).Initialize();
        CadApp.RaiseIdle();

        var instances = new Dictionary<Type, object>();
        Console.Write("\nCommand: ");
        string line;
        while ((line = NextLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) { Console.Write("\nCommand: "); continue; }
            if (Console.IsInputRedirected) Console.WriteLine(line);
            try
            {
                if (line.Equals("LIST", StringComparison.OrdinalIgnoreCase)) List(db);
                else if (line.StartsWith("SAVE ", StringComparison.OrdinalIgnoreCase)) db.SaveAs(line.Substring(5).Trim(), DwgVersion.Current);
                else if (line.StartsWith("(")) RunLisp(doc, lisp, instances, line);
                else if (line.TrimStart('-', '_', '.').Equals("PDFIMPORT", StringComparison.OrdinalIgnoreCase)) doc.ExecuteCommand("PDFIMPORT", () => PdfImport(db));
                else if (commands.TryGetValue(line, out MethodInfo m))
                    doc.ExecuteCommand(line.ToUpperInvariant(), () => m.Invoke(Target(m, instances), null));
                else Console.WriteLine("Unknown command \"" + line + "\".");
            }
            catch (TargetInvocationException ex) { Console.WriteLine("\n" + ex.InnerException); }
            catch (System.Exception ex) { Console.WriteLine("\n" + ex.Message); }
            CadApp.RaiseIdle();
            Console.Write("\nCommand: ");
        }
        Console.WriteLine();
        return 0;
    }

    /// <summary>
    /// The one start class, as the CAD program picks it: the type the assembly's ExtensionApplication attribute names,
    /// else the first IExtensionApplication among its types.
    /// </summary>
    static Type StartClass(Assembly asm, Type[] types)
    {
        var named = asm.GetCustomAttribute<ExtensionApplicationAttribute>();
        if (named != null) return named.Type;
        foreach (Type t in types)
        {
            try { if (typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract) return t; }
            catch (TypeLoadException) { } // a type whose fields are WPF types
        }
        return null;
    }

    static Task<string> _stdin;
    static readonly bool Display = Environment.OSVersion.Platform == PlatformID.Win32NT || Environment.GetEnvironmentVariable("DISPLAY") != null;

    /// <summary>
    /// The command line waits as the CAD program's does: text queued by SendStringToExecute first; while standard
    /// input has no line yet, the message loop runs (WinForms timers tick, when there is a display) and Idle is raised.
    /// </summary>
    static string NextLine()
    {
        while (!Editor.HasPending)
        {
            _stdin = _stdin ?? Task.Run(() => Console.In.ReadLine());
            if (_stdin.Wait(50)) { string next = _stdin.Result; _stdin = null; return next; }
            if (Display) System.Windows.Forms.Application.DoEvents();
            CadApp.RaiseIdle();
        }
        return Editor.ReadLine();
    }

    /// <summary>
    /// The host's own PDFIMPORT, not rebuilt. The plug-in sends it bare with FILEDIA 1: the real command opens its import
    /// dialog, which DrarazoGstarPdfAssist fills in (file, page, scale). This one says so and adds one placeholder for
    /// the imported page (its A3 diagonal, 420 x 297), so the plug-in has a page to lay out.
    /// </summary>
    static void PdfImport(Database db)
    {
        Console.WriteLine("PDFIMPORT (stand-in): file, page and scale come from the import dialog; placeholder page added.");
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            var page = new Line(new Point3d(0, 0, 0), new Point3d(420, 297, 0));
            ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(page);
            tr.AddNewlyCreatedDBObject(page, true);
            tr.Commit();
        }
    }

    static object Target(MethodInfo m, Dictionary<Type, object> instances)
    {
        if (m.IsStatic) return null;
        if (!instances.TryGetValue(m.DeclaringType, out object o))
            instances[m.DeclaringType] = o = Activator.CreateInstance(m.DeclaringType);
        return o;
    }

    static void List(Database db)
    {
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in space)
                Console.WriteLine(id.Handle + "\t" + tr.GetObject(id, OpenMode.ForRead));
            tr.Commit();
        }
    }

    /// <summary>(NAME "text" 12 1.5): strings, integers and reals, as the LISP reader passes them.</summary>
    static void RunLisp(Document doc, Dictionary<string, MethodInfo> lisp, Dictionary<Type, object> instances, string line)
    {
        var tokens = Regex.Matches(line.Trim('(', ')', ' '), "\"((?:[^\"\\\\]|\\\\.)*)\"|\\S+").Cast<Match>().ToList();
        if (tokens.Count == 0 || !lisp.TryGetValue(tokens[0].Value, out MethodInfo m))
        {
            Console.WriteLine("; not evaluated: the example host runs only the plug-in's LISP functions");
            return;
        }
        var args = new ResultBuffer();
        foreach (Match t in tokens.Skip(1))
        {
            if (t.Groups[1].Success) args.Add(new TypedValue((int)LispDataType.Text, Regex.Unescape(t.Groups[1].Value)));
            else if (short.TryParse(t.Value, out short i)) args.Add(new TypedValue((int)LispDataType.Int16, i));
            else args.Add(new TypedValue((int)LispDataType.Real, double.Parse(t.Value, CultureInfo.InvariantCulture)));
        }
        bool failed = true;
        try
        {
            object result = m.Invoke(Target(m, instances), new object[] { args });
            failed = false;
            Console.WriteLine(Format(result));
        }
        finally { doc.EndLisp(failed); }
    }

    static string Format(object value)
    {
        if (value == null) return "nil";
        if (value is ResultBuffer rb) return "(" + string.Join(" ", rb.AsArray().Select(v => Format(v.Value))) + ")";
        if (value is string s) return "\"" + s + "\"";
        if (value is bool b) return b ? "T" : "nil";
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
