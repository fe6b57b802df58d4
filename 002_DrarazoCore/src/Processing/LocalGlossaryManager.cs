/*
 * Keeps a case-insensitive in-memory glossary keyed by BuildKey strings and mirrors it to a JSON
 * file, keeping a .bak copy on each save that replaces an existing file. Lookups first try an
 * enterprise shared glossary through a cached manager built from that file, then exact,
 * auto-language and general-domain matches in the local set. Learning and editing change entries
 * under one lock and rewrite the whole file; edits report save failures and roll memory back,
 * while learning and sync marking ignore them. Lookup hit counts change in memory and reach the
 * file with the next save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using Drarazo.Core.Network;

namespace Drarazo.Core.Processing
{
    /// <summary>
    /// 线程安全的本地字库管理器（单例），支持：
    /// 1. 本地字库JSON实时读写与持久化（在 Drarazo 数据目录）
    /// 2. 未命中词追加本地保存，命中词累加命中次数
    /// 3. 线程加锁写回保护，防止并发读写时文件损坏
    /// </summary>
    public class LocalGlossaryManager
    {
        /// <summary>
        /// Lazy builds the default instance on first use, which loads the AppData file and turns on
        /// the shared glossary.
        /// </summary>
        private static readonly Lazy<LocalGlossaryManager> _instance = new Lazy<LocalGlossaryManager>(() => new LocalGlossaryManager());
        
        public static LocalGlossaryManager Instance => _instance.Value;

        /// <summary>
        /// Only the default constructor turns the shared glossary on, so custom-path instances and
        /// the shared manager itself never look further. Enterprise settings are reloaded on every
        /// call.
        /// </summary>
        private bool TrySharedLookup(string sourceText, string sourceLang, string targetLang, string domain, out string translation)
        {
            translation = null;
            if (!_useEnterpriseShared)
            {
                return false;
            }

            var enterprise = EnterpriseSettings.Load();
            if (!enterprise.Enabled || string.IsNullOrWhiteSpace(enterprise.SharedGlossaryPath))
            {
                return false;
            }

            return TrySharedLookupAtPath(enterprise.SharedGlossaryPath, sourceText, sourceLang, targetLang, domain, out translation);
        }

        /// <summary>
        /// Parses the shared file only when the path or its last write time differs from the cached
        /// copy, under a lock separate from the local entries. A missing file, non-array JSON, or
        /// an invalid or duplicate entry throws IOException, which propagates out of TryLookup.
        /// Cache fields are set only after a successful build, so a failed reload keeps the old
        /// cache and the next call reads the file again.
        /// </summary>
        private bool TrySharedLookupAtPath(string path, string sourceText, string sourceLang, string targetLang, string domain, out string translation)
        {
            lock (_sharedLock)
            {
                if (!File.Exists(path))
                    throw new IOException("企业共享术语库不可用，请检查网络和读取权限。");
                DateTime writeTime = File.GetLastWriteTimeUtc(path);
                if (_sharedLibrary == null || _sharedLibraryPath != path || writeTime != _sharedLibraryWriteTime)
                {
                    string raw = File.ReadAllText(path);
                    if (!raw.TrimStart().StartsWith("[", StringComparison.Ordinal))
                        throw new IOException("企业共享术语库必须是 JSON 条目数组。");
                    var entries = new JavaScriptSerializer().Deserialize<List<LocalGlossaryEntry>>(raw);
                    if (entries == null)
                        throw new IOException("企业共享术语库必须是 JSON 条目数组。");
                    _sharedLibrary = new LocalGlossaryManager(entries);
                    _sharedLibraryPath = path;
                    _sharedLibraryWriteTime = writeTime;
                }
                return _sharedLibrary.TryLookup(sourceText, sourceLang, targetLang, domain, out translation);
            }
        }

        private readonly object _lock = new object();
        private readonly object _sharedLock = new object();
        /// <summary>
        /// The comparer ignores case, so keys whose source texts differ only in case, such as
        /// "Wall" and "wall", are one entry.
        /// </summary>
        private readonly Dictionary<string, LocalGlossaryEntry> _entries = new Dictionary<string, LocalGlossaryEntry>(StringComparer.OrdinalIgnoreCase);
        private string _storagePath;
        private bool _useEnterpriseShared;
        private LocalGlossaryManager _sharedLibrary;
        private string _sharedLibraryPath;
        private DateTime _sharedLibraryWriteTime;

        public string StoragePath => _storagePath;
        /// <summary>
        /// Name of the copy that saves keep beside the main file; null when no path is set.
        /// </summary>
        public string BackupPath => !string.IsNullOrEmpty(_storagePath) ? _storagePath + ".bak" : null;

        /// <summary>
        /// Default file is AppData\Drarazo\local_glossary.json. A failed folder creation is ignored
        /// here, and saves create the folder again.
        /// </summary>
        public LocalGlossaryManager()
        {
            _useEnterpriseShared = true;
            // 本地字库存放在 AppData 下的 Drarazo 目录
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Drarazo");
            if (!Directory.Exists(folder))
            {
                try { Directory.CreateDirectory(folder); } catch { }
            }
            _storagePath = Path.Combine(folder, "local_glossary.json");
            LoadFromDisk();
        }

        /// <summary>
        /// Custom-path instances leave the shared glossary off. With a null path nothing is loaded,
        /// and each edit fails with the unconfigured-path error.
        /// </summary>
        public LocalGlossaryManager(string customStoragePath)
        {
            _storagePath = customStoragePath;
            LoadFromDisk();
        }

        /// <summary>
        /// Builds the shared lookup set. Unlike LoadFromDisk, which drops bad items and lets later
        /// duplicates win, any null entry, blank source or duplicate key throws, so a partly valid
        /// shared file is never used. The instance has no storage path, so nothing it does is
        /// saved.
        /// </summary>
        private LocalGlossaryManager(List<LocalGlossaryEntry> entries)
        {
            foreach (var entry in entries)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.SourceText))
                    throw new IOException("企业共享术语库包含无效条目。");
                string key = BuildKey(entry.SourceLang, entry.TargetLang, entry.Domain, entry.SourceText);
                if (_entries.ContainsKey(key))
                    throw new IOException("企业共享术语库包含重复条目。");
                _entries.Add(key, entry);
            }
        }

        public int GetEntryCount()
        {
            lock (_lock) { return _entries.Count; }
        }

        /// <summary>
        /// Example: ("ZH", "English", " Arch ", " 墙体 ") gives "zh-cn|en|arch|墙体". Source text is
        /// trimmed but keeps its case, and the dictionary comparer handles case.
        /// </summary>
        public static string BuildKey(string sLang, string tLang, string domain, string sourceText)
        {
            return string.Format("{0}|{1}|{2}|{3}",
                LocalGlossaryEntry.NormalizeLang(sLang),
                LocalGlossaryEntry.NormalizeLang(tLang),
                (domain ?? "general").Trim().ToLowerInvariant(),
                (sourceText ?? string.Empty).Trim());
        }

        public bool ContainsKey(string key)
        {
            // The key must be a BuildKey string (case aside); blank keys return false without
            // taking the lock.
            if (string.IsNullOrWhiteSpace(key)) return false;
            lock (_lock) { return _entries.ContainsKey(key); }
        }

        public bool TryGetEntry(string key, out LocalGlossaryEntry entry)
        {
            entry = null;
            if (string.IsNullOrWhiteSpace(key)) return false;
            lock (_lock)
            {
                if (_entries.TryGetValue(key, out var existing))
                {
                    // A copy is returned, so the stored entry can change only through the edit
                    // methods.
                    entry = existing.Clone();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Tries in order: the shared glossary; the exact key; for source language "auto", a scan
        /// of the same domain by text and target only; the general-domain key; and for "auto" with
        /// a specific domain, a scan of the general domain. Only enabled entries match, and a hit
        /// raises that entry's HitCount and time stamp. When the same-domain scan finds two
        /// candidates it returns false without trying general, so an ambiguous term is not guessed.
        /// </summary>
        public bool TryLookup(string sourceText, string sourceLang, string targetLang, string domain, out string translatedText)
        {
            translatedText = null;
            // Blank source returns before even the shared glossary is asked.
            if (string.IsNullOrWhiteSpace(sourceText)) return false;
            if (TrySharedLookup(sourceText, sourceLang, targetLang, domain, out translatedText))
                return true;
            
            string cleanSource = sourceText.Trim();
            string sLang = LocalGlossaryEntry.NormalizeLang(sourceLang);
            string tLang = LocalGlossaryEntry.NormalizeLang(targetLang);
            string cleanDomain = (domain ?? "general").Trim().ToLowerInvariant();

            lock (_lock)
            {
                // 1. 优先尝试精确多维匹配
                string key = BuildKey(sLang, tLang, cleanDomain, cleanSource);
                _entries.TryGetValue(key, out var entry);
                if (entry != null && entry.IsEnabled)
                {
                    entry.HitCount++;
                    entry.UpdatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    translatedText = entry.TranslatedText;
                    return true;
                }

                if (sLang == "auto")
                {
                    if (TryAutoDomainLookup(cleanSource, tLang, cleanDomain, out translatedText, out bool ambiguous))
                        return true;
                    if (ambiguous)
                        return false;
                }

                // 2. 宽容匹配：如果行业领域不同，尝试使用 general 通用的同原文同目标语种条目
                if (cleanDomain != "general")
                {
                    // The general fallback keeps the same source language, so with "auto" it only
                    // finds entries stored under "auto".
                    string generalKey = BuildKey(sLang, tLang, "general", cleanSource);
                    _entries.TryGetValue(generalKey, out var generalEntry);
                    if (generalEntry != null && generalEntry.IsEnabled)
                    {
                        generalEntry.HitCount++;
                        generalEntry.UpdatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                        translatedText = generalEntry.TranslatedText;
                        return true;
                    }
                }

                // 3. 最宽容匹配：源语言为自动识别且领域为专用领域时，在 general 域按原文检索
                if (sLang == "auto" && cleanDomain != "general")
                {
                    if (TryAutoDomainLookup(cleanSource, tLang, "general", out translatedText, out bool ambiguous))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Has to run under _lock because it walks _entries and updates HitCount; both calls come
        /// from inside TryLookup's lock. Matching ignores the entry's source language and compares
        /// domain, target and text without case; a second match sets ambiguous and returns false at
        /// once.
        /// </summary>
        private bool TryAutoDomainLookup(string text, string target, string domain, out string translation, out bool ambiguous)
        {
            translation = null;
            ambiguous = false;
            LocalGlossaryEntry found = null;
            foreach (var entry in _entries.Values)
            {
                if (entry.IsEnabled && string.Equals(entry.Domain, domain, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(entry.TargetLang, target, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(entry.SourceText, text, StringComparison.OrdinalIgnoreCase))
                {
                    if (found != null)
                    {
                        ambiguous = true;
                        return false;
                    }
                    found = entry;
                }
            }
            if (found == null)
                return false;
            found.HitCount++;
            found.UpdatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            translation = found.TranslatedText;
            return true;
        }

        /// <summary>
        /// 学习并添加或更新本地术语条目（如果未命中结果入库）
        /// </summary>
        public void LearnOrUpdate(string sourceText, string translatedText, string sourceLang, string targetLang, string domain)
        {
            // Blank input, and a translation equal to the source apart from case, is not stored.
            // An existing key gets the new text and is marked unsynced again but keeps its
            // HitCount and enabled flag, so a disabled entry stays disabled. Each call rewrites
            // the file, and a failed write is ignored.
            if (string.IsNullOrWhiteSpace(sourceText) || string.IsNullOrWhiteSpace(translatedText)) return;
            string cleanSource = sourceText.Trim();
            string cleanTranslated = translatedText.Trim();

            // 不学习原文自身，避免单词翻译时把每个词自动入库成原文=译文。
            if (string.Equals(cleanSource, cleanTranslated, StringComparison.OrdinalIgnoreCase))
                return;

            string sLang = LocalGlossaryEntry.NormalizeLang(sourceLang);
            string tLang = LocalGlossaryEntry.NormalizeLang(targetLang);
            string cleanDomain = (domain ?? "general").Trim().ToLowerInvariant();
            string key = BuildKey(sLang, tLang, cleanDomain, cleanSource);

            lock (_lock)
            {
                if (_entries.TryGetValue(key, out var existing))
                {
                    existing.TranslatedText = cleanTranslated;
                    existing.UpdatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    existing.SyncedToCloud = false; // 重新标记为未同步
                }
                else
                {
                    var entry = new LocalGlossaryEntry(cleanSource, cleanTranslated, sLang, tLang, cleanDomain, true);
                    _entries[key] = entry;
                }
                SaveToDisk();
            }
        }

        /// <summary>
        /// 批量学习并写回
        /// </summary>
        public int BatchLearn(IEnumerable<Tuple<string, string>> pairs, string sourceLang, string targetLang, string domain)
        {
            // Returns only the number of new keys; updating an existing entry marks the set
            // changed but is not counted. The file is written once at the end, only when something
            // changed, and a failed write is ignored.
            if (pairs == null) return 0;
            bool changed = false;
            int added = 0;

            lock (_lock)
            {
                string sLang = LocalGlossaryEntry.NormalizeLang(sourceLang);
                string tLang = LocalGlossaryEntry.NormalizeLang(targetLang);
                string cleanDomain = (domain ?? "general").Trim().ToLowerInvariant();

                // Example of the length rule: "墙体厚度" has 4 characters and is skipped. Unlike
                // LearnOrUpdate, updates made here keep the entry's sync flag.
                foreach (var pair in pairs)
                {
                    if (!string.IsNullOrWhiteSpace(pair.Item1) && !string.IsNullOrWhiteSpace(pair.Item2))
                    {
                        string cleanSource = pair.Item1.Trim();
                        string cleanTranslated = pair.Item2.Trim();

                        if (string.Equals(cleanSource, cleanTranslated, StringComparison.OrdinalIgnoreCase)) continue;
                        if (cleanSource.Length < 6) continue; // 严格约束：原文长度必须 >= 6个字，杜绝单词/单字污染
                        if (cleanTranslated.IndexOf("[译]", StringComparison.Ordinal) >= 0) continue; // 兜底回退翻译标识不入库
                        if (IsQuestionMarks(cleanTranslated)) continue; // 排除全问号乱码译文

                        string key = BuildKey(sLang, tLang, cleanDomain, cleanSource);
                        if (_entries.TryGetValue(key, out var existing))
                        {
                            existing.TranslatedText = cleanTranslated;
                            existing.UpdatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                            // 不重置 SyncedToCloud，维持原同步状态
                        }
                        else
                        {
                            _entries[key] = new LocalGlossaryEntry(cleanSource, cleanTranslated, sLang, tLang, cleanDomain, true);
                            added++;
                        }
                        changed = true;
                    }
                }

                if (changed)
                {
                    SaveToDisk();
                }
            }
            return added;
        }

        /// <summary>
        /// True for empty text, or text made only of ASCII '?', full-width '？' and whitespace: "？？
        /// ?" is true, "?a" is false.
        /// </summary>
        private static bool IsQuestionMarks(string text)
        {
            if (string.IsNullOrEmpty(text)) return true;
            foreach (char c in text)
            {
                if (c != '?' && c != '？' && !char.IsWhiteSpace(c))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns copies; callers pass their keys (for example CompositeKey) back to MarkAsSynced
        /// once they are uploaded.
        /// </summary>
        public List<LocalGlossaryEntry> GetUnsyncedEntries()
        {
            lock (_lock)
            {
                var unsynced = new List<LocalGlossaryEntry>();
                foreach (var kv in _entries)
                {
                    if (!kv.Value.SyncedToCloud)
                    {
                        unsynced.Add(kv.Value.Clone());
                    }
                }
                return unsynced;
            }
        }

        /// <summary>
        /// Unknown keys are skipped, and the file is written even when no key matched; a failed
        /// write is ignored, so the flags may be set in memory only.
        /// </summary>
        public void MarkAsSynced(IEnumerable<string> keys)
        {
            if (keys == null) return;
            lock (_lock)
            {
                foreach (var key in keys)
                {
                    if (_entries.TryGetValue(key, out var entry))
                    {
                        entry.SyncedToCloud = true;
                    }
                }
                SaveToDisk();
            }
        }

        public List<LocalGlossaryEntry> GetAllEntries()
        {
            lock (_lock)
            {
                var clones = new List<LocalGlossaryEntry>();
                foreach (var entry in _entries.Values)
                {
                    clones.Add(entry.Clone());
                }
                return clones;
            }
        }

        /// <summary>
        /// 灵活检索本地术语库
        /// </summary>
        public List<LocalGlossaryEntry> SearchEntries(string keyword, string domain = null, string sourceLang = null, string targetLang = null, bool? isEnabled = null)
        {
            // A blank filter or "all" in any case turns that filter off; languages are normalized
            // like stored ones, so "Chinese" finds entries stored as zh-cn. The keyword is trimmed
            // and matches part of the source or the translation without case; results are copies.
            var results = new List<LocalGlossaryEntry>();
            string key = (keyword ?? string.Empty).Trim();
            string d = string.IsNullOrWhiteSpace(domain) || domain.Equals("all", StringComparison.OrdinalIgnoreCase) ? null : domain.Trim().ToLowerInvariant();
            string sl = string.IsNullOrWhiteSpace(sourceLang) || sourceLang.Equals("all", StringComparison.OrdinalIgnoreCase) ? null : LocalGlossaryEntry.NormalizeLang(sourceLang);
            string tl = string.IsNullOrWhiteSpace(targetLang) || targetLang.Equals("all", StringComparison.OrdinalIgnoreCase) ? null : LocalGlossaryEntry.NormalizeLang(targetLang);

            lock (_lock)
            {
                foreach (var entry in _entries.Values)
                {
                    // 1. 启用状态过滤 (isEnabled)
                    if (isEnabled.HasValue && entry.IsEnabled != isEnabled.Value) continue;

                    // 2. 行业领域维度 (domain)
                    if (d != null && !string.Equals(entry.Domain, d, StringComparison.OrdinalIgnoreCase)) continue;

                    // 3. 源语言维度 (sourceLang)
                    if (sl != null && !string.Equals(entry.SourceLang, sl, StringComparison.OrdinalIgnoreCase)) continue;

                    // 4. 目标语言维度 (targetLang)
                    if (tl != null && !string.Equals(entry.TargetLang, tl, StringComparison.OrdinalIgnoreCase)) continue;

                    // 5. 搜索关键词： 原文（SourceText）或者译文（TranslatedText）的不区分大小写包含
                    if (!string.IsNullOrEmpty(key))
                    {
                        bool matchSource = entry.SourceText != null && entry.SourceText.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0;
                        bool matchTranslated = entry.TranslatedText != null && entry.TranslatedText.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!matchSource && !matchTranslated) continue;
                    }

                    results.Add(entry.Clone());
                }
            }
            return results;
        }

        /// <summary>
        /// 增加术语库条目 (支持查冲突、落盘刷新)
        /// </summary>
        public GlossaryOpResult AddEntry(LocalGlossaryEntry entry)
        {
            // Checks and normalization happen before the lock. The stored entry is a new object
            // built from trimmed, normalized fields, with a negative HitCount raised to 0, a fresh
            // time stamp and the sync flag cleared.
            if (entry == null) return GlossaryOpResult.Fail("条目不能为空。");
            if (string.IsNullOrWhiteSpace(entry.SourceText)) return GlossaryOpResult.Fail("原文不能为空。");
            if (string.IsNullOrWhiteSpace(entry.TranslatedText)) return GlossaryOpResult.Fail("译文不能为空。");

            string sLang = LocalGlossaryEntry.NormalizeLang(entry.SourceLang);
            string tLang = LocalGlossaryEntry.NormalizeLang(entry.TargetLang);
            string d = (entry.Domain ?? "general").Trim().ToLowerInvariant();
            string source = entry.SourceText.Trim();
            string translated = entry.TranslatedText.Trim();

            string key = BuildKey(sLang, tLang, d, source);

            lock (_lock)
            {
                // Existing keys are refused, including keys that differ only in case, because the
                // dictionary ignores case.
                if (_entries.ContainsKey(key))
                {
                    return GlossaryOpResult.Fail($"词库中已存在冲突条目: [{source}] 语言[{sLang}->{tLang}] 行业[{d}]");
                }

                var newEntry = new LocalGlossaryEntry
                {
                    SourceText = source,
                    TranslatedText = translated,
                    SourceLang = sLang,
                    TargetLang = tLang,
                    Domain = d,
                    HitCount = entry.HitCount >= 0 ? entry.HitCount : 0,
                    UpdatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    SyncedToCloud = false, // 新增条目默认为非同步状态
                    IsEnabled = entry.IsEnabled
                };
                _entries[key] = newEntry;
                // The throwing save is used so the error can be reported; removing the key on
                // failure keeps memory in step with the file.
                try
                {
                    SaveToDiskInternal();
                    return GlossaryOpResult.Ok();
                }
                catch (Exception ex)
                {
                    _entries.Remove(key);
                    return GlossaryOpResult.Fail($"保存到本地磁盘失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 按字段添加本地术语条目
        /// </summary>
        public GlossaryOpResult AddEntry(string sourceText, string translatedText, string sourceLang, string targetLang, string domain, bool isEnabled = true)
        {
            // The constructor already normalizes and AddEntry normalizes again, which leaves those
            // values unchanged.
            var entry = new LocalGlossaryEntry(sourceText, translatedText, sourceLang, targetLang, domain, isEnabled);
            return AddEntry(entry);
        }

        /// <summary>
        /// 修改术语库条目 (支持更改目标键，包含冲突校验)
        /// </summary>
        public GlossaryOpResult UpdateEntry(string oldKey, LocalGlossaryEntry updated)
        {
            if (string.IsNullOrWhiteSpace(oldKey)) return GlossaryOpResult.Fail("原条目键不能为空。");
            if (updated == null) return GlossaryOpResult.Fail("更新内容不能为空。");
            if (string.IsNullOrWhiteSpace(updated.SourceText)) return GlossaryOpResult.Fail("原文不能为空。");
            if (string.IsNullOrWhiteSpace(updated.TranslatedText)) return GlossaryOpResult.Fail("译文不能为空。");

            string sLang = LocalGlossaryEntry.NormalizeLang(updated.SourceLang);
            string tLang = LocalGlossaryEntry.NormalizeLang(updated.TargetLang);
            string d = (updated.Domain ?? "general").Trim().ToLowerInvariant();
            string source = updated.SourceText.Trim();
            string translated = updated.TranslatedText.Trim();

            string newKey = BuildKey(sLang, tLang, d, source);

            lock (_lock)
            {
                if (!_entries.TryGetValue(oldKey, out var oldEntry))
                {
                    return GlossaryOpResult.Fail("未找到待更新的原始词库条目。");
                }

                // Compared without case, like the dictionary: a change only in letter case counts
                // as the same key, so the entry is edited in place and stays under its old key
                // spelling.
                bool keyChanged = !string.Equals(newKey, oldKey, StringComparison.OrdinalIgnoreCase);

                // 冲突校验
                if (keyChanged && _entries.ContainsKey(newKey))
                {
                    return GlossaryOpResult.Fail($"目标复合键已存在冲突条目: [{source}] 语言[{sLang}->{tLang}] 行业[{d}]");
                }

                // 记录旧条目快照备份 (用于落盘失败时回滚恢复)
                var oldEntryBackup = oldEntry.Clone();

                // A new key gets a new entry object that carries over only the old HitCount.
                if (keyChanged)
                {
                    _entries.Remove(oldKey);
                    var newEntry = new LocalGlossaryEntry
                    {
                        SourceText = source,
                        TranslatedText = translated,
                        SourceLang = sLang,
                        TargetLang = tLang,
                        Domain = d,
                        HitCount = oldEntry.HitCount,
                        UpdatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        SyncedToCloud = false,
                        IsEnabled = updated.IsEnabled
                    };
                    _entries[newKey] = newEntry;
                }
                else
                {
                    oldEntry.SourceText = source;
                    oldEntry.TranslatedText = translated;
                    oldEntry.SourceLang = sLang;
                    oldEntry.TargetLang = tLang;
                    oldEntry.Domain = d;
                    oldEntry.UpdatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    oldEntry.SyncedToCloud = false;
                    oldEntry.IsEnabled = updated.IsEnabled;
                }

                try
                {
                    SaveToDiskInternal();
                    return GlossaryOpResult.Ok();
                }
                catch (Exception ex)
                {
                    // 落盘失败，回滚状态机
                    if (keyChanged)
                    {
                        // Putting back the copy taken before the change undoes both paths; a newly
                        // added key is removed first.
                        _entries.Remove(newKey);
                        _entries[oldKey] = oldEntryBackup;
                    }
                    else
                    {
                        _entries[oldKey] = oldEntryBackup;
                    }
                    return GlossaryOpResult.Fail($"保存到本地磁盘失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 按字段更新本地术语条目
        /// </summary>
        public GlossaryOpResult UpdateEntry(string oldSourceLang, string oldTargetLang, string oldDomain, string oldSourceText, LocalGlossaryEntry updated)
        {
            // The old key is rebuilt from the raw fields, which pass through the same
            // normalization as stored keys.
            string oldKey = BuildKey(oldSourceLang, oldTargetLang, oldDomain, oldSourceText);
            return UpdateEntry(oldKey, updated);
        }

        /// <summary>
        /// 删除术语库条目 (包含锁安全保护)
        /// </summary>
        public GlossaryOpResult DeleteEntry(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return GlossaryOpResult.Fail("条目键不能为空。");

            lock (_lock)
            {
                // The removed object itself is put back if the write fails.
                if (!_entries.TryGetValue(key, out var backup))
                {
                    return GlossaryOpResult.Fail("未找到待删除的词库条目。");
                }

                _entries.Remove(key);
                try
                {
                    SaveToDiskInternal();
                    return GlossaryOpResult.Ok();
                }
                catch (Exception ex)
                {
                    _entries[key] = backup;
                    return GlossaryOpResult.Fail($"保存到本地磁盘失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 按字段删除本地术语条目
        /// </summary>
        public GlossaryOpResult DeleteEntry(string sourceLang, string targetLang, string domain, string sourceText)
        {
            string key = BuildKey(sourceLang, targetLang, domain, sourceText);
            return DeleteEntry(key);
        }

        /// <summary>
        /// 仅修改特定词条的启用/禁用状态 (并自动落盘)
        /// </summary>
        public GlossaryOpResult SetEntryEnabled(string key, bool isEnabled)
        {
            if (string.IsNullOrWhiteSpace(key)) return GlossaryOpResult.Fail("条目键不能为空。");

            lock (_lock)
            {
                if (!_entries.TryGetValue(key, out var entry))
                {
                    return GlossaryOpResult.Fail("未找到目标词库条目。");
                }

                // The entry is changed in place; on a failed write the earlier copy replaces it,
                // which brings back the old flag, time stamp and sync state.
                var backup = entry.Clone();
                entry.IsEnabled = isEnabled;
                entry.UpdatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                entry.SyncedToCloud = false;

                try
                {
                    SaveToDiskInternal();
                    return GlossaryOpResult.Ok();
                }
                catch (Exception ex)
                {
                    _entries[key] = backup;
                    return GlossaryOpResult.Fail($"保存到本地磁盘失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 按字段设置词条启用/禁用状态
        /// </summary>
        public GlossaryOpResult SetEntryEnabled(string sourceLang, string targetLang, string domain, string sourceText, bool isEnabled)
        {
            string key = BuildKey(sourceLang, targetLang, domain, sourceText);
            return SetEntryEnabled(key, isEnabled);
        }

        /// <summary>
        /// 公共 API：重新从磁盘重载词库 (收敛内存漂移，支持直改 .json 场景)
        /// </summary>
        public void ReloadFromDisk()
        {
            // Memory is replaced only when the file reads and parses; on any failure the current
            // entries stay and nothing is reported.
            LoadFromDisk();
        }

        /// <summary>
        /// 内部无锁保存方法 (供 AddEntry/UpdateEntry/DeleteEntry 复合锁场景调用)
        /// </summary>
        private void SaveToDiskInternal()
        {
            // Callers must hold _lock, since the whole set is read for serializing. Throws when no
            // path is set or on any IO failure.
            if (string.IsNullOrEmpty(_storagePath))
            {
                throw new InvalidOperationException("本地字库文件路径未配置。");
            }

            string dir = Path.GetDirectoryName(_storagePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var list = new List<LocalGlossaryEntry>(_entries.Values);
            var serializer = new JavaScriptSerializer();
            string json = serializer.Serialize(list);

            string fileName = Path.GetFileName(_storagePath);
            // The temporary file sits beside the target with a GUID in its name, so File.Replace
            // can swap it in on the same volume and parallel saves never share a temp name.
            string tempPath = Path.Combine(dir, fileName + ".tmp." + Guid.NewGuid().ToString("N"));
            string backupPath = _storagePath + ".bak";
            try
            {
                File.WriteAllText(tempPath, json, System.Text.Encoding.UTF8);
                if (File.Exists(_storagePath))
                {
                    try
                    {
                        // File.Replace puts the new file in place and moves the previous one to
                        // .bak; the first save, with no file yet, moves the temp file in and
                        // leaves no .bak.
                        File.Replace(tempPath, _storagePath, backupPath, true);
                    }
                    catch
                    {
                        // If the replace failed after the main file was moved away, the .bak copy
                        // is put back before the error is rethrown.
                        if (!File.Exists(_storagePath) && File.Exists(backupPath))
                        {
                            try { File.Copy(backupPath, _storagePath, true); } catch { }
                        }
                        throw;
                    }
                }
                else
                {
                    File.Move(tempPath, _storagePath);
                }
            }
            finally
            {
                // After a successful replace or move the temp file is already gone; this only
                // clears leftovers from a failed write.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// 一键保存并创建 .bak 兜底备份
        /// </summary>
        private void SaveToDisk()
        {
            // Used by learning and sync marking: errors are swallowed, so those changes may exist
            // in memory only until a later save succeeds.
            try
            {
                SaveToDiskInternal();
            }
            catch
            {
                // 静默
            }
        }

        /// <summary>
        /// 紧急恢复入口：从 .bak 兜底文件原子恢复字库
        /// </summary>
        public bool RestoreFromBackup()
        {
            // Reads and parses .bak first and returns false, leaving memory and file untouched,
            // when it is missing or unreadable. The .bak is copied to a temp file that replaces
            // the main file without a new backup, so .bak stays as it was. Memory takes the parsed
            // entries only after that, dropping blank sources and letting later duplicates win.
            lock (_lock)
            {
                if (string.IsNullOrEmpty(_storagePath))
                {
                    return false;
                }

                string bakPath = _storagePath + ".bak";
                if (!File.Exists(bakPath))
                {
                    return false;
                }

                string tempRestorePath = null;
                try
                {
                    string bakContent = File.ReadAllText(bakPath);
                    var serializer = new JavaScriptSerializer();
                    var loaded = serializer.Deserialize<List<LocalGlossaryEntry>>(bakContent);
                    if (loaded == null)
                    {
                        return false;
                    }

                    var dict = new Dictionary<string, LocalGlossaryEntry>(StringComparer.OrdinalIgnoreCase);
                    foreach (var entry in loaded)
                    {
                        if (!string.IsNullOrWhiteSpace(entry.SourceText))
                        {
                            string key = BuildKey(entry.SourceLang, entry.TargetLang, entry.Domain, entry.SourceText);
                            dict[key] = entry;
                        }
                    }

                    string restoreDir = Path.GetDirectoryName(_storagePath);
                    tempRestorePath = Path.Combine(restoreDir, Path.GetFileName(_storagePath) + ".restore." + Guid.NewGuid().ToString("N"));
                    File.Copy(bakPath, tempRestorePath);
                    if (File.Exists(_storagePath))
                    {
                        File.Replace(tempRestorePath, _storagePath, null, true);
                    }
                    else
                    {
                        File.Move(tempRestorePath, _storagePath);
                    }
                    _entries.Clear();
                    foreach (var kv in dict)
                    {
                        _entries[kv.Key] = kv.Value;
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    if (tempRestorePath != null)
                    {
                        try
                        {
                            if (File.Exists(tempRestorePath))
                            {
                                File.Delete(tempRestorePath);
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Falls back to .bak when the main file is missing; with a null path or neither file
        /// present the entries stay as they are. The file is read outside the lock, and only the
        /// swap into _entries is locked.
        /// </summary>
        private void LoadFromDisk()
        {
            try
            {
                if (string.IsNullOrEmpty(_storagePath)) return;
                string targetLoadPath = _storagePath;
                if (!File.Exists(targetLoadPath))
                {
                    string bakPath = _storagePath + ".bak";
                    if (File.Exists(bakPath))
                    {
                        targetLoadPath = bakPath;
                    }
                    else
                    {
                        return;
                    }
                }

                // Entries read from .bak go into memory only; the main file is written again by
                // the next save.
                string content = File.ReadAllText(targetLoadPath);
                var serializer = new JavaScriptSerializer();
                var loaded = serializer.Deserialize<List<LocalGlossaryEntry>>(content);
                if (loaded != null)
                {
                    lock (_lock)
                    {
                        // Null items and blank source text are dropped, and later duplicates win.
                        _entries.Clear();
                        foreach (var entry in loaded)
                        {
                            if (entry != null && !string.IsNullOrWhiteSpace(entry.SourceText))
                            {
                                string key = BuildKey(entry.SourceLang, entry.TargetLang, entry.Domain, entry.SourceText);
                                _entries[key] = entry;
                            }
                        }
                    }
                }
            }
            catch
            {
                // 静默加载失败
            }
        }
    }
}
