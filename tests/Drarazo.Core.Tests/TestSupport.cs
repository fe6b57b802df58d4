using System;
using System.IO;
using Drarazo.Core.Models.Contracts;
using Xunit;

// Several tests set process-wide environment variables (DRARAZO_API_URL, XDG_CONFIG_HOME) and the
// recovery manager shares one static lock, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Drarazo.Core.Tests
{
    /// <summary>A fresh folder under the system temp directory, deleted on dispose.</summary>
    internal sealed class TempDir : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "drarazo-tests-" + Guid.NewGuid().ToString("N"));
        public TempDir() { Directory.CreateDirectory(Path); }
        public string File(string name) => System.IO.Path.Combine(Path, name);
        public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
    }

    /// <summary>Units shaped as SelectionTextExtractor.CreateTranslationUnit builds them (model space, no drawing id).</summary>
    internal static class Units
    {
        public static TranslationUnit Text(string id, string text, double x = 0, double y = 0, double h = 2.5,
            TranslationUnitType type = TranslationUnitType.SingleText, string handle = null, string layer = "0")
        {
            return new TranslationUnit
            {
                UnitId = id,
                UnitType = type,
                SourceText = text,
                NormalizedText = text,
                Locator = new EntityLocator { Handle = handle ?? id, OwnerHandle = "1F", LayoutKey = "Model", SpaceType = SpaceType.ModelSpace },
                Transform = new TransformData { PositionX = x, PositionY = y },
                // Width 0.5 h per character, so a gap between words can be placed exactly.
                BoundingBox = new BoundingBoxData { MinX = x, MinY = y, MaxX = x + text.Length * 0.5 * h, MaxY = y + h },
                LayerName = layer,
                TextHeight = h,
            };
        }

        public static TranslationUnit Translated(string id, string source, string translated, string handle,
            TranslationUnitType type = TranslationUnitType.SingleText)
        {
            var u = Text(id, source, type: type, handle: handle);
            u.ShouldTranslate = ShouldTranslateDecision.Translate;
            u.TranslatedText = translated;
            return u;
        }
    }
}
