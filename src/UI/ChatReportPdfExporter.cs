/*
 * Saves chat content as a PDF. Each public method chooses where the HTML comes from: a script run
 * in the page when the WebBrowser has a document, otherwise markup built from the helper's
 * conversation history. It then hands the HTML to Export, which asks for a target file, reads the
 * embedded PDF stylesheet, generates the bytes and writes them. Results come back as a (Success,
 * Error) pair. Empty content returns the method's own message, a cancelled dialog returns failure
 * with a null error, and an exception while generating or writing returns its text.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using BelviLor.Core.Utils;

namespace BelviLor.UI
{
    /// <summary>
    /// Salva a conversa ou a última resposta do assistente em PDF. O HTML vem da página quando há
    /// documento; sem documento (Mono), do histórico do helper.
    /// </summary>
    public static class ChatReportPdfExporter
    {
        /// <summary>
        /// This name is looked up in the assembly passed by the caller, at export time.
        /// </summary>
        private const string PdfCssResource = "BelviLor.Resources.Chat.styles.chat.pdf.css";

        /// <summary>
        /// As bolhas de usuário e assistente de um clone de #messagesArea, em sequência, sem as
        /// linhas de botões (avaliar, copiar, usar, PDF).
        /// </summary>
        private const string ConversationHtmlScript = "(function(){ var ma = document.getElementById('messagesArea'); if (!ma) return ''; var c = ma.cloneNode(true); var botoes = c.querySelectorAll('.message-feedback'); for (var i = 0; i < botoes.length; i++) { botoes[i].parentNode.removeChild(botoes[i]); } var msgs = c.querySelectorAll('.chat-message.user, .chat-message.assistant'); var h = ''; for (var j = 0; j < msgs.length; j++) { h += msgs[j].outerHTML; } return h; })();";

        /// <summary>Conteúdo da última resposta (bolha do assistente com linha de avaliação), não de um resultado ou card depois dela.</summary>
        private const string LastAssistantHtmlScript = "(function(){ var f = document.querySelectorAll('.chat-message.assistant > .message-feedback'); if (!f.length) return ''; var c = f[f.length - 1].parentNode.querySelector('.message-content'); return c ? c.innerHTML || '' : ''; })();";

        /// <summary>A conversa inteira (bolhas do usuário e do assistente).</summary>
        public static (bool Success, string Error) TryExportLastReportToPdf(ChatUIHelper helper, WebBrowser webBrowser, Assembly assembly)
        {
            // A null browser or one without a document both take the history path.
            string html = webBrowser?.Document != null
                ? RunScript(webBrowser, ConversationHtmlScript)
                : ConversationHtmlFromHistory(helper);
            // wrapAsSingleMessage is false because both sources already produce complete user and
            // assistant bubbles.
            return Export(html, false, "conversa.pdf", "Não há conversa para salvar em PDF.", webBrowser, assembly);
        }

        /// <summary>A última resposta do assistente, sozinha.</summary>
        public static (bool Success, string Error) TryExportSingleMessageToPdf(ChatUIHelper helper, WebBrowser webBrowser, Assembly assembly)
        {
            string html = webBrowser?.Document != null
                ? RunScript(webBrowser, LastAssistantHtmlScript)
                : LastAssistantHtmlFromHistory(helper);
            // The HTML here is only the inner content of one reply, so it is passed with
            // wrapAsSingleMessage true.
            return Export(html, true, "resposta.pdf", "Não há resposta do assistente para salvar em PDF.", webBrowser, assembly);
        }

        private static (bool Success, string Error) Export(string bodyHtml, bool wrapAsSingleMessage, string fileName, string emptyError, WebBrowser webBrowser, Assembly assembly)
        {
            // A null from a failed page script also ends here and is reported with emptyError.
            if (string.IsNullOrWhiteSpace(bodyHtml))
            {
                return (false, emptyError);
            }

            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = "Salvar como PDF";
                dialog.Filter = "PDF (*.pdf)|*.pdf";
                dialog.DefaultExt = "pdf";
                dialog.FileName = fileName;
                // The browser's form becomes the dialog owner, or null when there is none. A
                // cancel returns a null error so callers can tell it apart from a real failure.
                if (dialog.ShowDialog(webBrowser?.FindForm()) != DialogResult.OK || string.IsNullOrEmpty(dialog.FileName))
                {
                    return (false, null);
                }
                // The chosen path replaces the suggested default name.
                fileName = dialog.FileName;
            }

            try
            {
                var css = EmbeddedResourceReader.Read(assembly, PdfCssResource);
                var pdf = PdfReportGenerator.GeneratePdf(bodyHtml, css, wrapAsSingleMessage);
                File.WriteAllBytes(fileName, pdf);
                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, "Não foi possível salvar o PDF: " + ex.Message);
            }
        }

        private static string RunScript(WebBrowser webBrowser, string script)
        {
            try
            {
                // A thrown exception, or any result that is not a string, becomes null.
                return webBrowser.Document.InvokeScript("eval", new object[] { script }) as string;
            }
            catch
            {
                return null;
            }
        }

        private static string ConversationHtmlFromHistory(ChatUIHelper helper)
        {
            var history = helper?.GetConversationHistory();
            if (history == null)
            {
                return null;
            }
            var sb = new StringBuilder();
            foreach (var item in history)
            {
                // Every role other than "user" is rendered as an assistant bubble.
                var role = item.Item1 == "user" ? "user" : "assistant";
                sb.Append("<div class=\"chat-message ").Append(role).Append("\"><div class=\"message-content\">")
                  .Append(ChatUIHelper.RenderMarkdownToHtml(item.Item2)).Append("</div></div>");
            }
            return sb.ToString();
        }

        private static string LastAssistantHtmlFromHistory(ChatUIHelper helper)
        {
            var history = helper?.GetConversationHistory();
            // A null history gives a count of 0, so the loop starts at -1 and is skipped. Scanning
            // from the end makes the latest assistant entry win: with roles user, assistant, user,
            // index 1 is returned.
            for (int i = (history?.Count ?? 0) - 1; i >= 0; i--)
            {
                if (history[i].Item1 == "assistant")
                {
                    return ChatUIHelper.RenderMarkdownToHtml(history[i].Item2);
                }
            }
            return null;
        }
    }
}
