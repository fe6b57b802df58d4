using System.Collections.Generic;
using Gssoft.Gscad.DatabaseServices;

namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>
    /// 当前宿主 CAD 平台类型（HostPlatform.Kind）。
    /// </summary>
    internal enum CadHostKind
    {
        /// <summary>
        /// Unknown is the enum's default value, so a kind that was never set reads as Unknown.
        /// </summary>
        Unknown,
        AutoCad,
        ZwCad,
        GstarCad
    }

    /// <summary>
    /// 已注册字体来源：列出本机可用的已注册字体文件（系统扫描或给定列表）。
    /// </summary>
    internal interface IFontRegistrationSource
    {
        IList<RegisteredFontInfo> GetRegisteredFonts();
    }

    /// <summary>
    /// 一条引用某文本样式的文字：对象、所需字符码与受保护标记。
    /// </summary>
    internal sealed class FontTextEntry
    {
        internal ObjectId Id;
        internal int[] Codes;
        internal bool UnsafeFormatting;
        internal bool LostCharacters;
    }

    /// <summary>
    /// 一个文本样式的字体诊断：字体名、缺失情况及引用它的文字。
    /// </summary>
    internal sealed class TextStyleStat
    {
        internal ObjectId StyleId;
        internal string Name;
        internal string FontFamily;
        internal string MainFont;
        internal string BigFont;
        internal bool MainIsTtf;
        internal bool IsExternal;
        internal bool SpecialFace;
        internal bool MainMissing;
        internal bool BigMissing;
        /// <summary>
        /// Created with the stat and readonly, so it is never null; callers add entries rather than
        /// replace the list.
        /// </summary>
        internal readonly List<FontTextEntry> Entries = new List<FontTextEntry>();
    }

    /// <summary>
    /// 一项字体修复：样式原地改写（StyleInPlace），或派生样式并改绑 Targets 中的文字。
    /// </summary>
    internal sealed class FontFix
    {
        internal ObjectId StyleId;
        internal string StyleName;
        internal string Reason;
        internal string From;
        internal string To;
        internal string Family;
        internal string ExpectedSha256;
        internal string PackageFile;
        internal bool StyleInPlace;
        /// <summary>
        /// Starts empty rather than null, so an in-place fix can leave it untouched.
        /// </summary>
        internal List<ObjectId> Targets = new List<ObjectId>();
    }

    /// <summary>
    /// 无安全候选、保持原样的字体问题及受影响文字数。
    /// </summary>
    internal sealed class FontUnfixable
    {
        internal ObjectId StyleId;
        internal string StyleName;
        internal string From;
        internal int AffectedTexts;
    }
}
