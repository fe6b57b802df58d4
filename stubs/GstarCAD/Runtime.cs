// Stand-in for the GstarCAD host's .NET API: Gssoft.Gscad.Runtime (commands, LISP functions, errors, progress).
using System;

namespace Gssoft.Gscad.Runtime
{
    [Flags]
    public enum CommandFlags { Modal = 0, UsePickSet = 2 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(globalName) { }
        public string GlobalName { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    /// <summary>Names the assembly's start class, the one type whose Initialize the host calls.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum ErrorStatus { NotApplicable = 3, InvalidInput = 5, KeyNotFound = 52, NullObjectId = 59, WasErased = 84, FileNotFound = 107, DuplicateRecordName = 149 }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    /// <summary>Every host object: Clone makes a copy outside any database.</summary>
    public class RXObject : IDisposable
    {
        public virtual object Clone() => MemberwiseClone();
        public virtual void Dispose() { }
    }

    public class RXClass
    {
        internal RXClass(string name, string dxfName) { Name = name; DxfName = dxfName; }
        public string Name { get; }
        public string DxfName { get; }
    }

    /// <summary>The status-bar progress meter; here it writes its title and the end to standard output.</summary>
    public class ProgressMeter : IDisposable
    {
        int _limit, _done;
        public void Start(string displayString) => Console.WriteLine(displayString);
        public void SetLimit(int max) => _limit = max;
        public void MeterProgress() => _done++;
        public void Stop() => Console.WriteLine("[" + _done + "/" + _limit + "]");
        public void Dispose() { }
    }
}

namespace Gssoft.Gscad.Windows
{
    public enum DialogResult { None }
}

// The plug-in names these namespaces in using directives but calls nothing in them.
namespace Gssoft.Gscad { internal static class NamespaceMark { } }
namespace Gssoft.Gscad.Internal { internal static class NamespaceMark { } }
namespace Gssoft.Gscad.DatabaseServices.Filters { internal static class NamespaceMark { } }
