using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Drarazo.Core.Network
{
    /// <summary>
    /// One published client release, as the update feed's data. Property names are the wire
    /// field names.
    /// </summary>
    public class ClientReleaseInfo
    {
        public string version { get; set; }
        public string download_url { get; set; }
        public string published_at { get; set; }
        public List<string> notes { get; set; } = new List<string>();
    }

    /// <summary>
    /// What the startup check found: the version this profile ran before an upgrade, the release
    /// notes of the running version, and a newer release if one is published.
    /// </summary>
    public class ClientUpdateStartupResult
    {
        public string UpgradedFrom { get; set; }
        public ClientReleaseInfo CurrentRelease { get; set; }
        public ClientReleaseInfo NewerRelease { get; set; }
    }

    /// <summary>
    /// Reads the client-update feed (GET {base}/v1/client-releases/latest) and remembers the last
    /// version run in this Windows profile.
    /// </summary>
    public static class ClientUpdateService
    {
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        private class ReleaseEnvelope
        {
            public bool success { get; set; }
            public ClientReleaseInfo data { get; set; }
        }

        private class UpdateState
        {
            public string last_version { get; set; }
            public string updated_at { get; set; }
        }

        /// <summary>
        /// Null when the service has published no release (data is null). A network failure, an
        /// HTTP error or success=false throws.
        /// </summary>
        public static async Task<ClientReleaseInfo> FetchLatestAsync(string baseUrl)
        {
            using (var response = await _http.GetAsync(baseUrl.TrimEnd('/') + "/v1/client-releases/latest").ConfigureAwait(false))
            {
                string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                ReleaseEnvelope envelope = _json.Deserialize<ReleaseEnvelope>(content);
                if (envelope == null || !envelope.success)
                    throw new DrarazoApiException("UPDATE_FEED_ERROR", "更新服务响应无效", (int)response.StatusCode);
                return envelope.data;
            }
        }

        /// <summary>
        /// Dotted numeric versions, compared part by part with missing parts as 0 ("2.0" equals
        /// "2.0.0"). Null when either side is not such a version.
        /// </summary>
        public static int? CompareVersions(string left, string right)
        {
            int[] a = ParseVersion(left), b = ParseVersion(right);
            if (a == null || b == null) return null;
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        private static int[] ParseVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return null;
            string[] parts = version.Trim().Split('.');
            var numbers = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return null;
            return numbers;
        }

        /// <summary>
        /// Records the running version in the state file (default %AppData%\Drarazo\client_update.json)
        /// before fetching, so an upgrade is reported once. A failed fetch still returns the
        /// upgrade; CurrentRelease is set only after an upgrade when the feed's latest is this
        /// version.
        /// </summary>
        public static async Task<ClientUpdateStartupResult> RunStartupAsync(string currentVersion,
            Func<Task<ClientReleaseInfo>> fetchLatest, string statePath = null, DateTime? nowUtc = null)
        {
            statePath = statePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Drarazo", "client_update.json");
            var result = new ClientUpdateStartupResult();
            string lastVersion = null;
            try { lastVersion = _json.Deserialize<UpdateState>(File.ReadAllText(statePath)).last_version; } catch { }
            if (CompareVersions(currentVersion, lastVersion) > 0) result.UpgradedFrom = lastVersion;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(statePath));
                File.WriteAllText(statePath, _json.Serialize(new UpdateState
                {
                    last_version = currentVersion,
                    updated_at = (nowUtc ?? DateTime.UtcNow).ToString("o", CultureInfo.InvariantCulture)
                }));
            }
            catch { }
            ClientReleaseInfo latest = null;
            try { latest = await fetchLatest().ConfigureAwait(false); } catch { }
            if (latest != null)
            {
                int? cmp = CompareVersions(latest.version, currentVersion);
                if (cmp > 0) result.NewerRelease = latest;
                else if (cmp == 0 && result.UpgradedFrom != null) result.CurrentRelease = latest;
            }
            return result;
        }
    }
}
