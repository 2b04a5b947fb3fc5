using System;
using System.Globalization;
using System.Linq;

namespace BelviLor.Core.Utils
{
    public static class StringUtils
    {
        /// <summary>
        /// Display name from a login: the part before '@', split on '.', '_', '-' and spaces,
        /// each word capitalized. Example: "joao.silva" gives "Joao Silva".
        /// </summary>
        public static string ToDisplayName(string user)
        {
            if (string.IsNullOrWhiteSpace(user))
            {
                return string.Empty;
            }

            var nome = user.Trim();
            var arroba = nome.IndexOf('@');
            if (arroba > 0)
            {
                nome = nome.Substring(0, arroba);
            }

            var partes = nome.Split(new[] { '.', '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", partes.Select(p =>
                char.ToUpper(p[0], CultureInfo.InvariantCulture) + p.Substring(1).ToLower(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Removes tail when the text ends with it (ignoring trailing spaces), so a reply that
        /// repeats the question at its end does not show it twice. Otherwise the text is
        /// returned unchanged.
        /// </summary>
        public static string StripTrailingSubstring(string text, string tail)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(tail))
            {
                return text;
            }

            var semEspacos = text.TrimEnd();
            var fim = tail.Trim();
            if (semEspacos.Length > fim.Length && semEspacos.EndsWith(fim, StringComparison.Ordinal))
            {
                return semEspacos.Substring(0, semEspacos.Length - fim.Length).TrimEnd();
            }

            return text;
        }
    }
}
