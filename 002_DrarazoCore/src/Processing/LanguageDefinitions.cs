/*
 * Holds the fixed catalogue of translation languages and converts between language codes, display
 * names and English names. TargetLanguages is the primary list. The static constructor builds
 * SourceLanguages as that same list with an "auto" entry in front, fills two case-insensitive
 * lookup dictionaries, and adds aliases for short codes, regional tags and alternative Chinese
 * names. MapLangToCode is the central normaliser: the index helpers call it first and then search
 * the arrays, so an alias lands on the same position as its canonical code. Every lookup returns a
 * default ("auto" for a source, zh-CN or its names for a target) instead of throwing on blank or
 * unknown input.
 */
using System;

using System.Collections.Generic;

using System.Linq;



namespace Drarazo.Core.Processing

{

    /// <summary>
    /// One catalogue entry. Code is the key used by the lookup maps and index helpers. ToString
    /// returns DisplayName, so any control that lists these objects shows the Chinese name.
    /// </summary>
    public sealed class LanguageItem

    {

        public string Code { get; set; }

        public string DisplayName { get; set; }

        public string EnglishName { get; set; }

        public string Badge { get; set; }

        public LanguageItem() { }



        public LanguageItem(string code, string displayName, string englishName, string badge)

        {

            Code = code;

            DisplayName = displayName;

            EnglishName = englishName;

            Badge = badge;

        }



        public override string ToString() => DisplayName;

    }



    public static class LanguageDefinitions

    {

        /// <summary>
        /// Order matters in three ways. MapCodeToTargetLangIndex returns positions in this array,
        /// and index 0 (zh-CN) is its default. The substring fallback in MapLangToCode tests
        /// entries in this order. The whole array is also copied into SourceLanguages shifted one
        /// place.
        /// </summary>
        public static readonly LanguageItem[] TargetLanguages = new LanguageItem[]

        {

            new LanguageItem("zh-CN", "中文简体", "Simplified Chinese", "简"),

            new LanguageItem("zh-TW", "中文繁体", "Traditional Chinese", "繁"),

            new LanguageItem("en", "英语", "English", "英"),

            new LanguageItem("ru", "俄语", "Russian", "俄"),

            new LanguageItem("de", "德语", "German", "德"),

            new LanguageItem("ja", "日语", "Japanese", "日"),

            new LanguageItem("ko", "韩语", "Korean", "韩"),

            new LanguageItem("fr", "法语", "French", "法"),

            new LanguageItem("es", "西班牙语", "Spanish", "西"),

            new LanguageItem("pt", "葡萄牙语", "Portuguese", "葡"),

            new LanguageItem("it", "意大利语", "Italian", "意"),

            new LanguageItem("vi", "越南语", "Vietnamese", "越"),

            new LanguageItem("th", "泰语", "Thai", "泰"),

            new LanguageItem("ms", "马来语", "Malay", "马"),

            new LanguageItem("id", "印度尼西亚语", "Indonesian", "印"),

            new LanguageItem("km", "高棉语（柬埔寨语）", "Khmer", "棉"),

            new LanguageItem("lo", "老挝语", "Lao", "老"),

            new LanguageItem("my", "缅甸语", "Burmese", "缅"),

            new LanguageItem("fil", "菲律宾语", "Filipino", "菲"),

            new LanguageItem("ar", "阿拉伯语", "Arabic", "阿"),

            new LanguageItem("tr", "土耳其语", "Turkish", "土"),

            new LanguageItem("fa", "波斯语", "Persian", "波"),

            new LanguageItem("hi", "印地语", "Hindi", "印"),

            new LanguageItem("ur", "乌尔都语", "Urdu", "乌"),

            new LanguageItem("bn", "孟加拉语", "Bengali", "孟"),

            new LanguageItem("mn", "蒙古语", "Mongolian", "蒙"),

            new LanguageItem("kk", "哈萨克语", "Kazakh", "哈"),

            new LanguageItem("uz", "乌兹别克语", "Uzbek", "乌"),

            new LanguageItem("pl", "波兰语", "Polish", "波"),

            new LanguageItem("cs", "捷克语", "Czech", "捷"),

            new LanguageItem("sr", "塞尔维亚语", "Serbian", "塞"),

            new LanguageItem("hu", "匈牙利语", "Hungarian", "匈"),

            new LanguageItem("el", "希腊语", "Greek", "希"),

            new LanguageItem("nl", "荷兰语", "Dutch", "荷"),

            new LanguageItem("he", "希伯来语", "Hebrew", "希伯")

        };



        /// <summary>
        /// Built in the static constructor as "auto" followed by every TargetLanguages entry, so
        /// source index i + 1 is the same language as target index i.
        /// </summary>
        public static readonly LanguageItem[] SourceLanguages;



        /// <summary>
        /// Case-insensitive map from each Code, and from every registered alias, to its entry.
        /// </summary>
        private static readonly Dictionary<string, LanguageItem> CodeMap;

        /// <summary>
        /// Case-insensitive map from each DisplayName, and from every registered alias, to its
        /// entry. MapLangToCode consults it before CodeMap.
        /// </summary>
        private static readonly Dictionary<string, LanguageItem> NameMap;



        /// <summary>
        /// Static field initializers run before this body, so TargetLanguages is already filled
        /// when it is copied here. The maps must be filled by the loop before any RegisterAlias
        /// call, because aliases are resolved through CodeMap.
        /// </summary>
        static LanguageDefinitions()

        {

            var list = new List<LanguageItem>

            {

                new LanguageItem("auto", "自动识别", "Auto Detect", "自")

            };

            list.AddRange(TargetLanguages);

            SourceLanguages = list.ToArray();



            CodeMap = new Dictionary<string, LanguageItem>(StringComparer.OrdinalIgnoreCase);

            NameMap = new Dictionary<string, LanguageItem>(StringComparer.OrdinalIgnoreCase);



            // Indexer assignment is used rather than Add, so a repeated key overwrites instead of
            // throwing. The "auto" entry is included, so both maps resolve it too.
            foreach (var item in SourceLanguages)

            {

                CodeMap[item.Code] = item;

                NameMap[item.DisplayName] = item;

            }



            // 补充 ISO 639-1 和 BCP-47 标准简码/区域别名映射，防止大模型输出时大小写及地区格式差异导致匹配失败回退到英语

            RegisterAlias("zh", "zh-CN");

            RegisterAlias("zh-cn", "zh-CN");

            RegisterAlias("zh-hans", "zh-CN");

            RegisterAlias("中文", "zh-CN");

            RegisterAlias("中文简体", "zh-CN");

            RegisterAlias("简体中文", "zh-CN");

            RegisterAlias("简体", "zh-CN");

            RegisterAlias("汉语", "zh-CN");



            RegisterAlias("zh-tw", "zh-TW");

            RegisterAlias("zh-hk", "zh-TW");

            RegisterAlias("zh-mo", "zh-TW");

            RegisterAlias("zh-hant", "zh-TW");

            RegisterAlias("zh-cht", "zh-TW");

            RegisterAlias("中文繁体", "zh-TW");

            RegisterAlias("繁体中文", "zh-TW");

            RegisterAlias("正体中文", "zh-TW");

            RegisterAlias("繁体", "zh-TW");



            RegisterAlias("en-us", "en");

            RegisterAlias("en-gb", "en");

            RegisterAlias("英文", "en");



            RegisterAlias("俄文", "ru");

            RegisterAlias("德文", "de");

            RegisterAlias("日文", "ja");

            RegisterAlias("韩文", "ko");

            RegisterAlias("法文", "fr");

            RegisterAlias("西文", "es");

            RegisterAlias("西语", "es");

            RegisterAlias("葡文", "pt");

            RegisterAlias("葡语", "pt");

            RegisterAlias("意文", "it");

            RegisterAlias("意语", "it");

            RegisterAlias("越文", "vi");

            RegisterAlias("泰文", "th");

            RegisterAlias("马文", "ms");

            RegisterAlias("印尼语", "id");

            RegisterAlias("柬埔寨语", "km");

            RegisterAlias("高棉语", "km");

            RegisterAlias("缅文", "my");

            RegisterAlias("老挝文", "lo");

            RegisterAlias("tl", "fil");

            RegisterAlias("他加禄语", "fil");

            RegisterAlias("阿文", "ar");

            RegisterAlias("阿语", "ar");

            RegisterAlias("土语", "tr");

            RegisterAlias("波斯文", "fa");

            RegisterAlias("印地文", "hi");

            RegisterAlias("乌尔都文", "ur");

            RegisterAlias("孟加拉文", "bn");

            RegisterAlias("蒙文", "mn");

            RegisterAlias("哈萨克文", "kk");

            RegisterAlias("乌兹别克文", "uz");

            RegisterAlias("波兰文", "pl");

            RegisterAlias("捷克文", "cs");

            RegisterAlias("塞语", "sr");

            RegisterAlias("匈牙利文", "hu");

            RegisterAlias("希腊文", "el");

            RegisterAlias("荷兰文", "nl");

            RegisterAlias("he", "he");

            RegisterAlias("iw", "he");

            RegisterAlias("he-il", "he");

            RegisterAlias("iw-il", "he");

            RegisterAlias("希伯来语", "he");

            RegisterAlias("希伯来文", "he");

            RegisterAlias("hebrew", "he");

        }



        /// <summary>
        /// Looks up the target by its canonical code and points the alias at that same entry in
        /// both maps. If the target code is not already a key, the alias is silently skipped.
        /// Because the comparers ignore case, "zh-cn" and "zh-CN" are one key.
        /// </summary>
        private static void RegisterAlias(string alias, string targetCode)

        {

            if (CodeMap.TryGetValue(targetCode, out var item))

            {

                CodeMap[alias] = item;

                NameMap[alias] = item;

            }

        }



        /// <summary>
        /// Resolves free text to a canonical code in four steps: blank input and the literal auto
        /// forms, then an exact NameMap hit, then an exact CodeMap hit, then a loose substring test
        /// against target display names. Both maps store the entry itself, so an alias yields its
        /// canonical Code; for example "iw-IL" gives "he".
        /// </summary>
        public static string MapLangToCode(string displayNameOrCode, bool isSource)

        {

            if (string.IsNullOrWhiteSpace(displayNameOrCode))

            {

                return isSource ? "auto" : "zh-CN";

            }



            string input = displayNameOrCode.Trim();



            // Checked before the maps, so "auto" is returned even when isSource is false.
            if (input.Equals("自动识别", StringComparison.OrdinalIgnoreCase) ||

                input.Equals("auto", StringComparison.OrdinalIgnoreCase))

            {

                return "auto";

            }



            if (NameMap.TryGetValue(input, out var item1))

            {

                return item1.Code;

            }



            if (CodeMap.TryGetValue(input, out var item2))

            {

                return item2.Code;

            }



            // Last resort: an entry matches if either string contains the other, ignoring case,
            // and the first entry in array order wins. Example: "语" is not a key, and the first
            // display name containing it is "英语", so the result is "en". "俄语翻译" contains "俄语" and
            // gives "ru".
            foreach (var tgt in TargetLanguages)

            {

                if (input.IndexOf(tgt.DisplayName, StringComparison.OrdinalIgnoreCase) >= 0 ||

                    tgt.DisplayName.IndexOf(input, StringComparison.OrdinalIgnoreCase) >= 0)

                {

                    return tgt.Code;

                }

            }



            // Unrecognised text is not an error: a source falls back to automatic detection and a
            // target to Simplified Chinese.
            return isSource ? "auto" : "zh-CN";

        }



        /// <summary>
        /// Looks only in CodeMap, so a display name is accepted only if it was also registered as
        /// an alias. "中文简体" works, but "英语" falls to the default. "auto" yields 自动识别 whatever
        /// isSource is.
        /// </summary>
        public static string MapCodeToDisplayName(string code, bool isSource = false)

        {

            if (string.IsNullOrWhiteSpace(code))

            {

                return isSource ? "自动识别" : "中文简体";

            }



            string codeLower = code.Trim();

            if (codeLower.Equals("auto", StringComparison.OrdinalIgnoreCase))

            {

                return "自动识别";

            }



            if (CodeMap.TryGetValue(codeLower, out var item))

            {

                return item.DisplayName;

            }



            return isSource ? "自动识别" : "中文简体";

        }



        /// <summary>
        /// Uses the same CodeMap lookup but returns EnglishName. Blank or unknown codes give
        /// "Simplified Chinese", while "auto" finds its own entry and gives "Auto Detect".
        /// </summary>
        public static string MapCodeToEnglishName(string code)

        {

            if (string.IsNullOrWhiteSpace(code))

            {

                return "Simplified Chinese";

            }



            string codeLower = code.Trim();

            if (CodeMap.TryGetValue(codeLower, out var item))

            {

                return item.EnglishName;

            }



            return "Simplified Chinese";

        }



        /// <summary>
        /// Returns a position in SourceLanguages, where 0 is auto. The input is first normalised
        /// with isSource true, so unknown text becomes "auto" and lands on 0. An alias such as "tl"
        /// lands on the fil entry.
        /// </summary>
        public static int MapCodeToSourceLangIndex(string code)

        {

            if (string.IsNullOrWhiteSpace(code) || code.Equals("auto", StringComparison.OrdinalIgnoreCase))

            {

                return 0; // "auto"

            }



            string rawCode = MapLangToCode(code, true);

            for (int i = 0; i < SourceLanguages.Length; i++)

            {

                if (SourceLanguages[i].Code.Equals(rawCode, StringComparison.OrdinalIgnoreCase))

                {

                    return i;

                }

            }

            return 0;

        }



        /// <summary>
        /// Returns a position in TargetLanguages, one less than the same language's SourceLanguages
        /// index. Normalising with isSource false turns unknown text into "zh-CN" (index 0). "auto"
        /// stays "auto", which this array lacks, so the loop finds nothing and 0 is returned as
        /// well.
        /// </summary>
        public static int MapCodeToTargetLangIndex(string code)

        {

            if (string.IsNullOrWhiteSpace(code))

            {

                return 0; // "zh-CN"

            }



            string rawCode = MapLangToCode(code, false);

            for (int i = 0; i < TargetLanguages.Length; i++)

            {

                if (TargetLanguages[i].Code.Equals(rawCode, StringComparison.OrdinalIgnoreCase))

                {

                    return i;

                }

            }

            return 0;

        }

    }

}
