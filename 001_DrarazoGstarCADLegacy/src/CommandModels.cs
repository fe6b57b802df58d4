/*
 * Supplies the font records, repair decisions, an editor command and host detection for a
 * font-repair add-in that runs inside a CAD host. Font sources return RegisteredFontInfo records.
 * One source hands back a supplied list; the other scans installed system fonts, keeps only local
 * static TrueType files and hashes each one. FontRepairGuards turns plain flags and strings into
 * repair decisions, re-verifies candidate files against an expected SHA-256, and locates a font
 * pack folder near the assembly. HostPlatform works out the host from which managed API assemblies
 * are loaded, and maps API versions to year strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;

using Application = Gssoft.Gscad.ApplicationServices.Core.Application;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Runtime;
using Exception = System.Exception;

namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>
    /// Holds one font file: its full path, the hash returned by FontFileInspector.Sha256, and the
    /// family names the file answers to; the sources in this file fill only the first three fields.
    /// </summary>
    internal sealed class RegisteredFontInfo
    {
        internal string FilePath;
        internal string Sha256;
        internal string[] FamilyNames;
        internal string GlyphProbePath;
    }

    #region FontRepairCore

    /// <summary>
    /// 基于给定列表的已注册字体来源。
    /// </summary>
    internal sealed class ListFontRegistrationSource : IFontRegistrationSource
    {
        private readonly IList<RegisteredFontInfo> _fonts;

        internal ListFontRegistrationSource(IList<RegisteredFontInfo> fonts)
        {
            // A null list becomes an empty array, so GetRegisteredFonts never returns null; that
            // array is fixed-size, so a caller that adds to the result would get
            // NotSupportedException.
            _fonts = fonts ?? (IList<RegisteredFontInfo>)Array.Empty<RegisteredFontInfo>();
        }

        public IList<RegisteredFontInfo> GetRegisteredFonts()
        {
            // Returns the very list given to the constructor, so later changes made by its owner
            // show through here.
            return _fonts;
        }
    }

    /// <summary>
    /// 系统字体扫描：经 IFontRegistrationSource 暴露当前 Windows 已安装的真实 TTF，
    /// 按路径去重，只接受本地存在的静态 TrueType 文件，并汇总其字体族名。
    /// </summary>
    internal sealed class SystemFontRegistrationSource : IFontRegistrationSource
    {
        public IList<RegisteredFontInfo> GetRegisteredFonts()
        {
            var list = new List<RegisteredFontInfo>();
            // Several families can resolve to one file; comparing full paths case-insensitively
            // lets only the first family that reaches a path record it.
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in System.Windows.Media.Fonts.SystemFontFamilies)
            {
                // Any exception for one family (glyph lookup, path handling, format check or
                // hashing) is swallowed by the empty catch below, so that family is skipped and
                // the scan goes on.
                try
                {
                    // Only the regular face of each family is looked up, so separate bold or
                    // italic files of the same family are not reached by this scan.
                    var typeface = new System.Windows.Media.Typeface(
                        f,
                        System.Windows.FontStyles.Normal,
                        System.Windows.FontWeights.Normal,
                        System.Windows.FontStretches.Normal);
                    System.Windows.Media.GlyphTypeface tf;
                    if (!typeface.TryGetGlyphTypeface(out tf))
                    {
                        continue;
                    }

                    // Fonts whose URI is not a local file are skipped, because the later steps
                    // need a path on disk.
                    if (!tf.FontUri.IsFile)
                    {
                        continue;
                    }

                    var path = Path.GetFullPath(tf.FontUri.LocalPath);
                    // Short-circuit order matters: a path that doesn't exist never enters
                    // seenPaths, and a path already seen is dropped here.
                    if (!File.Exists(path) || !seenPaths.Add(path))
                    {
                        continue;
                    }

                    // The format check comes before hashing, so only files that will be kept pay
                    // for reading the whole file.
                    if (!FontFileInspector.IsStaticTrueType(path))
                    {
                        continue;
                    }

                    var sha256 = FontFileInspector.Sha256(path);

                    // Family names in every language the font carries, plus the WPF family Source,
                    // with blanks dropped and case-insensitive duplicates removed; for example,
                    // localized names {"Foo"} with Source "foo" yield just ["Foo"].
                    var families = tf.FamilyNames.Values
                        .Where(n => !string.IsNullOrWhiteSpace(n))
                        .Concat(new[] { f.Source })
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                    list.Add(new RegisteredFontInfo
                    {
                        FilePath = path,
                        Sha256 = sha256,
                        FamilyNames = families
                    });
                }
                catch
                {
                }
            }
            return list;
        }
    }

    /// <summary>
    /// 自动修复安全护栏。版本门禁：仅 AutoCAD 且 API 主版本 23..25 放行。
    /// </summary>
    internal static class FontRepairGuards
    {
        /// <summary>
        /// The same font list appears again inline in RecommendedCustomerInstallMessage, so the two
        /// must be kept in step.
        /// </summary>
        internal const string RecommendedCustomerInstallFonts = "Tahoma、Arial 或微软雅黑";

        /// <summary>
        /// A null version is refused before the switch. For the AutoCad kind, Major 24 passes while
        /// 22 or 26 fail; every other kind, Unknown included, returns false.
        /// </summary>
        internal static bool IsAutomaticRepairAllowed(Version hostVersion, CadHostKind hostKind)
        {
            if (hostVersion == null)
            {
                return false;
            }

            switch (hostKind)
            {
                case CadHostKind.AutoCad:
                    return hostVersion.Major >= 23 && hostVersion.Major <= 25;
                case CadHostKind.ZwCad:
                    // 执行路径绝不放行中望
                    return false;
                case CadHostKind.GstarCad:
                    // 浩辰 legacy 绝不作为自动修复目标
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 已验证原名回绑：主字体缺失，且原字体族为空或与主字体名不同。
        /// </summary>
        internal static bool NeedsVerifiedOriginalRebind(bool missing, string mainFont, string nativeFamily)
        {
            // Example: with missing true, a mainFont of "ABC" and a nativeFamily of "abc" compare
            // equal ignoring case, so the result is false; an empty nativeFamily gives true.
            return missing
                && (string.IsNullOrWhiteSpace(nativeFamily)
                    || !string.Equals(mainFont, nativeFamily, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 特殊字形、不安全格式位或会丢字符，任一成立即保持不变。
        /// </summary>
        internal static bool MustRemainUnchanged(
            bool specialFace,
            bool unsafeFormatting,
            bool lostCharacters)
        {
            // Any single true flag is enough to keep the entry as it is.
            return specialFace || unsafeFormatting || lostCharacters;
        }

        /// <summary>
        /// 特殊字形受保护：原名失效时特殊字形也让位（与普通字符一样换可用字体），
        /// 原名完好时才保护原名（编辑原名字形 ≠ 修原名）。
        /// </summary>
        internal static bool ProtectsSpecialFace(bool specialFace, bool originalFontMissing)
        {
            // When the original font is missing, a special face gets no protection at all.
            return specialFace && !originalFontMissing;
        }


        /// <summary>
        /// 样式级「实质性缺失」= 主字体缺失，且字体族本机也没安装。
        /// </summary>
        internal static bool IsStyleLevelEffectivelyMissing(bool mainMissing, bool familyInstalled)
        {
            // Example: main font missing but family installed gives false; that case is the
            // stale-path check below.
            return mainMissing && !familyInstalled;
        }

        /// <summary>
        /// 「陈旧的已安装路径」= 主字体缺失，但字体族本机已安装，且需要原名回绑。
        /// </summary>
        internal static bool IsStyleLevelStalePath(
            bool mainMissing,
            bool familyInstalled,
            string mainFont,
            string fontFamily)
        {
            // mainMissing is already true when the call runs, so the call reduces to its family
            // test: the family is blank or differs from the main font name.
            return mainMissing && familyInstalled
                && NeedsVerifiedOriginalRebind(mainMissing, mainFont, fontFamily);
        }

        /// <summary>
        /// 候选闸门：实质性缺失或可回绑的陈旧路径都算候选；
        /// 外部参照永不重映射；特殊字形受保护。
        /// </summary>
        internal static bool IsStyleLevelMissingCandidate(
            bool effectivelyMissing,
            bool stalePath,
            bool isExternal,
            bool specialFace)
        {
            // External references, and entries that are neither effectively missing nor stale,
            // stop here.
            if (isExternal || (!effectivelyMissing && !stalePath))
            {
                return false;
            }

            // Past the check above, effectivelyMissing or stalePath is true, so
            // ProtectsSpecialFace gets true for originalFontMissing and returns false; this line
            // therefore returns true whatever specialFace is.
            return !ProtectsSpecialFace(specialFace, effectivelyMissing || stalePath);
        }

        internal static string RecommendedCustomerInstallMessage()
        {
            // The text names the same fonts as the constant and tells the user to run MSFONT again
            // once one is installed.
            return "请安装 Windows 字体：Tahoma、Arial 或微软雅黑（任装其一即可）。装好后重新运行 MSFONT 即可继续修复。";
        }

        /// <summary>
        /// 是否值得追加「请安装常见 Windows 字体」提示（仅字体可用性类失败原因）。
        /// </summary>
        internal static bool NeedsCustomerFontInstallHint(string reason)
        {
            // Null or blank reasons never get the hint.
            if (string.IsNullOrWhiteSpace(reason))
            {
                return false;
            }

            // The remaining tests are substring searches, and a hit on any one of them returns
            // true; three use case-sensitive ordinal matching, while the font-name test ignores
            // case.
            if (reason.IndexOf("本机无", StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            if (reason.IndexOf("Tahoma", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (reason.IndexOf("无完整覆盖所需字符", StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            if (reason.IndexOf("无安全可用候选", StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 修复管线内的终判：可回绑集合 = 原集合 − 受保护条目。
        /// </summary>
        internal static List<T> FilterAutomaticallyRebindable<T>(
            IEnumerable<T> entries,
            Func<T, bool> mustRemainUnchanged,
            out int protectedCount)
        {
            // Always returns a fresh list. Null entries or a null predicate give an empty list
            // with protectedCount 0 rather than an exception. Order is kept; for example, five
            // entries with two protected give three entries and a count of 2.
            var remaining = new List<T>();
            protectedCount = 0;
            if (entries == null || mustRemainUnchanged == null)
            {
                return remaining;
            }

            foreach (var entry in entries)
            {
                if (mustRemainUnchanged(entry))
                {
                    protectedCount++;
                    continue;
                }

                remaining.Add(entry);
            }

            return remaining;
        }

        /// <summary>
        /// 候选文件二次核验：路径存在 + 静态 TTF + 校验码匹配（未给校验码时跳过比对）。
        /// </summary>
        internal static bool TryVerifyCandidateFile(string path, string expectedSha256, out string reason)
        {
            // Checks run cheapest first: existence, then TrueType format, then hashing only when a
            // hash is expected; reason stays null on success.
            reason = null;
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    reason = "missing";
                    return false;
                }

                if (!FontFileInspector.IsStaticTrueType(path))
                {
                    reason = "not-static-ttf";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(expectedSha256))
                {
                    return true;
                }

                // A non-blank expected hash must be 64 characters, the hex length of a SHA-256
                // digest, or it is rejected before the file is hashed.
                if (expectedSha256.Length != 64)
                {
                    reason = "bad-expected-sha";
                    return false;
                }

                // The comparison ignores case, so upper- and lower-case hex spellings of the same
                // digest match.
                if (!string.Equals(FontFileInspector.Sha256(path), expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    reason = "sha-mismatch";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Unexpected failures report the exception type name, such as IOException, instead
                // of a fixed code.
                reason = ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// 在程序集目录旁解析 Fonts 字体包：
        /// 两种布局——随包 assemblyDir/Fonts，
        /// 或绑定包 Contents/Fonts（此时 assemblyDir 是 Contents\&lt;bundle&gt;）。
        /// 只取带有 font-pack.xml 的目录；目录本身
        /// 或其父链上的任一目录若为重解析点（链接/联接），一律拒绝。
        /// </summary>
        internal static string ResolveFontPackDirectory(string assemblyDirectory)
        {
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
            {
                return null;
            }

            try
            {
                // The trailing separator is trimmed so that GetFileName below returns the last
                // folder name and not an empty string.
                var asmDir = Path.GetFullPath(assemblyDirectory).TrimEnd(Path.DirectorySeparatorChar);

                // 链路上任一目录是重解析点即拒绝
                for (var walk = asmDir;
                     !string.IsNullOrEmpty(walk);
                     walk = Path.GetDirectoryName(walk))
                {
                    // Walks from the assembly folder up to the drive root, where GetDirectoryName
                    // returns null and ends the loop; only folders that exist are checked.
                    if (Directory.Exists(walk)
                        && (File.GetAttributes(walk) & FileAttributes.ReparsePoint) != 0)
                    {
                        return null;
                    }
                }

                // 1) 随包：assemblyDir/Fonts
                var beside = Path.Combine(asmDir, "Fonts");
                // When a Fonts folder exists beside the assembly, its result decides: if it lacks
                // font-pack.xml, null is returned without trying the bundle layout.
                if (Directory.Exists(beside))
                {
                    return CheckPackDirectory(beside);
                }

                // 2) 绑定包：Contents/Fonts
                var parent = Path.GetDirectoryName(asmDir);
                var bundle = Path.GetFileName(asmDir);
                // Example: an assembly in X\Contents\2021-2024 gives parent X\Contents and pack
                // folder X\Contents\Fonts.
                if (parent == null
                    || !string.Equals(Path.GetFileName(parent), "Contents", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // Only these four exact bundle folder names are accepted, and the comparison is
                // case-sensitive.
                if (bundle != "2019-2020"
                    && bundle != "2021-2024"
                    && bundle != "2025"
                    && bundle != "2026")
                {
                    return null;
                }

                return CheckPackDirectory(Path.Combine(parent, "Fonts"));
            }
            catch
            {
                // Any exception, such as a denied attribute read while walking the chain, results
                // in null, meaning no font pack.
                return null;
            }
        }

        /// <summary>
        /// Returns the given folder only when font-pack.xml exists and neither it nor any ancestor
        /// is a reparse point; otherwise it returns null.
        /// </summary>
        private static string CheckPackDirectory(string fonts)
        {
            var xml = Path.Combine(fonts, "font-pack.xml");
            if (!File.Exists(xml))
            {
                return null;
            }

            // font-pack.xml 及其父链均不可是重解析点
            for (var walk = xml;
                 !string.IsNullOrEmpty(walk);
                 walk = Path.GetDirectoryName(walk))
            {
                // Unlike the caller's loop, no existence test is made here; if GetAttributes
                // throws, the exception reaches the catch in ResolveFontPackDirectory.
                if ((File.GetAttributes(walk) & FileAttributes.ReparsePoint) != 0)
                {
                    return null;
                }
            }

            return fonts;
        }
    }

    #endregion

    #region AcCommands.Glossary

    /// <summary>
    /// 本地字库编辑器命令集
    /// 供用户自定义本地单词库、别名和原理映射关系
    /// </summary>
    public class GlossaryEditorCommands
    {
        /// <summary>
        /// 打开本地字库可视化编辑器窗口
        /// </summary>
        /// <remarks>
        /// 执行 MSGL 命令打开独立的本地字库编辑器
        /// </remarks>
        [CommandMethod("MSGL")]
        public void ShowGlossaryEditor()
        {
            // With no active drawing, doc and ed are null; progress is then not shown, and a
            // failure goes to a message box instead.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;

            try
            {
                if (ed != null)
                {
                    ed.WriteMessage("\n[青石CAD] 正在启动本地字库可视化编辑器 (MSGL)...");
                }

                // The window is created before the inner try so that the fallback below can show
                // the same instance.
                var window = new LocalGlossaryWindow();
                try
                {
                    // 标准模态显示，天然随 CAD 主窗口层级和激活状态管理。
                    Application.ShowModalWindow(window);
                }
                catch
                {
                    // If the host's modal display throws, WPF's own ShowDialog is used instead; an
                    // exception from it reaches the outer catch.
                    window.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage($"\n[青石CAD] 启动本地字库编辑器失败: {ex.Message}");
                }
                else
                {
                    BrandMessageBox.Show("启动本地字库编辑器失败: " + ex.Message, "青石CAD · 错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// 打开本地字库可视化编辑器窗口 (别名)
        /// </summary>
        [CommandMethod("SSGL")]
        public void ShowGlossaryEditorAlias()
        {
            // Same behaviour as MSGL, under a second command name.
            ShowGlossaryEditor();
        }
    }

    #endregion

    #region CommandModels 的 Platform.cs

    /// <summary>
    /// 当前宿主 CAD 平台的运行环境识别与判定。
    /// </summary>
    internal static class HostPlatform
    {
        /// <summary>
        /// 是否运行在 AcCoreConsole 无头 host 下。
        /// </summary>
        public static bool IsHeadless
        {
            get
            {
                try
                {
                    // The Process object is disposed right after its name is read. If the name
                    // can't be read, the host is treated as headless.
                    using (var p = Process.GetCurrentProcess())
                    {
                        return string.Equals(p.ProcessName, "accoreconsole", StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch { return true; }
            }
        }

        /// <summary>
        /// 当前 host 已加载的 CAD 托管 API 模块名（acmgd / accoremgd / ZwManaged / GcCoreMgd / GcMgd / GcDbMgd）。
        /// </summary>
        public static string ModuleName
        {
            get
            {
                try
                {
                    var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                    // Names are tried in this fixed order and the first one found loaded wins;
                    // with both acmgd and accoremgd loaded, the result is acmgd. Every read of
                    // this property scans the loaded assemblies again.
                    foreach (var name in new[] { "acmgd", "accoremgd", "ZwManaged", "GcCoreMgd", "GcMgd", "GcDbMgd" })
                    {
                        foreach (var asm in loadedAssemblies)
                        {
                            try
                            {
                                // A failure reading one assembly's name skips only that assembly.
                                if (string.Equals(asm.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                                {
                                    return name;
                                }
                            }
                            catch { }
                        }
                    }
                    return string.Empty;
                }
                catch { return string.Empty; }
            }
        }

        /// <summary>
        /// 是否中望CAD 主机：仅看 ZwManaged。
        /// </summary>
        public static bool IsZwCad => string.Equals(ModuleName, "ZwManaged", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Any one of the three module names counts.
        /// </summary>
        public static bool IsGstarCad => ModuleName.Equals("GcCoreMgd", StringComparison.OrdinalIgnoreCase)
                                         || ModuleName.Equals("GcMgd", StringComparison.OrdinalIgnoreCase)
                                         || ModuleName.Equals("GcDbMgd", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 是否 AutoCAD：仅看 acmgd/accoremgd。
        /// </summary>
        public static bool IsAutoCad => ModuleName.Equals("acmgd", StringComparison.OrdinalIgnoreCase)
                                        || ModuleName.Equals("accoremgd", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 当前 host 类型，枚举形式。
        /// </summary>
        public static Drarazo.GstarCAD.Legacy.CadHostKind Kind
        {
            get
            {
                // ModuleName yields a single name, so at most one of these checks is true, and the
                // order does not change the result.
                if (IsZwCad) return Drarazo.GstarCAD.Legacy.CadHostKind.ZwCad;
                if (IsGstarCad) return Drarazo.GstarCAD.Legacy.CadHostKind.GstarCad;
                if (IsAutoCad) return Drarazo.GstarCAD.Legacy.CadHostKind.AutoCad;
                return Drarazo.GstarCAD.Legacy.CadHostKind.Unknown;
            }
        }

        /// <summary>
        /// 当前 host 平台的人类可读名称（中望CAD/浩辰CAD/AutoCAD/模块名/CAD）。
        /// </summary>
        public static string DisplayName =>
            IsZwCad ? "中望CAD" :
            IsGstarCad ? "浩辰CAD" :
            IsAutoCad ? "AutoCAD" :
            (!string.IsNullOrEmpty(ModuleName) ? ModuleName : "CAD");

        /// <summary>
        /// 当前 host 的 CAD 年份版本字符串。
        /// 依据 Database 类型所在程序集的版本号。
        /// </summary>
        public static string VersionName
        {
            get
            {
                try
                {
                    // The version is read from the assembly that holds the API's Database type.
                    return MapVersion(typeof(Gssoft.Gscad.DatabaseServices.Database).Assembly.GetName().Version);
                }
                catch { return "unknown"; }
            }
        }

        /// <summary>
        /// CAD-API 版本 → 年份（ZwCad: 24→2024 / 25→2025 / 26→2026；
        /// AutoCAD: 23→2019+次版本 / 24→2021+次版本 / 25→2025+次版本 / 26→2027；否则 unknown）。
        /// </summary>
        public static string MapVersion(Version cadApi)
        {
            // The same version maps differently by host: Major 24 gives "2024" on ZwCad whatever
            // its Minor, but gives 2021 plus Minor on AutoCAD.
            if (cadApi == null) return "unknown";
            if (IsZwCad)
            {
                return cadApi.Major == 24 ? "2024"
                    : cadApi.Major == 25 ? "2025"
                    : cadApi.Major == 26 ? "2026"
                    : "unknown";
            }
            if (IsGstarCad)
            {
                // 浩辰 legacy 绝不能按 AutoCAD 规则误映射
                return "unknown";
            }
            // Worked AutoCAD example: Major 24 with Minor 1 gives 2022, and Major 25 with Minor 0
            // gives 2025; Major 26 ignores Minor entirely.
            if (cadApi.Major == 23) return (2019 + cadApi.Minor).ToString();
            if (cadApi.Major == 24) return (2021 + cadApi.Minor).ToString();
            if (cadApi.Major == 25) return (2025 + cadApi.Minor).ToString();
            if (cadApi.Major == 26) return "2027";
            return "unknown";
        }

        /// <summary>
        /// 当前 host 的 .NET API 描述。
        /// </summary>
        public static string DescribeHost() =>
            DisplayName + "（" + (typeof(object).Assembly.GetName().Name == "mscorlib" ? ".NET Framework 4.8" : ".NET " + Environment.Version.Major) + "）";
    }

    #endregion
}
