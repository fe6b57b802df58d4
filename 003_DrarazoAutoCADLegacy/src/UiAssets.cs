/*
 * Lazily loads and caches the WPF images used by the legacy UI, a header background and several
 * icons. Each property calls GetAsset for its file the first time it is read and keeps the result
 * in its own static field. GetAsset tries an embedded resource first and then a file on disk, and
 * returns either a frozen bitmap or null.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace Drarazo.AutoCAD.Legacy
{
    public static class UiAssets
    {
        private static ImageSource _headerBg;
        private static ImageSource _iconLang;
        private static ImageSource _iconPlacement;
        private static ImageSource _iconFontColor;
        private static ImageSource _iconIndustry;

        public static ImageSource HeaderBackground
        {
            get
            {
                // A null result isn't cached, so a missing image is looked for again on the next
                // read instead of staying null for good; the other properties behave the same.
                if (_headerBg == null)
                {
                    _headerBg = GetAsset("02_header_background_clean.png");
                }
                return _headerBg;
            }
        }

        public static ImageSource IconLanguage
        {
            get
            {
                if (_iconLang == null)
                {
                    _iconLang = GetAsset("03_icon_language.png");
                }
                return _iconLang;
            }
        }

        public static ImageSource IconPlacement
        {
            get
            {
                if (_iconPlacement == null)
                {
                    _iconPlacement = GetAsset("04_icon_placement.png");
                }
                return _iconPlacement;
            }
        }

        public static ImageSource IconFontColor
        {
            get
            {
                if (_iconFontColor == null)
                {
                    _iconFontColor = GetAsset("05_icon_font_color.png");
                }
                return _iconFontColor;
            }
        }

        public static ImageSource IconIndustry
        {
            get
            {
                if (_iconIndustry == null)
                {
                    _iconIndustry = GetAsset("06_icon_industry.png");
                }
                return _iconIndustry;
            }
        }

        /// <summary>
        /// Looks for the embedded resource "Drarazo.AutoCAD.Legacy.Assets." + fileName first, then
        /// Assets\fileName beside the assembly. Any failure returns null, so callers must handle a
        /// missing image.
        /// </summary>
        public static BitmapSource GetAsset(string fileName)
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string resourceName = "Drarazo.AutoCAD.Legacy.Assets." + fileName;
                
                // The resource stream is disposed at the end of the using block, so the bitmap has
                // to read its pixels before then.
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad decodes the whole image during EndInit, so the bitmap no longer
                        // needs the stream after it closes.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                        // Freezing makes the bitmap read-only and usable from threads other than
                        // the one that loaded it.
                        bitmap.Freeze();
                        return bitmap;
                    }
                }

                // Fallback: manual locate on disk near executing assembly
                string assemblyDir = System.IO.Path.GetDirectoryName(assembly.Location);
                // Reached when no embedded resource has the name; e.g. fileName
                // "03_icon_language.png" is looked for as Assets\03_icon_language.png beside the
                // assembly.
                if (!string.IsNullOrEmpty(assemblyDir))
                {
                    string diskPath = System.IO.Path.Combine(assemblyDir, "Assets", fileName);
                    if (System.IO.File.Exists(diskPath))
                    {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        // OnLoad here too reads the file during EndInit, so the file isn't held
                        // open afterwards.
                        bitmap.UriSource = new Uri(diskPath, UriKind.Absolute);
                        bitmap.EndInit();
                        bitmap.Freeze();
                        return bitmap;
                    }
                }
            }
            catch
            {
                // Ignore exceptions loading icons
            }

            return null;
        }
    }
}
