/*
 * Reads text resources embedded in an assembly. FindByName returns the first manifest resource
 * name that ends with the given file name, ignoring case, or null. Read tries the exact name
 * first, then a loose match on the file name, then three rewritten names, and throws
 * FileNotFoundException listing every available name if none opens; the content is decoded as
 * UTF-8.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace BelviLor.Core.Utils
{
    public static class EmbeddedResourceReader
    {
        public static string FindByName(Assembly assembly, string fileName)
        {
            if (assembly == null || string.IsNullOrEmpty(fileName)) return null;
            var names = assembly.GetManifestResourceNames();
            foreach (var name in names)
                if (name.EndsWith(fileName, StringComparison.OrdinalIgnoreCase)) return name;
            return null;
        }

        public static string Read(Assembly assembly, string resourceName)
        {
            if (assembly == null || string.IsNullOrEmpty(resourceName))
                throw new ArgumentNullException(resourceName == null ? nameof(resourceName) : nameof(assembly));

            Stream stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                var names = assembly.GetManifestResourceNames();
                // The file name is the last two dot-separated segments: for
                // "BelviLor.Resources.Chat.styles.chat.css" that is "chat.css", whatever the prefix.
                var fileName = string.Join(".", resourceName.Split('.').Reverse().Take(2).Reverse());
                // The IndexOf test already covers EndsWith, so any name containing the file name
                // matches, and the first one in manifest order wins.
                var realName = Array.Find(names, r => r.EndsWith(fileName, StringComparison.OrdinalIgnoreCase) || r.IndexOf(fileName, StringComparison.OrdinalIgnoreCase) >= 0);
                if (realName != null) stream = assembly.GetManifestResourceStream(realName);
                if (stream == null)
                {
                    // Strips prefixes, e.g. "BelviLor.Resources.Chat.styles.chat.css" gives
                    // "Resources.Chat.styles.chat.css"; alt2 removes every "BelviLor." occurrence.
                    var alt1 = resourceName.Replace("BelviLor.Resources.Chat", "Resources.Chat");
                    var alt2 = resourceName.Replace("BelviLor.", "");
                    var alt3 = fileName;
                    foreach (var alt in new[] { alt1, alt2, alt3 })
                    {
                        stream = assembly.GetManifestResourceStream(alt);
                        if (stream != null) break;
                    }
                }
                if (stream == null)
                    throw new FileNotFoundException("Recurso embutido não encontrado: " + resourceName + ". Recursos disponíveis: " + string.Join(", ", names));
            }

            // Disposes the stream whichever lookup opened it.
            using (stream)
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
