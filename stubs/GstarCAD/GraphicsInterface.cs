// Stand-in for the GstarCAD host's .NET API: Gssoft.Gscad.GraphicsInterface (transient graphics, fonts).
using System.Collections.Generic;
using Gssoft.Gscad.DatabaseServices;

namespace Gssoft.Gscad.GraphicsInterface
{
    public class Drawable : Gssoft.Gscad.Runtime.RXObject { }

    public enum TransientDrawingMode { DirectTopmost = 1 }

    /// <summary>There is no screen: transients are only kept in a list.</summary>
    public class TransientManager
    {
        internal readonly List<Drawable> Shown = new List<Drawable>();
        public static TransientManager CurrentTransientManager { get; } = new TransientManager();
        public bool AddTransient(Drawable d, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers) { Shown.Add(d); return true; }
        public bool EraseTransient(Drawable d, IntegerCollection viewportNumbers) => Shown.Remove(d);
    }

    public struct FontDescriptor
    {
        /// <summary>
        /// characterSet and pitchAndFamily are dropped here, while the public FontDescriptor keeps
        /// them as its CharacterSet and PitchAndFamily properties.
        /// </summary>
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        {
            TypeFace = typeFace; Bold = bold; Italic = italic;
        }
        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
    }
}
