/*
 * Holds the enterprise configuration and stores it as JSON, encrypted with Windows DPAPI, in a
 * file under the user's roaming AppData. Load decrypts and deserializes that file. Save first runs
 * Validate, then serializes every public property, encrypts the bytes and writes them to a
 * temporary file that replaces the stored one. Protect does both directions through P/Invoke to
 * crypt32. Because the data is protected for the current user, only the Windows account that saved
 * it can load it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace Drarazo.Core.Network
{
    public class EnterpriseSettings
    {
        /// <summary>
        /// Mirrors the Win32 DATA_BLOB layout, a byte count followed by a pointer, so the field
        /// order must stay as is for marshalling.
        /// </summary>
        private struct Blob
        {
            public int Size;
            public IntPtr Data;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref Blob input,
            string description,
            IntPtr entropy,
            IntPtr reserved,
            IntPtr prompt,
            int flags,
            out Blob output);

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CryptUnprotectData(
            ref Blob input,
            IntPtr description,
            IntPtr entropy,
            IntPtr reserved,
            IntPtr prompt,
            int flags,
            out Blob output);

        /// <summary>
        /// Frees the output buffer that DPAPI allocates.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr ptr);

        public bool Enabled { get; set; }
        public bool LocalOnly { get; set; }
        public string Provider { get; set; }
        /// <summary>
        /// Saved together with the other settings, so an imported grant persists in the encrypted
        /// file.
        /// </summary>
        public EnterpriseGrant SignedAuthorization { get; set; }
        public string AuthorizationServer { get; set; }
        public long LastObservedUtc { get; set; }
        public string LicenseKey { get; set; }
        public string Endpoint { get; set; }
        public string ApiKey { get; set; }
        public string Model { get; set; }
        public string SharedGlossaryPath { get; set; }

        private static string StorePath
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "Drarazo", "enterprise.bin");
            }
        }

        /// <summary>
        /// A missing file gives a default instance with Enabled false; a file this account cannot
        /// decrypt throws instead.
        /// </summary>
        public static EnterpriseSettings Load()
        {
            if (!File.Exists(StorePath)) return new EnterpriseSettings();
            string json = Encoding.UTF8.GetString(Protect(File.ReadAllBytes(StorePath), false));
            return new JavaScriptSerializer().Deserialize<EnterpriseSettings>(json);
        }

        /// <summary>
        /// Disabled settings pass without checks. Enabled ones need a licence key or a signed
        /// grant, and LocalOnly stops there, skipping all endpoint, key, model and glossary checks.
        /// </summary>
        public void Validate()
        {
            if (!Enabled) return;
            if (string.IsNullOrWhiteSpace(LicenseKey) && SignedAuthorization == null)
                throw new ArgumentException("请填写企业授权码或导入本机授权文件。");
            if (LocalOnly) return;
            Uri uri;
            if (!Uri.TryCreate(Endpoint, UriKind.Absolute, out uri) || uri.Scheme != "https" || !String.IsNullOrEmpty(uri.UserInfo) || !String.IsNullOrEmpty(uri.Fragment))
                throw new ArgumentException("API 地址必须为 HTTPS 完整接口地址，例如 https://api.example.com/v1/chat/completions");
            if (string.IsNullOrWhiteSpace(ApiKey) || string.IsNullOrWhiteSpace(Model))
                throw new ArgumentException("请填写企业授权码、API 密钥和模型名称。");

            // The shared glossary is optional and its path is only checked when one is given.
            if (!string.IsNullOrWhiteSpace(SharedGlossaryPath) && !File.Exists(SharedGlossaryPath))
                throw new ArgumentException("找不到共享术语库文件，请检查局域网路径及读取权限。");
        }

        public void Save()
        {
            // Validation runs before anything touches disk, so invalid settings are never written.
            Validate();
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            // Secrets such as ApiKey and LicenseKey are in this JSON, which is encrypted on the
            // next line before it is written.
            string json = new JavaScriptSerializer().Serialize(this);
            byte[] encrypted = Protect(Encoding.UTF8.GetBytes(json), true);
            // The complete encrypted bytes go to a uniquely named temporary file, and the stored
            // file is swapped only after that write finishes.
            string temp = StorePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, encrypted);
                if (File.Exists(StorePath)) File.Replace(temp, StorePath, null);
                else File.Move(temp, StorePath);
            }
            finally
            {
                // Removes the temporary file if writing or replacing failed; after a successful
                // swap it no longer exists.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Copies the managed bytes into unmanaged memory, calls DPAPI to encrypt or decrypt, and
        /// copies the result back. Flag 1 forbids any prompt UI, and the description label is
        /// passed only when encrypting.
        /// </summary>
        private static byte[] Protect(byte[] data, bool encrypt)
        {
            Blob input = new Blob { Size = data.Length, Data = Marshal.AllocHGlobal(data.Length) };
            Blob output = new Blob();
            try
            {
                Marshal.Copy(data, 0, input.Data, data.Length);
                bool ok = encrypt
                    ? CryptProtectData(ref input, "Drarazo Enterprise", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output)
                    : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output);
                if (!ok) throw new InvalidOperationException("企业配置无法加密或读取，请使用保存配置的 Windows 账号。");
                byte[] result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, result.Length);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(input.Data);
                // The output buffer is freed only when DPAPI actually allocated one.
                if (output.Data != IntPtr.Zero) LocalFree(output.Data);
            }
        }
    }
}
