/*
 * Supplies images for the plugin's WPF interface; each is loaded on first access and cached in a
 * static field. GetAsset first looks for an embedded resource named after the file under a fixed
 * namespace prefix. It then looks for the same file in an Assets folder beside the assembly, and
 * returns null if neither exists or loading fails.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>
    /// UI assets loader that reads images from embedded resources or the filesystem.
    /// </summary>
    public static class UiAssets
    {
        /// <summary>
        /// A null result is not cached, so a missing image is looked up again each time its
        /// property is read.
        /// </summary>
        private static ImageSource _headerBg;
        private static ImageSource _iconLang;
        private static ImageSource _iconPlacement;
        private static ImageSource _iconFontColor;
        private static ImageSource _iconIndustry;

        public static ImageSource HeaderBackground
        {
            get
            {
                if (_headerBg == null) _headerBg = GetAsset("02_header_background_clean.png");
                return _headerBg;
            }
        }

        public static ImageSource IconLanguage
        {
            get
            {
                if (_iconLang == null) _iconLang = GetAsset("03_icon_language.png");
                return _iconLang;
            }
        }

        public static ImageSource IconPlacement
        {
            get
            {
                if (_iconPlacement == null) _iconPlacement = GetAsset("04_icon_placement.png");
                return _iconPlacement;
            }
        }

        public static ImageSource IconFontColor
        {
            get
            {
                if (_iconFontColor == null) _iconFontColor = GetAsset("05_icon_font_color.png");
                return _iconFontColor;
            }
        }

        public static ImageSource IconIndustry
        {
            get
            {
                if (_iconIndustry == null) _iconIndustry = GetAsset("06_icon_industry.png");
                return _iconIndustry;
            }
        }

        public static BitmapSource GetAsset(string fileName)
        {
            try
            {
                // 1. Try embedded resources
                Assembly asm = Assembly.GetExecutingAssembly();
                string resourceName = "Drarazo.GstarCAD.Legacy.Assets." + fileName;
                using (Stream stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        BitmapImage bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad decodes the whole stream during EndInit, which is needed because
                        // the using block disposes the stream right after; Freeze makes the image
                        // read-only and usable from other threads.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = stream;
                        bmp.EndInit();
                        bmp.Freeze();
                        return bmp;
                    }
                }

                // 2. Fallback to the "Assets" directory beside the assembly
                string loc = Path.GetDirectoryName(asm.Location);
                if (!string.IsNullOrEmpty(loc))
                {
                    string path = Path.Combine(loc, "Assets", fileName);
                    if (File.Exists(path))
                    {
                        BitmapImage bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.UriSource = new Uri(path, UriKind.Absolute);
                        bmp.EndInit();
                        bmp.Freeze();
                        return bmp;
                    }
                }
            }
            catch { }
            // Any failure, including an unreadable image, ends here as null rather than an
            // exception reaching the UI.
            return null;
        }
    }
}
