using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace Drarazo.Core.Network
{
    /// <summary>
    /// Translations the cloud returned, kept in %AppData%\Drarazo\translation_cache.json and keyed
    /// by source language, target language, domain and exact source text, so the same text is
    /// not sent (and billed) again.
    /// </summary>
    public class LocalTranslationCache
    {
        private static readonly Lazy<LocalTranslationCache> _instance = new Lazy<LocalTranslationCache>(() => new LocalTranslationCache(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Drarazo", "translation_cache.json")));

        public static LocalTranslationCache Instance => _instance.Value;

        private readonly object _lock = new object();
        private readonly string _storagePath;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 33554432 };
        private readonly Dictionary<string, string> _entries;

        /// <summary>
        /// An unreadable or missing file starts an empty cache.
        /// </summary>
        public LocalTranslationCache(string storagePath)
        {
            _storagePath = storagePath;
            try { _entries = _json.Deserialize<Dictionary<string, string>>(File.ReadAllText(_storagePath, System.Text.Encoding.UTF8)); } catch { }
            if (_entries == null) _entries = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        private static string BuildKey(string sourceLang, string targetLang, string domain, string sourceText)
        {
            return string.Join("|", (sourceLang ?? "auto").Trim().ToLowerInvariant(), (targetLang ?? string.Empty).Trim().ToLowerInvariant(),
                (domain ?? "general").Trim().ToLowerInvariant(), sourceText ?? string.Empty);
        }

        public bool TryLookup(string sourceText, string sourceLang, string targetLang, string domain, out string translatedText)
        {
            lock (_lock) return _entries.TryGetValue(BuildKey(sourceLang, targetLang, domain, sourceText), out translatedText);
        }

        /// <summary>
        /// Pairs are (source, translation); a later translation of the same key replaces the
        /// earlier one. The file is written once per call; a failed write keeps the entries in
        /// memory only.
        /// </summary>
        public void StoreMany(IEnumerable<Tuple<string, string>> pairs, string sourceLang, string targetLang, string domain)
        {
            lock (_lock)
            {
                foreach (var pair in pairs)
                    _entries[BuildKey(sourceLang, targetLang, domain, pair.Item1)] = pair.Item2;
                string tempPath = _storagePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_storagePath));
                    File.WriteAllText(tempPath, _json.Serialize(_entries), System.Text.Encoding.UTF8);
                    if (File.Exists(_storagePath)) File.Replace(tempPath, _storagePath, null);
                    else File.Move(tempPath, _storagePath);
                }
                catch { try { File.Delete(tempPath); } catch { } }
            }
        }
    }
}
