/*
 * Persists the signed-in token, the account email and a device identity under the user's roaming
 * application-data folder. GetToken reads token.txt and decrypts it with DPAPI when it carries the
 * prefix. Content without the prefix is treated as a plaintext token: GetToken returns it and
 * re-saves it encrypted through SaveToken. SaveToken writes a temporary file and swaps it in,
 * ClearToken deletes the file, and both reset LegacyTokenMigrationFailed when they succeed. Read
 * and write errors are swallowed, so callers only ever see null or false.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Drarazo.ZWCAD.Legacy
{
    /// <summary>
    /// 账户相关的持久化存储
    /// - Token: 使用 DPAPI CurrentUser 加密到 %AppData%\Drarazo\token.txt，
    ///   兼容读取旧版明文 token 并自动迁移，以便升级后登录状态不中断。
    /// - Account（邮箱）: 明文写到 %AppData%\Drarazo\account.txt。
    /// - 设备指纹: 机器名+用户名组合 SHA256 取前十六字节（三十二位十六进制）当作设备标识
    /// </summary>
    internal static class DrarazoAuth
    {
        /// <summary>
        /// Marks an encrypted token file; any other non-empty content is read as a plaintext token.
        /// </summary>
        private const string ProtectedTokenPrefix = "DRARAZO-DPAPI-1:";

        private static string StoreDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Drarazo");
        private static string TokenPath => Path.Combine(StoreDir, "token.txt");
        private static string AccountPath => Path.Combine(StoreDir, "account.txt");

        /// <summary>
        /// True only when the most recent GetToken found a plaintext token and could not re-save it
        /// encrypted; every GetToken call starts by resetting it.
        /// </summary>
        public static bool LegacyTokenMigrationFailed { get; private set; }

        // ============== Token（DPAPI protected）==============

        public static string GetToken()
        {
            LegacyTokenMigrationFailed = false;
            try
            {
                if (File.Exists(TokenPath))
                {
                    // Trimming keeps surrounding whitespace or a trailing newline out of the
                    // token, and a blank file reads as no token.
                    var stored = File.ReadAllText(TokenPath).Trim();
                    if (string.IsNullOrEmpty(stored)) return null;

                    if (stored.StartsWith(ProtectedTokenPrefix, StringComparison.Ordinal))
                    {
                        // Everything after the prefix is the Base64 form of a CurrentUser DPAPI
                        // blob. Bad Base64, or a blob this Windows user cannot decrypt, throws and
                        // ends in the catch, so the method returns null.
                        var protectedBytes = Convert.FromBase64String(stored.Substring(ProtectedTokenPrefix.Length));
                        var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                        try
                        {
                            var text = Encoding.UTF8.GetString(bytes).Trim();
                            return string.IsNullOrEmpty(text) ? null : text;
                        }
                        finally
                        {
                            // Wipes the decrypted plaintext bytes as soon as the string has been
                            // built from them.
                            Array.Clear(bytes, 0, bytes.Length);
                        }
                    }

                    // Plaintext path: the token is encrypted in place through SaveToken and still
                    // returned, so the caller stays signed in even if that write fails.
                    LegacyTokenMigrationFailed = !SaveToken(stored);
                    return stored;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 写入新 token。传 null/空则等价于清除。
        /// 写入语义是原子替换：DPAPI protected serialization 成功后先写同目录临时文件，再用 File.Replace
        /// 或 File.Move 替换 token.txt；任何失败都保留旧 token、返回 false 并删除残留临时文件。
        /// </summary>
        public static bool SaveToken(string token)
        {
            string tempPath = null;
            try
            {
                Directory.CreateDirectory(StoreDir);
                // Null becomes an empty string, which is still encrypted and written; GetToken
                // later reads it back as null.
                var tokenBytes = Encoding.UTF8.GetBytes((token ?? string.Empty).Trim());
                byte[] protectedBytes;
                try
                {
                    protectedBytes = ProtectedData.Protect(tokenBytes, null, DataProtectionScope.CurrentUser);
                }
                finally
                {
                    Array.Clear(tokenBytes, 0, tokenBytes.Length);
                }

                var protectedText = ProtectedTokenPrefix + Convert.ToBase64String(protectedBytes);
                // Clears the raw blob once its Base64 text exists.
                Array.Clear(protectedBytes, 0, protectedBytes.Length);

                // Unique name in the same folder, token.txt plus a dot, 32 hex characters and
                // .tmp, so the swap stays inside one directory and concurrent saves never share a
                // temp file.
                tempPath = TokenPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(tempPath, protectedText, new UTF8Encoding(false));
                if (File.Exists(TokenPath))
                {
                    // Replace needs an existing destination, so a first save uses Move instead; a
                    // null backup path means no backup file is kept.
                    File.Replace(tempPath, TokenPath, null);
                }
                else
                {
                    File.Move(tempPath, TokenPath);
                }
                LegacyTokenMigrationFailed = false;
                return true;
            }
            catch
            {
                if (!string.IsNullOrEmpty(tempPath))
                {
                    // Removes the temp file left behind when the write or the swap threw.
                    TryDeleteToken(tempPath);
                }
                return false;
            }
        }

        /// <summary>删除 token 文件用作 logout。</summary>
        public static bool ClearToken()
        {
            try
            {
                if (File.Exists(TokenPath))
                {
                    File.Delete(TokenPath);
                }

                // Success is judged by the file being absent, so clearing when no token was ever
                // stored also returns true.
                var cleared = !File.Exists(TokenPath);
                if (cleared)
                {
                    LegacyTokenMigrationFailed = false;
                }

                return cleared;
            }
            catch { }
            return false;
        }

        private static void TryDeleteToken(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch { }
        }

        // ============== Account（邮箱，纯展示用途，明文）==============

        public static string GetEmail()
        {
            try
            {
                if (File.Exists(AccountPath))
                {
                    // Whitespace-only content reads as null, the same as a missing file.
                    var s = File.ReadAllText(AccountPath).Trim();
                    return string.IsNullOrEmpty(s) ? null : s;
                }
            }
            catch { }
            return null;
        }

        public static void SaveEmail(string email)
        {
            try
            {
                Directory.CreateDirectory(StoreDir);
                // Null writes an empty file, which GetEmail turns back into null; write errors are
                // ignored.
                File.WriteAllText(AccountPath, (email ?? string.Empty).Trim(), new UTF8Encoding(false));
            }
            catch { }
        }

        // ============== 设备指纹 ==============

        public static string DeviceFingerprint()
        {
            try
            {
                // The id depends only on the machine name and the Windows user name, so it stays
                // the same until one of them changes.
                var raw = $"{Environment.MachineName}|{Environment.UserName}";
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    var sb = new StringBuilder("cad-");
                    // Takes the first 16 of the 32 hash bytes, two lowercase hex digits each,
                    // giving the cad- prefix plus 32 characters, 36 in total.
                    for (int i = 0; i < 16; i++) sb.Append(hash[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return "cad-unknown"; }
        }

        public static string DeviceName => Environment.MachineName + " / " + HostPlatform.DisplayName;
    }
}
