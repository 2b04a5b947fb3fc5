/*
 * Maps a file name's extension, ignoring case, to the Content-Type sent on upload; a null name is
 * treated as empty.
 */
using System.IO;

namespace BelviLor.Core.Utils
{
    public static class FileContentType
    {
        /// <summary>Content-Type para envio do arquivo (JSON, TOON, texto).</summary>
        public static string GetForFileName(string fileName)
        {
            switch (Path.GetExtension(fileName ?? "")?.ToLowerInvariant())
            {
                case ".toon": return "application/octet-stream";
                case ".txt": return "text/plain";
                case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case ".pdf": return "application/pdf";
                // Any other extension, or none, is sent as JSON.
                default: return "application/json";
            }
        }
    }
}
