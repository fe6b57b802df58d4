/*
 * Keeps a sign-in token and an account email as files in a Drarazo folder under the user's roaming
 * application data, and derives a device identifier from machine and user names. SaveToken
 * encrypts the token with Windows DPAPI for the current user, tags it with a prefix and writes it
 * through a temp file that replaces or becomes token.txt. GetToken decrypts tagged values and
 * passes an untagged plain value back to SaveToken to be rewritten encrypted, recording the
 * outcome in LegacyTokenMigrationFailed.
 */
namespace Drarazo.GstarCAD.Legacy;

using System;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.ApplicationServices.Core;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using GcApp = Gssoft.Gscad.ApplicationServices.Application;

internal static class DrarazoAuth
{
    /// <summary>
    /// Marks a stored value as base64 DPAPI output; a value without this tag is read as a plain
    /// legacy token.
    /// </summary>
    private const string ProtectedTokenPrefix = "DRARAZO-DPAPI-1:";

    private static string StoreDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Drarazo");

    private static string TokenPath => Path.Combine(StoreDir, "token.txt");
    private static string AccountPath => Path.Combine(StoreDir, "account.txt");

    /// <summary>
    /// True only after GetToken found a plain token and SaveToken could not rewrite it; each
    /// GetToken call, successful save and successful clear resets it.
    /// </summary>
    public static bool LegacyTokenMigrationFailed { get; private set; }

    public static string? GetToken()
    {
        LegacyTokenMigrationFailed = false;
        try
        {
            if (File.Exists(TokenPath))
            {
                string storedValue = File.ReadAllText(TokenPath).Trim();
                if (string.IsNullOrEmpty(storedValue))
                {
                    return null;
                }

                if (storedValue.StartsWith(ProtectedTokenPrefix, StringComparison.Ordinal))
                {
                    byte[] protectedBytes = Convert.FromBase64String(
                        storedValue.Substring(ProtectedTokenPrefix.Length));
                    // With CurrentUser scope and no extra entropy, only the same Windows user can
                    // decrypt; a failure here or in the base64 step is caught below and yields
                    // null.
                    byte[] tokenBytes = ProtectedData.Unprotect(
                        protectedBytes,
                        null,
                        DataProtectionScope.CurrentUser);
                    try
                    {
                        string token = Encoding.UTF8.GetString(tokenBytes).Trim();
                        return string.IsNullOrEmpty(token) ? null : token;
                    }
                    finally
                    {
                        // Zeroes the decrypted bytes once the string is built; the returned string
                        // itself stays in memory.
                        Array.Clear(tokenBytes, 0, tokenBytes.Length);
                    }
                }

                // Legacy value: migrate it in place.
                LegacyTokenMigrationFailed = !SaveToken(storedValue);
                // The plain value is returned whether or not the rewrite succeeded.
                return storedValue;
            }
        }
        catch { }
        return null;
    }

    public static bool SaveToken(string token)
    {
        string? tempPath = null;
        try
        {
            Directory.CreateDirectory(StoreDir);
            // A null token is saved as an empty string, which GetToken later reports as null.
            byte[] tokenBytes = Encoding.UTF8.GetBytes((token ?? string.Empty).Trim());
            byte[] protectedBytes;
            try
            {
                protectedBytes = ProtectedData.Protect(
                    tokenBytes,
                    null,
                    DataProtectionScope.CurrentUser);
            }
            finally
            {
                Array.Clear(tokenBytes, 0, tokenBytes.Length);
            }

            string storedValue = ProtectedTokenPrefix + Convert.ToBase64String(protectedBytes);
            Array.Clear(protectedBytes, 0, protectedBytes.Length);
            // A unique temp name beside token.txt means the real file is only swapped after the
            // whole value is written.
            tempPath = TokenPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tempPath, storedValue, new UTF8Encoding(false));
            if (File.Exists(TokenPath))
            {
                // File.Replace needs an existing target, so a first save uses Move; the null
                // argument keeps no backup.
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
            // On failure the temp file is removed if it was created, ignoring errors from that
            // cleanup.
            if (!string.IsNullOrEmpty(tempPath))
            {
                try
                {
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch { }
            }
            return false;
        }
    }
    public static bool ClearToken()
    {
        try
        {
            if (File.Exists(TokenPath)) File.Delete(TokenPath);
            // Success is judged by checking again, so a file that still exists gives false.
            bool cleared = !File.Exists(TokenPath);
            if (cleared) LegacyTokenMigrationFailed = false;
            return cleared;
        }
        catch
        {
            return false;
        }
    }

    public static string? GetEmail()
    {
        try
        {
            if (File.Exists(AccountPath))
            {
                string e = File.ReadAllText(AccountPath).Trim();
                return string.IsNullOrEmpty(e) ? (string?)null : e;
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
            File.WriteAllText(AccountPath, (email ?? string.Empty).Trim(), new UTF8Encoding(false));
        }
        catch { }
    }

    public static string DeviceFingerprint()
    {
        try
        {
            string raw = $"{Environment.MachineName}|{Environment.UserName}";
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                var sb = new StringBuilder("cad-");
                // Only the first 16 of the 32 hash bytes are used, giving "cad-" plus 32 lowercase
                // hex characters, 36 in all.
                for (int i = 0; i < 16; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }
        catch
        {
            return "cad-unknown";
        }
    }

    public static string DeviceName => Environment.MachineName + " / " + HostPlatform.DisplayName;
}
