using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace BelviLor.UI
{
    public partial class ChatUIHelper
    {
        /// <summary>
        /// A pergunta do dashboard que espera os arquivos do host, e como reabrir o chat depois.
        /// </summary>
        private Action _perguntaDoDashboardPendente;
        private Action _reabrirChatDoDashboard;

        /// <summary>
        /// Mode 9: the question is held while the host is asked (OnValidateContent with the question)
        /// for the paths of the dashboard's files; it is sent once they are in the session.
        /// </summary>
        public bool TryHandleDashboardUserMessage(WebBrowser webBrowser, string message, string clearInputScript, Action enableChat,
            Action<string> validateContent, Action<string> sendMessage)
        {
            if (string.IsNullOrWhiteSpace(message) || validateContent == null)
            {
                return false;
            }
            try
            {
                webBrowser?.Document?.InvokeScript("eval", new object[] { clearInputScript });
            }
            catch
            {
            }
            _reabrirChatDoDashboard = enableChat;
            _perguntaDoDashboardPendente = () => sendMessage?.Invoke(message);
            ShowTypingIndicator(webBrowser, "Buscando os dados do dashboard");
            validateContent(message);
            return true;
        }

        /// <summary>
        /// The host's answer as plain text: one rooted path per line. Anything else is left to the
        /// other checks.
        /// </summary>
        public bool TryDashboardNotifyValidationRawPaths(WebBrowser webBrowser, string texto, Action<string[]> abrirComArquivos)
        {
            if (string.IsNullOrWhiteSpace(texto) || abrirComArquivos == null)
            {
                return false;
            }
            var linhas = texto.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            try
            {
                if (linhas.Length == 0 || linhas[0].StartsWith("{") || !linhas.All(Path.IsPathRooted))
                {
                    return false;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
            abrirComArquivos(linhas);
            return true;
        }

        /// <summary>
        /// The host's answer as a JSON object with a "paths" array.
        /// </summary>
        public bool TryDashboardNotifyValidationFromJsonObject(WebBrowser webBrowser, JObject resultado, Action<string[]> abrirComArquivos)
        {
            var caminhos = resultado?["paths"] as JArray;
            if (caminhos == null || abrirComArquivos == null)
            {
                return false;
            }
            abrirComArquivos(caminhos.Select(c => c.ToString().Trim()).Where(c => c.Length > 0).ToArray());
            return true;
        }

        /// <summary>
        /// After the files are in the session: reopens the chat and, unless told not to, sends the
        /// question that was waiting.
        /// </summary>
        internal void ConcluirAberturaDoDashboard(bool enviarPergunta)
        {
            var reabrir = _reabrirChatDoDashboard;
            var pergunta = _perguntaDoDashboardPendente;
            _reabrirChatDoDashboard = null;
            _perguntaDoDashboardPendente = null;
            reabrir?.Invoke();
            if (enviarPergunta)
            {
                pergunta?.Invoke();
            }
        }
    }
}
