using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelviLor.Core.Utils
{
    /// <summary>
    /// Static helpers. Every string method here returns null or empty input unchanged.
    /// </summary>
    public static class DataTransformer
    {
        /// <summary>
        /// Remove caracteres especiais problemáticos: variation selectors, surrogates, U+FFFD, BOM,
        /// uso privado, controles e zero-width, além do número e dos pontos no início do título.
        /// Use antes de enviar título para a IA ou exibir na interface.
        /// </summary>
        public static string SanitizeTitleForDisplay(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
            {
                // U+FE0F and U+20E3 are the emoji variation selector and the combining keycap.
                // Dropping them leaves the bare digit of a keycap, which the leading-number strip
                // below then removes.
                if (c == '\uFE0F' || c == '\u20E3')
                    continue;
                // Both halves of every surrogate pair are dropped. Any character outside the Basic
                // Multilingual Plane, which includes most emoji, disappears entirely instead of
                // being left half-encoded.
                if (char.IsSurrogate(c))
                    continue;
                if (c == '\uFFFD' || c == '\uFEFF')
                    continue;
                if (char.GetUnicodeCategory(c) == UnicodeCategory.PrivateUse)
                    continue;
                if (char.GetUnicodeCategory(c) == UnicodeCategory.OtherNotAssigned && c > '\uFFFF')
                    continue;
                // Newline, carriage return and tab are kept here. The Trim below removes them only
                // at the ends.
                if (char.IsControl(c) && c != '\n' && c != '\r' && c != '\t')
                    continue;
                // Zero-width
                if (c == '\u200B' || c == '\u200C' || c == '\u200D' || c == '\u2060')
                    continue;
                sb.Append(c);
            }

            // Trimming before the digit scan keeps leading whitespace from hiding the number.
            // Example: "  3. Resumo" becomes "3. Resumo", then "Resumo".
            string result = sb.ToString().Trim();
            // Remove o número no início do título (a IA coloca número antes do título) e os pontos que sobrarem
            int pos = 0;
            // Any leading run of digits is removed, not only list numbers. "2024 vendas" becomes
            // "vendas", and a title made only of digits becomes empty.
            while (pos < result.Length && char.IsDigit(result[pos]))
                pos++;
            while (pos < result.Length && (result[pos] == ' ' || result[pos] == '\t'))
                pos++;
            if (pos > 0)
                result = result.Substring(pos).TrimStart();
            // Every leading dot is removed, along with the spaces between dots. "1. . Título" ends
            // as "Título".
            while (result.Length > 0 && result[0] == '.')
                result = result.Substring(1).TrimStart();
            return result;
        }

        /// <summary>
        /// Valida a entrada: não vazia e com no máximo 10.000 caracteres.
        /// </summary>
        public static bool ValidateInput(string input)
        {
            // Whitespace-only input counts as empty. Exactly 10,000 characters still passes.
            return !string.IsNullOrWhiteSpace(input) && input.Length <= 10000; // Limita a 10k caracteres
        }

        /// <summary>
        /// Limpa texto removendo caracteres Unicode problemáticos (ícones, símbolos de composição, etc)
        /// </summary>
        public static string CleanUnicodeCharacters(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            StringBuilder cleaned = new StringBuilder();
            foreach (char c in text)
            {
                // Ignora caracteres inválidos/problemáticos
                if (char.IsSurrogate(c))
                    continue;

                // Ignora caracteres de controle, exceto quebras de linha e tabs
                if (char.IsControl(c) && c != '\n' && c != '\r' && c != '\t')
                    continue;

                // Unicode Replacement Character
                if (c == '\uFFFD')
                    continue;

                // Zero Width Space / Non-joiner / Joiner (Costumam aparecer em ícones compostos de emojis)
                if (c == '\u200B' || c == '\u200C' || c == '\u200D' || c == '\u2060')
                    continue;

                // Zero-width no-break space (BOM) e outros que podem quebrar layout
                if (c == '\uFEFF')
                    continue;

                // Unlike SanitizeTitleForDisplay, this also drops every unassigned BMP character
                // and every Format-category character except the soft hyphen.
                UnicodeCategory category = char.GetUnicodeCategory(c);

                // Ignora PrivateUse e OtherNotAssigned (emoji, caixas vazias)
                if (category == UnicodeCategory.PrivateUse || category == UnicodeCategory.OtherNotAssigned)
                    continue;

                // Drops CJK compatibility ideographs even though they are assigned characters.
                if (c >= '\uF900' && c <= '\uFAFF') // CJK Compatibility
                    continue;

                if (c >= '\uFFF0' && c <= '\uFFFF') // Specials
                    continue;

                // Ignora caracteres de formatação invisíveis, mas protege o hífen suave (\xAD)
                if (category == UnicodeCategory.Format && c != '\u00AD')
                    continue;

                cleaned.Append(c);
            }

            return cleaned.ToString();
        }

        /// <summary>
        /// Decodifica entidades HTML (&amp;, &gt;, &lt;, &quot;, &#39;, etc.)
        /// para exibir texto correto na interface (ex.: tabelas do Power BI sem encode duplicado).
        /// </summary>
        public static string DecodeHtmlEntities(string text)
        {
            // HtmlDecode decodes one level only, so "&amp;lt;" becomes "&lt;", not "<".
            if (string.IsNullOrEmpty(text)) return text;
            return System.Net.WebUtility.HtmlDecode(text);
        }

        /// <summary>
        /// Obtém o valor como string de um token JSON, serializando o token quando não for JValue.
        /// Usado quando a IA envia valores como arrays em vez de valores primitivos.
        /// </summary>
        public static string SafeTokenString(JToken token)
        {
            if (token == null) return null;

            JValue asValue = token as JValue;
            // A JSON null yields null. Any array or object falls through to compact serialization,
            // e.g. ["a","b"] becomes the text ["a","b"].
            if (asValue != null)
                return asValue.Value?.ToString();

            return JsonConvert.SerializeObject(token, Formatting.None);
        }

        /// <summary>Obtém o valor da chave como string, sem os espaços das pontas.</summary>
        public static string GetString(JObject obj, string key)
        {
            if (obj == null) return null;
            JToken token = obj[key];
            if (token == null) return null;
            string value = SafeTokenString(token);
            // Missing keys, JSON null and whitespace-only values all come back as null. Other
            // values are trimmed.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Same lookup as GetString, but whitespace is preserved and an empty string stays empty
        /// instead of becoming null.
        /// </summary>
        public static string GetRawString(JObject obj, string key)
        {
            if (obj == null) return null;
            JToken token = obj[key];
            if (token == null) return null;

            // Se for null, retornar null
            if (token.Type == JTokenType.Null) return null;

            // Se for JValue (primitivo), pegar o valor direto sem trim
            JValue asValue = token as JValue;
            if (asValue != null)
                return asValue.Value?.ToString();

            // Para arrays ou objetos, usar serialização
            return SafeTokenString(token);
        }

        // Tenta ler token como número tanto se o JSON enviou número quanto string numérica
        public static double GetDouble(JObject obj, string key)
        {
            if (obj == null) return 0;
            JToken token = obj[key];
            if (token == null) return 0;

            // Se for JSON value number, pega direto
            JValue asValue = token as JValue;
            // Numeric tokens are converted directly, so culture never affects real JSON numbers.
            if (asValue != null && (asValue.Type == JTokenType.Integer || asValue.Type == JTokenType.Float))
                return asValue.Value<double>();

            string str = SafeTokenString(token) ?? "0";
            // Parsing uses the invariant culture with NumberStyles.Any, so "1.5" gives 1.5 and
            // "1,5" gives 15, because the comma is read as a thousands separator. Missing, null or
            // unparseable values all give 0, which cannot be told apart from a real zero.
            return double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out double val) ? val : 0;
        }
    }
}
