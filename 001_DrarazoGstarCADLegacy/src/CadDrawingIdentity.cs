/*
 * Produces a text id for an open drawing within the process. It uses the database's fingerprint
 * GUID, normalized, when one is available. Otherwise it hashes the drawing's absolute path with
 * SHA-256, uppercased first, and returns null when neither source works.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;

namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>
    /// 进程内 CAD 图本稳定锚：优先物理文档 FingerprintGuid（每张打开的 dwg 自带）；
    /// 仅当 Database 侧取不到有效指纹时，才用「绝对路径 UPPER 口径 SHA256 前 16 字节」兜底，
    /// 前缀 DWG_HASH_ 与 Guid 锚区分。
    /// </summary>
    public static class CadDrawingIdentity
    {
        private const string DrawingIdPrefixGuid = "DWG_GUID_";
        private const string DrawingIdPrefixPath = "DWG_HASH_";

        public static string ResolveDrawingId(Database db, Document doc = null)
        {
            if (db == null && doc == null)
            {
                return null;
            }

            // db takes precedence over doc; if db is null and doc.Database is null, only the path
            // lookup through the active document remains.
            Database targetDb = db ?? doc.Database;

            // 优先级 1：数据库指纹（不依赖路径是否变化）。
            if (targetDb != null)
            {
                // Any exception while reading the fingerprint falls through to the path hash
                // instead of failing the call.
                try
                {
                    string fpGuid = targetDb.FingerprintGuid;
                    if (!string.IsNullOrWhiteSpace(fpGuid))
                    {
                        // Braces and hyphens are stripped and the result is uppercased, so
                        // "{ab-cd}" and "ABCD" both yield "DWG_GUID_ABCD".
                        string normalized = fpGuid.Replace("{", string.Empty)
                            .Replace("}", string.Empty)
                            .Replace("-", string.Empty)
                            .Trim()
                            .ToUpperInvariant();
                        if (!string.IsNullOrEmpty(normalized) && normalized != "00000000000000000000000000000000")
                        {
                            return DrawingIdPrefixGuid + normalized;
                        }
                    }
                }
                catch
                {
                }
            }

            // 优先级 2：路径哈希兜底
            string filePath = null;
            if (targetDb != null && !string.IsNullOrWhiteSpace(targetDb.Filename))
            {
                filePath = targetDb.Filename;
            }
            else
            {
                // Without a database filename, the document name is used: the passed doc, else the
                // active document, and only if that document belongs to the same database.
                Document currentDoc = doc;
                if (currentDoc == null)
                {
                    try
                    {
                        currentDoc = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager != null
                            ? Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                            : null;
                    }
                    catch
                    {
                    }
                }

                if (currentDoc != null
                    && (targetDb == null || currentDoc.Database == targetDb)
                    && !string.IsNullOrWhiteSpace(currentDoc.Name))
                {
                    filePath = currentDoc.Name;
                }
            }

            if (string.IsNullOrWhiteSpace(filePath))
            {
                return null;
            }

            try
            {
                // Relative names yield null, since GetFullPath would make the hash depend on the
                // current directory.
                if (!Path.IsPathRooted(filePath))
                {
                    return null;
                }

                // Uppercasing maps paths that differ only in letter case to the same id.
                string normalized = Path.GetFullPath(filePath).Trim().ToUpperInvariant();
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                    var sb = new StringBuilder(DrawingIdPrefixPath);
                    // Only the first 16 of the 32 hash bytes are kept, giving "DWG_HASH_" followed
                    // by 32 uppercase hex digits.
                    for (int i = 0; i < 16; i++)
                    {
                        sb.Append(hash[i].ToString("X2"));
                    }

                    return sb.ToString();
                }
            }
            catch
            {
                // Path or hashing errors return null, the same as having no identity at all.
                return null;
            }
        }
    }
}
