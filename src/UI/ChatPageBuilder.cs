/*
 * Builds one self-contained chat page from embedded resources. The HTML template's stylesheet link
 * is replaced by the inlined CSS, and its external script tags and their marker comment are
 * removed. The JS files are joined into one inline script placed before </body>, after the input
 * init script. The configured user name and second welcome line become data attributes on <body>.
 * ApplyPersonalization then rewrites the title, subtitle, icon and placeholder by regex. All
 * resources are read before any rewriting, and a JS file found neither by its full name nor by
 * FindByName stops the build with an exception.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Security;
using Newtonsoft.Json;
using BelviLor.Core.Utils;
using BelviLor.Core.Models;

namespace BelviLor.UI
{
    public static class ChatPageBuilder
    {
        /// <summary>
        /// Root of the manifest resource names; each resource is addressed as this prefix plus a
        /// dotted path, e.g. NamespacePrefix + ".js.config.js".
        /// </summary>
        private const string NamespacePrefix = "BelviLor.Resources.Chat";

        /// <summary>
        /// Order matters: the files are concatenated in this order into a single script block, so
        /// config.js runs before chat-minimal.js. The same list drives removal of their &lt;script
        /// src&gt; tags from the template.
        /// </summary>
        private static readonly string[] JsFiles = { "config.js", "chat-minimal.js" };

        /// <summary>
        /// Returns the finished HTML. config may be null: the user name then falls back to
        /// "Usuário", the welcome line to the Padrao style's, and no personalization or subtitle
        /// script is applied.
        /// </summary>
        public static string Build(Assembly assembly, AIChatConfig config)
        {
            // Unlike the JS files, the HTML and CSS have no fallback lookup, so a failure reading
            // them propagates straight out of Build.
            string html = EmbeddedResourceReader.Read(assembly, NamespacePrefix + ".chat.html");
            string css = EmbeddedResourceReader.Read(assembly, NamespacePrefix + ".styles.chat.css");

            StringBuilder jsContent = new StringBuilder();

            foreach (string jsFile in JsFiles)
            {
                try
                {
                    // The blank line appended after each file keeps the concatenated scripts
                    // separated.
                    string content = EmbeddedResourceReader.Read(assembly, NamespacePrefix + ".js." + jsFile);
                    jsContent.AppendLine(content);
                    jsContent.AppendLine();
                }
                catch (Exception ex)
                {
                    // Tenta encontrar o recurso pelo nome do arquivo
                    var resourceName = EmbeddedResourceReader.FindByName(assembly, jsFile);

                    // Any exception from the direct read leads to a search by bare file name. If
                    // the read of the found resource also fails, that exception escapes the catch
                    // in place of the FileNotFoundException below.
                    if (resourceName != null)
                    {
                        string content = EmbeddedResourceReader.Read(assembly, resourceName);
                        jsContent.AppendLine(content);
                        jsContent.AppendLine();
                    }
                    else
                    {
                        // The message of the first read error is kept in the text, so the cause of
                        // the failed direct lookup is not lost.
                        throw new FileNotFoundException(
                            $"Não foi possível encontrar o recurso JavaScript: {jsFile}. " +
                            $"Erro: {ex.Message}");
                    }
                }
            }

            // Substitui o link do CSS pelo CSS inline
            // O regex procura por <link rel="stylesheet" href="styles/chat.css">
            html = Regex.Replace(html,
                @"<link\s+rel\s*=\s*[""']stylesheet[""']\s+href\s*=\s*[""']styles/chat\.css[""']\s*>\s*",
                $"<style>\n{css}\n</style>\n",
                RegexOptions.IgnoreCase | RegexOptions.Multiline);

            // Fallback: se ainda houver link para styles/chat.css, substitui também
            if (html.Contains("href=\"styles/chat.css\""))
            {
                // Encontra e substitui qualquer link restante
                var cssLinkIndex = html.IndexOf("href=\"styles/chat.css\"", StringComparison.OrdinalIgnoreCase);
                // This branch runs only when a double-quoted href survived the regex, e.g. a link
                // with extra attributes or with attributes in another order. The tag to replace
                // runs from the nearest "<link" before the href to the first ">" after it.
                if (cssLinkIndex >= 0)
                {
                    var linkStart = html.LastIndexOf("<link", cssLinkIndex, StringComparison.OrdinalIgnoreCase);
                    if (linkStart >= 0)
                    {
                        var linkEnd = html.IndexOf(">", cssLinkIndex);
                        if (linkEnd > linkStart)
                        {
                            var linkTag = html.Substring(linkStart, linkEnd - linkStart + 1);
                            // string.Replace swaps every identical copy of that tag, not only the
                            // copy that was located.
                            html = html.Replace(linkTag, $"<style>\n{css}\n</style>");
                        }
                    }
                }
            }

            // The pattern allows any path before the file name, so src="js/config.js" and
            // src="config.js" are both stripped. Regex.Escape keeps the dot in the name literal.
            foreach (string jsFile in JsFiles)
            {
                // Remove as tags script <script src="js/config.js"></script>
                // O regex procura por <script src="js/config.js"></script> com possíveis espaços/quebras de linha
                html = Regex.Replace(html,
                    $@"<script\s+src\s*=\s*[""'][^""']*{Regex.Escape(jsFile)}[""']\s*>\s*</script>",
                    "",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }

            // Remove o comentário "JavaScript External" também
            html = Regex.Replace(html,
                @"<!--\s*JavaScript\s+External[^-]*-->\s*",
                "",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // Usa o nome do usuário da configuração
            string userName = StringUtils.ToDisplayName(config?.User ?? "Usuário");
            // Escapes the four characters that could end or break a double-quoted attribute value.
            // "&" goes first so the entities added afterwards are not escaped a second time.
            string userNameForHtml = userName
                .Replace("&", "&amp;")
                .Replace("\"", "&quot;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");

            // A segunda linha da tela de boas-vindas: a configurada ou, sem ela, a do estilo.
            string welcomeLine2 = !string.IsNullOrEmpty(config?.Personalization?.WelcomeLine2)
                ? config.Personalization.WelcomeLine2
                : ChatPersonalization.GetWelcomeLine2ForStyle(config?.ChatUIStyle ?? ChatUIStyle.Padrao);
            // Guards against a null from GetWelcomeLine2ForStyle, which would make the Replace
            // chain below throw.
            if (welcomeLine2 == null)
            {
                welcomeLine2 = string.Empty;
            }
            string welcomeLine2ForHtml = welcomeLine2
                .Replace("&", "&amp;")
                .Replace("\"", "&quot;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");

            // Adiciona data attribute no body para facilitar identificação
            html = Regex.Replace(html,
                @"<body(\s[^>]*)?>",
                m => $@"<body{m.Groups[1].Value} data-welcome-user=""{userNameForHtml}"" data-welcome-line2=""{welcomeLine2ForHtml}"">",
                RegexOptions.IgnoreCase);

            // Se não encontrou o body, tenta outra forma
            if (!html.Contains("data-welcome-user="))
            {
                // Literal fallback for a bare "<body>" tag. It is applied only when the data
                // attribute is still absent after the regex, and the match is exact and
                // case-sensitive.
                html = html.Replace("<body>", $"<body data-welcome-user=\"{userNameForHtml}\" data-welcome-line2=\"{welcomeLine2ForHtml}\">");
            }

            // Injeta script inline para ocultar/mostrar subtítulo quando há conteúdo
            string subtitleScript = config?.Personalization != null && 
                !string.IsNullOrEmpty(config.Personalization.Subtitle)
                ? @"(function() {
                    function updateSubtitle() {
                        try {
                            var subtitleEl = document.getElementById('triaSubtitle');
                            if (subtitleEl) {
                                var subtitleText = " + JsonConvert.SerializeObject(config.Personalization.Subtitle) + @";
                                subtitleEl.textContent = subtitleText;
                                if (subtitleText && subtitleText.trim()) {
                                    subtitleEl.classList.add('has-content');
                                    subtitleEl.style.display = 'block';
                                } else {
                                    subtitleEl.classList.remove('has-content');
                                    subtitleEl.style.display = 'none';
                                }
                            }
                        } catch(e) {
                        }
                    }
                    if (document.readyState === 'loading') {
                        document.addEventListener('DOMContentLoaded', updateSubtitle);
                    } else {
                        updateSubtitle();
                    }
                    setTimeout(updateSubtitle, 100);
                    setTimeout(updateSubtitle, 500);
                    setTimeout(updateSubtitle, 1000);
                })();"
                : string.Empty;

            // subtitleScript is empty unless a subtitle is configured. JsonConvert.SerializeObject
            // turns the subtitle into a quoted JS string literal, so quotes or line breaks in it
            // cannot end the string. The script sets the text on DOM ready and again after 100,
            // 500 and 1000 ms. Both this script and the JS bundle are inserted before every
            // "</body>"; a template without one gets neither.
            string inputInitScript = ChatInputScripts.GetInitializationScript(subtitleScript);

            // Injeta no final do body, antes do fechamento da tag
            html = html.Replace("</body>",
                $"\n{inputInitScript}\n<script>\n{jsContent}\n</script>\n</body>");

            // Aplica personalizações do chat (título, subtítulo)
            html = ApplyPersonalization(html, config?.Personalization);

            return html;
        }

        /// <summary>
        /// Rewrites already-built HTML from the personalization settings and returns it unchanged
        /// when personalization is null. Title, subtitle and placeholder text go through
        /// SecurityElement.Escape. IconSvg is inserted exactly as given into each
        /// sparkle-icon-inner div.
        /// </summary>
        public static string ApplyPersonalization(string html, ChatPersonalization personalization)
        {
            if (personalization == null)
            {
                return html;
            }

            if (!string.IsNullOrEmpty(personalization.Title))
            {
                // The title goes into both <title> and the tria-title heading. The lazy .*? with
                // Singleline spans line breaks but stops at the first closing tag.
                html = Regex.Replace(html,
                    @"<title>.*?</title>",
                    m => $"<title>{SecurityElement.Escape(personalization.Title)}</title>",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);

                html = Regex.Replace(html,
                    @"<h1\s+class=[""']tria-title[""']>.*?</h1>",
                    m => $"<h1 class=\"tria-title\">{SecurityElement.Escape(personalization.Title)}</h1>",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }

            // Atualiza o subtítulo preservando os atributos id e class
            // Sempre é substituído pelo valor de personalization, que pode ser vazio
            string subtitleText = !string.IsNullOrEmpty(personalization.Subtitle) 
                ? SecurityElement.Escape(personalization.Subtitle) 
                : string.Empty;
            // has-content is added only when the escaped text is non-empty, e.g. Subtitle "Beta"
            // gives class "tria-subtitle has-content".
            string subtitleClass = !string.IsNullOrEmpty(subtitleText) ? "tria-subtitle has-content" : "tria-subtitle";

            // Primeiro tenta com class antes de id, aceitando outros atributos entre eles
            html = Regex.Replace(html,
                @"<p\s+[^>]*class=[""']tria-subtitle[""'][^>]*id=[""']triaSubtitle[""'][^>]*>.*?</p>",
                m => $"<p class=\"{subtitleClass}\" id=\"triaSubtitle\">{subtitleText}</p>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // Depois tenta no formato exato: <p class="tria-subtitle" id="triaSubtitle">
            html = Regex.Replace(html,
                @"<p\s+class=[""']tria-subtitle[""']\s+id=[""']triaSubtitle[""']>.*?</p>",
                m => $"<p class=\"{subtitleClass}\" id=\"triaSubtitle\">{subtitleText}</p>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // Se o id ficou num formato que as anteriores não trocaram, substitui o conteúdo e
            // garante as classes corretas
            if (html.Contains("id=\"triaSubtitle\"") && !html.Contains($"<p class=\"{subtitleClass}\" id=\"triaSubtitle\">"))
            {
                // Runs only when a triaSubtitle id exists and neither canonical tag was produced,
                // e.g. when id comes before class. It rewrites from the id onward and appends a
                // class attribute, so any class attribute earlier in that tag stays in place.
                html = Regex.Replace(html,
                    @"id=[""']triaSubtitle[""'][^>]*>.*?</p>",
                    m => $"id=\"triaSubtitle\" class=\"{subtitleClass}\">{subtitleText}</p>",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }

            // Only the inner contents of the icon div are swapped; group 1 and group 3 keep the
            // opening and closing tags as they were.
            if (!string.IsNullOrEmpty(personalization.IconSvg))
            {
                html = Regex.Replace(html,
                    @"(<div\s+class=[""']sparkle-icon-inner[""']>)(.*?)(</div>)",
                    m => m.Groups[1].Value + personalization.IconSvg + m.Groups[3].Value,
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }

            if (!string.IsNullOrEmpty(personalization.Placeholder))
            {
                // Only the exact default placeholder text is matched, so a template with any other
                // placeholder keeps its own.
                html = Regex.Replace(html,
                    @"placeholder=[""']Digite sua pergunta para o TRIA[""']",
                    m => $"placeholder=\"{SecurityElement.Escape(personalization.Placeholder)}\"",
                    RegexOptions.IgnoreCase);
            }

            return html;
        }
    }
}
