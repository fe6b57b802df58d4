/*
 * Verifies enterprise licence grants offline. A grant's base64 payload is checked against an
 * embedded RSA public key using SHA-256 and PKCS#1 v1.5 signatures, and only then parsed into
 * EnterpriseGrantData. That data is checked against this machine's id, its time windows, its mode
 * and the current CAD version. MachineId supplies the expected device id from the Windows
 * registry, and LicenseHash turns a licence key into a hex digest. VerifyModel takes the data
 * returned by Verify and decides whether model translation, and which model, is allowed.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Drarazo.Core.Network
{
    /// <summary>
    /// payload is base64 of UTF-8 JSON bytes, signature is base64 of the RSA signature over exactly
    /// those bytes, and key_id must equal KeyId or Verify rejects the grant before any decoding.
    /// </summary>
    public class EnterpriseGrant { public string payload { get; set; } public string signature { get; set; } public string key_id { get; set; } }
    /// <summary>
    /// For each list, null or empty means no restriction, since Verify and VerifyModel only check
    /// membership when the array has entries.
    /// </summary>
    public class EnterprisePermissions { public bool allow_model { get; set; } public string[] allowed_models { get; set; } public string[] allowed_cad_versions { get; set; } }
    /// <summary>
    /// issued_at, expires_at and offline_until are milliseconds since the Unix epoch in UTC, the
    /// same unit Verify uses for its current time.
    /// </summary>
    public class EnterpriseGrantData { public string license_hash { get; set; } public int schema { get; set; } public string enterprise_id { get; set; } public string name { get; set; } public string device_id { get; set; } public long issued_at { get; set; } public long expires_at { get; set; } public long offline_until { get; set; } public string mode { get; set; } public EnterprisePermissions permissions { get; set; } }

    public static class EnterpriseOffline
    {
        /// <summary>
        /// The public half of the signing key in .NET XML form; it can only verify signatures, not
        /// create them.
        /// </summary>
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>wGJcpYcIC9ermRW0DrqNYg4eV9AXuFDEeOxye820GYX5/K313c39Jo6F5YDLDFBSBrk0SKccdfMX59O6G0tntmxd7BVYnstLwAZf7Wk7CW13kjMHtsvFihhvnJ6/D9FALO5Epx4iX1TWK10qzOS9HiyTBTujHWgkHhHcCMan1l71ahpu+/hsr69a5VzOIIIQQ/KU0nApQJzf4hsJ24Z9X627Fj3JPEhwoanqTVErIDxID5U+DrRHU12V5Ga32qmhErF9fXYX0G9K8oG8hPH1GJaQhi7VLhMhuzNF0j3t2FnaUX4TUpXM0EcSNz61s0z8EDLMj1SbDP/LEp+oNbtlPRkFhQwrxrXPMygw8cGA10hiNKVTbCBGPXgWydzsD2700jyR+W8jbvZrbQe/+/D6hISyPDlRddMnEtRiMSokhAED9bl8RVejsMfQDv+WRTDMj2IiRMXWL7RBOUxQkGwRwiEo86qsY+D2m1MC8/jN8R4pzYIBx0kOUbCr1l6r9yVV</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public const string KeyId = "ac934c1d76cd5d19";

        /// <summary>
        /// Null counts as empty and surrounding whitespace is trimmed, so " abc " and "abc" give
        /// the same 64-character lowercase hex SHA-256 digest of the UTF-8 bytes.
        /// </summary>
        public static string LicenseHash(string key)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes((key ?? "").Trim()))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Derived from the Windows MachineGuid (trimmed, lowercased, salted, hashed), so it is the
        /// same for every user on the machine. The result is "drarazo-" plus 64 hex chars.
        /// </summary>
        public static string MachineId
        {
            get
            {
                // Checked first because the id depends on a Windows registry value.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException("企业机器码仅支持 Windows。");
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // A missing registry key and a missing or non-string value both become null
                    // and end in the exception below.
                    string guid = key == null ? null : key.GetValue("MachineGuid") as string;
                    if (string.IsNullOrWhiteSpace(guid)) throw new InvalidOperationException("无法读取本机机器码，不能激活企业授权。");
                    // The fixed prefix salts the hash so the result differs from a plain SHA-256
                    // of the MachineGuid.
                    using (SHA256 sha = SHA256.Create())
                        return "drarazo-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("DrarazoEnterprise-v2|" + guid.Trim().ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order: issuer, size and signature, content, clock, annual expiry,
        /// offline window, CAD version; each failure throws InvalidOperationException and success
        /// returns the parsed data. lastObserved is a previously seen time in epoch milliseconds,
        /// and 0 skips that comparison.
        /// </summary>
        public static EnterpriseGrantData Verify(EnterpriseGrant grant, string machine, string cadVersion, long lastObserved = 0)
        {
            if (grant == null || grant.key_id != KeyId) throw new InvalidOperationException("授权文件签发方不受信任，请联系青木软件。");
            byte[] payload;
            try
            {
                payload = Convert.FromBase64String(grant.payload);
                // Payloads over 64 KiB are refused before RSA and JSON work; because this throws
                // inside the try, it is reported as a signature error.
                if (payload.Length > 65536) throw new InvalidOperationException();
                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    // Bad base64, a null signature or a failed verification all fall into the
                    // catch below and produce the same signature message.
                    if (!rsa.VerifyData(payload, Convert.FromBase64String(grant.signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidOperationException();
                }
            }
            catch { throw new InvalidOperationException("授权文件签名无效，文件可能已损坏或被修改。"); }
            // The JSON is parsed only after the signature matched, so every field checked below is
            // the signed content.
            EnterpriseGrantData data = new JavaScriptSerializer().Deserialize<EnterpriseGrantData>(Encoding.UTF8.GetString(payload));
            long now = (long)(DateTime.UtcNow - new DateTime(1970,1,1)).TotalMilliseconds;
            // offline_until must lie after issued_at and no later than expires_at. Online grants
            // may allow at most 30 days offline (2,592,000,000 ms): issued_at 0 with offline_until
            // 2,592,000,001 fails.
            if (data == null || data.schema != 2 || data.permissions == null || data.device_id != machine || data.offline_until > data.expires_at || data.offline_until <= data.issued_at || (data.mode != "online" && data.mode != "offline") || (data.mode == "online" && data.offline_until - data.issued_at > 30L*24*3600*1000)) throw new InvalidOperationException("授权文件与本机不符或内容无效。");
            // Allows 5 minutes (300,000 ms) of clock skew. With lastObserved 1,000,000 and now
            // 600,000, 900,000 < 1,000,000, so a clock set back is rejected.
            if (now + 300000 < lastObserved || now + 300000 < data.issued_at) throw new InvalidOperationException("系统时间异常，请恢复正确时间并联网校验。");
            // Annual expiry is checked before the offline window, so when both have passed the
            // annual message wins.
            if (now >= data.expires_at) throw new InvalidOperationException("企业年度授权已到期，请联系续费。");
            if (now >= data.offline_until) throw new InvalidOperationException("30天离线授权已到期，请联网刷新授权。");
            string[] versions = data.permissions.allowed_cad_versions;
            // The match is exact and case-sensitive.
            if (versions != null && versions.Length > 0 && Array.IndexOf(versions, cadVersion) < 0) throw new InvalidOperationException("企业授权不包含当前 CAD 版本。");
            return data;
        }

        /// <summary>
        /// Expects data returned by Verify, which guarantees permissions is non-null; allow_model
        /// false blocks every model, otherwise allowed_models follows the same empty-means-any rule
        /// as CAD versions.
        /// </summary>
        public static void VerifyModel(EnterpriseGrantData grant, string model)
        {
            if (!grant.permissions.allow_model) throw new InvalidOperationException("企业授权仅允许本地术语库，未开放模型翻译。");
            string[] models = grant.permissions.allowed_models;
            if (models != null && models.Length > 0 && Array.IndexOf(models, model) < 0) throw new InvalidOperationException("当前模型不在企业授权范围内。");
        }
    }
}
