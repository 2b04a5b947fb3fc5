/*
 * Draws a chat conversation inside a WinForms WebBrowser by building JavaScript calls to page
 * functions such as addChatMessage, updateStreamingMessage and showTypingIndicator, and running
 * them through eval. Each call is guarded with if(window.name), so a page without that function
 * skips it. Text reaches the scripts through LiteralJs, and replies are turned from a small
 * Markdown subset into HTML by RenderMarkdownToHtml, Inline and EscaparHtml. Each instance keeps
 * the conversation history, the session's token and cost sums that feed the footer of final
 * bubbles, and flags set by the host. Mode subclasses override BuildFinalMessageHtml to append
 * cards, or GetAutoInitialMessage to supply a first message when a file is attached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BelviLor.Core;
using BelviLor.Providers;
using Newtonsoft.Json;

namespace BelviLor.UI
{
    /// <summary>
    /// Draws the chat through the page's scripts; every member does nothing when the browser has
    /// no document.
    /// </summary>
    public partial class ChatUIHelper
    {
        /// <summary>
        /// Role and text pairs, appended by InjectMessage and by the final UpdateStreamingMessage
        /// call, emptied by ClearConversationHistory, and copied out by GetConversationHistory.
        /// </summary>
        private readonly List<Tuple<string, string>> _historico = new List<Tuple<string, string>>();
        private bool _resultadoValidacaoRecebido;
        /// <summary>
        /// Set to true when a rubric apply is started in the Rubricas part, and read back through
        /// GetRubricaCadastroPendente.
        /// </summary>
        private bool _rubricaCadastroPendente;
        private int? _moduloDoSistema;
        /// <summary>
        /// These sums carry across final replies until ClearConversationHistory resets them.
        /// </summary>
        private int _tokensEntradaSessao;
        private int _tokensSaidaSessao;
        private double _custoSessao;

        /// <summary>
        /// Draws a finished bubble. formatContent false means the content is already HTML; a user
        /// message is always recorded in the history, an assistant one when it is not streaming.
        /// </summary>
        public void InjectMessage(WebBrowser webBrowser, string role, string content, bool isStreaming, bool formatContent)
        {
            // Streaming assistant parts are not recorded here, because the final
            // UpdateStreamingMessage records the finished reply; recording both would duplicate
            // it.
            bool usuario = role == "user";
            if (usuario || !isStreaming)
            {
                // The history is written before the document check, so messages are kept even when
                // no page is loaded.
                _historico.Add(Tuple.Create(usuario ? "user" : "assistant", content ?? string.Empty));
            }
            if (webBrowser?.Document == null)
            {
                return;
            }
            // There are three cases: with formatContent false the content goes in as given (for
            // example a prebuilt card); a user message is escaped with line breaks as <br>; an
            // assistant message is rendered as Markdown.
            string html = !formatContent ? content : usuario ? TextoParaHtml(content) : RenderMarkdownToHtml(content);
            // Only finished, formatted assistant replies get the feedback row, so injected cards
            // and user messages never show it.
            bool comFeedback = !usuario && !isStreaming && formatContent;
            ExecutarNaPagina(webBrowser, "if(window.addChatMessage)window.addChatMessage(" + LiteralJs(usuario ? "user" : "assistant") +
                "," + LiteralJs(html) + ",null," + (comFeedback ? "true" : "false") + ");");
        }

        /// <summary>
        /// Creates or updates the bubble with that id. The final call records the reply, draws it
        /// through BuildFinalMessageHtml and adds the feedback row (and the session's cost line
        /// when that setting is on).
        /// </summary>
        public void UpdateStreamingMessage(WebBrowser webBrowser, string streamingId, string content, bool isFinal, double? cost = null, int? inputTokens = null, int? outputTokens = null)
        {
            if (isFinal)
            {
                // As in InjectMessage, the reply is recorded even when the browser has no
                // document.
                _historico.Add(Tuple.Create("assistant", content ?? string.Empty));
            }
            if (webBrowser?.Document == null)
            {
                return;
            }
            string rodape = null;
            if (isFinal)
            {
                // Missing counts add zero. For example, two final replies with 100 and then 50
                // input tokens make the second footer show 150.
                _tokensEntradaSessao += inputTokens ?? 0;
                _tokensSaidaSessao += outputTokens ?? 0;
                _custoSessao += cost ?? 0;
                // With the setting off, rodape stays null and LiteralJs passes a JavaScript null
                // to the page.
                if (DominioAIEnvironment.ResolveMostrarCustoAcumulado())
                {
                    rodape = LinhaDeCusto(_tokensEntradaSessao, _tokensSaidaSessao, _custoSessao);
                }
            }
            // Partial updates are plain Markdown; only the final call goes through the virtual
            // BuildFinalMessageHtml, so a mode's card appears once, under the complete text.
            string html = isFinal ? BuildFinalMessageHtml(streamingId, content) : RenderMarkdownToHtml(content);
            ExecutarNaPagina(webBrowser, "if(window.updateStreamingMessage)window.updateStreamingMessage(" + LiteralJs(streamingId) + "," +
                LiteralJs(html) + "," + (isFinal ? "true" : "false") + "," + LiteralJs(rodape) + ");");
        }

        /// <summary>The HTML of a finished reply; a mode's helper adds its card or button here.</summary>
        protected virtual string BuildFinalMessageHtml(string streamingId, string content)
        {
            return RenderMarkdownToHtml(content);
        }

        public void ShowTypingIndicator(WebBrowser webBrowser, string text)
        {
            ExecutarNaPagina(webBrowser, "if(window.showTypingIndicator)window.showTypingIndicator(" + LiteralJs(text) + ");");
        }

        /// <summary>Shows a thinking step on the indicator that is up; the earlier steps stay listed above it.</summary>
        public void SetTypingIndicatorText(WebBrowser webBrowser, string text)
        {
            ExecutarNaPagina(webBrowser, "if(window.setTypingIndicatorText)window.setTypingIndicatorText(" + LiteralJs(text) + ");");
        }

        public void HideTypingIndicator(WebBrowser webBrowser)
        {
            ExecutarNaPagina(webBrowser, "if(window.hideTypingIndicator)window.hideTypingIndicator();");
        }

        /// <summary>Removes the upload status (elements with the class upload-status).</summary>
        public void HideUploadStatusIndicator(WebBrowser webBrowser)
        {
            ExecutarNaPagina(webBrowser, "if(window.hideUploadStatus)window.hideUploadStatus();");
        }

        public void ShowError(WebBrowser webBrowser, string message)
        {
            ExecutarNaPagina(webBrowser, "if(window.showErrorMessage)window.showErrorMessage(" + LiteralJs(message) + ");");
        }

        public void ShowSendError(WebBrowser webBrowser, string detail)
        {
            ShowError(webBrowser, string.IsNullOrWhiteSpace(detail) ? "Não foi possível enviar sua mensagem. Tente novamente." : detail);
        }

        /// <summary>Shows the message (or the text for the response's status) and, to close, locks the input.</summary>
        public void ShowServerErrorAndClose(WebBrowser webBrowser, string message, bool closeControl, ChatResponse response = null)
        {
            if (webBrowser?.Document == null)
            {
                return;
            }
            // A non-blank message wins; only without one does the HTTP status choose the text.
            ShowError(webBrowser, MensagemDeErroDoServidor(message, response?.HttpStatusCode));
            if (closeControl)
            {
                // Input is locked only when closeControl is true, using the same disable script
                // that is shared with the rest of the chat.
                ExecutarNaPagina(webBrowser, ChatInputScripts.GetDisableChatScript());
            }
        }

        /// <summary>The welcome, from the page's data-welcome-user and data-welcome-line2.</summary>
        public void ShowWelcomeMessage(WebBrowser webBrowser)
        {
            ExecutarNaPagina(webBrowser, "if(window.showWelcome)window.showWelcome();");
        }

        public void InjectOperationResult(WebBrowser webBrowser, string role, bool sucesso)
        {
            string texto = sucesso ? "Operação concluída com sucesso." : "Não foi possível concluir a operação.";
            // Any role other than "user" is drawn as assistant; the class sucesso or falha lets
            // the page style the outcome.
            ExecutarNaPagina(webBrowser, "if(window.addChatMessage)window.addChatMessage(" + LiteralJs(role == "user" ? "user" : "assistant") +
                "," + LiteralJs("<p class=\"operation-result " + (sucesso ? "sucesso" : "falha") + "\">" + texto + "</p>") + ",null,false);");
        }

        public static void UpdateSubtitleInBrowser(WebBrowser webBrowser, string subtitle)
        {
            // The script is wrapped in a function so its variables stay out of the page's global
            // scope under eval; an empty subtitle hides the element.
            ExecutarNaPagina(webBrowser, "(function(){var s=document.getElementById('triaSubtitle');if(!s)return;var t=" + LiteralJs(subtitle ?? string.Empty) +
                ";s.innerText=t;s.className=t?'tria-subtitle has-content':'tria-subtitle';s.style.display=t?'block':'none';})();");
        }

        public static void UpdatePlaceholderInBrowser(WebBrowser webBrowser, string placeholder)
        {
            ExecutarNaPagina(webBrowser, "(function(){var i=document.getElementById('chatInput');if(i)i.setAttribute('placeholder'," + LiteralJs(placeholder ?? string.Empty) + ");})();");
        }

        public static void RecordSuppressedUiException(Exception ex)
        {
            if (ex != null)
            {
                // ToString of the exception includes its type and stack trace in the warning.
                System.Diagnostics.Trace.TraceWarning("Chat: exceção suprimida na interface: " + ex);
            }
        }

        public void SetValidationResultReceived(bool recebido) { _resultadoValidacaoRecebido = recebido; }
        public void SetRubricaCadastroPendente(bool pendente) { _rubricaCadastroPendente = pendente; }
        public bool GetRubricaCadastroPendente() { return _rubricaCadastroPendente; }
        public void SetSystemModule(int moduleCode) { _moduloDoSistema = moduleCode; }

        /// <summary>The mode's automatic first message; null (the welcome shows) where the mode has none.</summary>
        public virtual string GetAutoInitialMessage(string submode, string arquivo) { return null; }

        /// <summary>Empties the history and the session's token and cost sums.</summary>
        public void ClearConversationHistory()
        {
            // Only the history and sums are reset; the rubric state and the other flags keep their
            // values.
            _historico.Clear();
            _tokensEntradaSessao = 0;
            _tokensSaidaSessao = 0;
            _custoSessao = 0;
        }

        /// <summary>The conversation as drawn: role ("user" or "assistant") and final text.</summary>
        internal IReadOnlyList<Tuple<string, string>> GetConversationHistory() { return _historico.ToList().AsReadOnly(); }

        /// <summary>The HTML a final reply is drawn with (escaped, headings, bold, lists, tables, fenced blocks).</summary>
        internal static string RenderMarkdownToHtml(string text)
        {
            // Null or empty text gives an empty string.
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            // "\r\n" is replaced first so a Windows line end becomes one break, not two.
            var linhas = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var html = new StringBuilder();
            var paragrafo = new List<string>();
            string lista = null;
            // Closes the pending paragraph (its lines joined by <br>, each formatted inline) and
            // any open list; it runs before every block element and once at the end.
            Action fecharBlocos = () =>
            {
                if (paragrafo.Count > 0)
                {
                    html.Append("<p>").Append(string.Join("<br>", paragrafo.Select(Inline))).Append("</p>");
                    paragrafo.Clear();
                }
                if (lista != null)
                {
                    html.Append("</").Append(lista).Append('>');
                    lista = null;
                }
            };
            for (int i = 0; i < linhas.Length; i++)
            {
                string t = linhas[i].Trim();
                Match m;
                // Code lines are kept untrimmed until a line starting with ```; an unclosed fence
                // runs to the end of the text. The loop leaves i on the closing fence, which the
                // outer i++ then skips.
                if (t.StartsWith("```"))
                {
                    fecharBlocos();
                    var codigo = new List<string>();
                    for (i++; i < linhas.Length && !linhas[i].Trim().StartsWith("```"); i++)
                    {
                        codigo.Add(linhas[i]);
                    }
                    html.Append("<pre><code>").Append(EscaparHtml(string.Join("\n", codigo))).Append("</code></pre>");
                }
                else if (t.StartsWith("|") && i + 1 < linhas.Length && Regex.IsMatch(linhas[i + 1].Trim(), @"^\|?[\s:\-|]*-[\s:\-|]*$"))
                {
                    fecharBlocos();
                    html.Append("<table><thead><tr>");
                    foreach (var celula in CelulasDaTabela(t))
                    {
                        html.Append("<th>").Append(Inline(celula)).Append("</th>");
                    }
                    html.Append("</tr></thead><tbody>");
                    // Adding 2 skips the header and separator rows; body rows continue while lines
                    // start with '|'.
                    for (i += 2; i < linhas.Length && linhas[i].Trim().StartsWith("|"); i++)
                    {
                        html.Append("<tr>");
                        foreach (var celula in CelulasDaTabela(linhas[i].Trim()))
                        {
                            html.Append("<td>").Append(Inline(celula)).Append("</td>");
                        }
                        html.Append("</tr>");
                    }
                    // The row loop stops on the first non-table line, and without this step back
                    // the outer i++ would skip that line.
                    i--;
                    html.Append("</tbody></table>");
                }
                else if ((m = Regex.Match(t, @"^(#{1,6})\s+(.*)$")).Success)
                {
                    fecharBlocos();
                    int nivel = m.Groups[1].Length;
                    // Trailing hashes and spaces are dropped, so "## Total ##" gives
                    // <h2>Total</h2>; "#tag" with no space is not a heading.
                    html.Append("<h").Append(nivel).Append('>').Append(Inline(m.Groups[2].Value.TrimEnd('#', ' '))).Append("</h").Append(nivel).Append('>');
                }
                else if ((m = Regex.Match(t, @"^(?:([-*+])|\d+[.)])\s+(.*)$")).Success)
                {
                    // A bullet (-, * or +) gives ul, and "1." or "1)" gives ol.
                    string tipo = m.Groups[1].Success ? "ul" : "ol";
                    // Items of the same type share one list; a type change or a pending paragraph
                    // starts a new one. For example, "- a" then "1. b" closes the ul and opens an
                    // ol.
                    if (lista != tipo || paragrafo.Count > 0)
                    {
                        fecharBlocos();
                        html.Append('<').Append(tipo).Append('>');
                        lista = tipo;
                    }
                    html.Append("<li>").Append(Inline(m.Groups[2].Value)).Append("</li>");
                }
                else if (t.Length == 0)
                {
                    // A blank line ends both the paragraph and the list.
                    fecharBlocos();
                }
                else
                {
                    // Plain text after a list closes the list; the following lines build a
                    // paragraph.
                    if (lista != null)
                    {
                        fecharBlocos();
                    }
                    paragrafo.Add(t);
                }
            }
            fecharBlocos();
            return html.ToString();
        }

        /// <summary>The text for a server error: the message given, else one for the HTTP status.</summary>
        internal static string MensagemDeErroDoServidor(string message, int? status)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }
            // Comparisons with a null status are false, so null falls through to the generic
            // message at the end.
            if (status == 401 || status == 403)
            {
                return "Acesso não autorizado. Verifique suas credenciais e abra o chat novamente.";
            }
            if (status == 429)
            {
                return "Limite de uso atingido. Aguarde alguns instantes e tente novamente.";
            }
            if (status >= 500)
            {
                return "O servidor de IA está indisponível no momento. Tente novamente mais tarde.";
            }
            return "Ocorreu um erro ao processar sua mensagem. Tente novamente.";
        }

        /// <summary>The cost line of the final bubble: the tokens and cost summed over the session.</summary>
        internal static string LinhaDeCusto(int tokensEntrada, int tokensSaida, double custo)
        {
            // Invariant culture keeps '.' as the decimal point; the cost shows four places, so
            // 0.01234 prints as 0.0123.
            return string.Format(CultureInfo.InvariantCulture, "Sessão: {0} tokens de entrada, {1} de saída, custo acumulado US$ {2:0.0000}",
                tokensEntrada, tokensSaida, custo);
        }

        private static IEnumerable<string> CelulasDaTabela(string linha)
        {
            // Outer pipes are removed before splitting, so "| a | b |" gives the cells "a" and
            // "b".
            return linha.Trim().Trim('|').Split('|').Select(c => c.Trim());
        }

        /// <summary>Escapes the text, then `code` and **bold**.</summary>
        private static string Inline(string texto)
        {
            // Odd indexes lie between backticks. For "use `x` now" the parts are "use ", "x" and "
            // now", and index 1 becomes code. For "a `b" index 1 is last, so it is drawn as text
            // with its backtick put back.
            var partes = texto.Split('`');
            var sb = new StringBuilder();
            for (int i = 0; i < partes.Length; i++)
            {
                // Escaping comes before wrapping, so tags typed inside code or bold stay visible
                // text; the ** markers are not affected by escaping.
                var parte = EscaparHtml(partes[i]);
                if (i % 2 == 1 && i < partes.Length - 1)
                {
                    sb.Append("<code>").Append(parte).Append("</code>");
                }
                else
                {
                    // Bold is matched non-greedily within one segment, never across a code span.
                    sb.Append(Regex.Replace(i % 2 == 1 ? "`" + parte : parte, @"\*\*(.+?)\*\*", "<strong>$1</strong>"));
                }
            }
            return sb.ToString();
        }

        private static string EscaparHtml(string texto)
        {
            // '&' is replaced first so the entities added afterwards are not escaped again.
            return (texto ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        private static string TextoParaHtml(string texto)
        {
            // The text is escaped before <br> is added, so the added tags survive.
            return EscaparHtml(texto).Replace("\r\n", "\n").Replace("\n", "<br>");
        }

        /// <summary>A JavaScript string literal (null gives null), non-ASCII escaped.</summary>
        internal static string LiteralJs(string texto)
        {
            return texto == null ? "null" : JsonConvert.ToString(texto, '"', StringEscapeHandling.EscapeNonAscii);
        }

        private static void ExecutarNaPagina(WebBrowser webBrowser, string script)
        {
            if (webBrowser?.Document == null)
            {
                return;
            }
            try
            {
                webBrowser.Document.InvokeScript("eval", new object[] { script });
            }
            catch (Exception ex)
            {
                // Failures are traced and not thrown, so a broken page never fails the caller.
                RecordSuppressedUiException(ex);
            }
        }
    }

    /// <summary>
    /// This mode and the orchestrator below use the base behaviour without changes.
    /// </summary>
    public class ChatUIHelperConsultorias : ChatUIHelper { }
    public class ChatUIHelperAnalisadorRelatorios : ChatUIHelper
    {
        /// <summary>
        /// Submode 0 maps to "GERAL"; any other value becomes its number as text, for example 3
        /// gives "3".
        /// </summary>
        public static string SubmodeFromInt(int submode) { return submode == 0 ? "GERAL" : submode.ToString(); }
    }
    public class ChatUIHelperPlanejadorTributario : ChatUIHelper
    {
        public override string GetAutoInitialMessage(string submode, string arquivo)
        {
            // Without a file this returns null, so the welcome shows; the file name is trimmed
            // into the request.
            return string.IsNullOrWhiteSpace(arquivo) ? null
                : "Analise o arquivo anexado (" + arquivo.Trim() + ") e apresente o planejamento tributário.";
        }
    }
    public class ChatUIHelperDemonstrativoINSSEsocial : ChatUIHelper
    {
        public override string GetAutoInitialMessage(string submode, string arquivo)
        {
            return string.IsNullOrWhiteSpace(arquivo) ? null
                : "Analise o demonstrativo de INSS do eSocial anexado (" + arquivo.Trim() + ") e responda com o resultado em JSON.";
        }
    }
    public class ChatUIHelperVinculoContas : ChatUIHelper
    {
        public override string GetAutoInitialMessage(string submode, string arquivo)
        {
            return string.IsNullOrWhiteSpace(arquivo) ? null
                : "Faça o vínculo das contas do arquivo anexado (" + arquivo.Trim() + ") e responda com o resultado em JSON.";
        }
    }
    public class ChatUIHelperOrquestrador : ChatUIHelper { }
}
