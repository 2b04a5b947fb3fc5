using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BelviLor.Providers;

namespace BelviLor.UI
{
    /// <summary>
    /// Draws the chat through the page's scripts; every member does nothing when the browser has
    /// no document.
    /// </summary>
    public partial class ChatUIHelper
    {
        public void InjectMessage(WebBrowser webBrowser, string role, string content, bool isStreaming, bool formatContent) { throw new NotImplementedException(); }
        public void UpdateStreamingMessage(WebBrowser webBrowser, string streamingId, string content, bool isFinal, double? cost = null, int? inputTokens = null, int? outputTokens = null) { throw new NotImplementedException(); }
        public void ShowTypingIndicator(WebBrowser webBrowser, string text) { throw new NotImplementedException(); }
        public void SetTypingIndicatorText(WebBrowser webBrowser, string text) { throw new NotImplementedException(); }
        public void HideTypingIndicator(WebBrowser webBrowser) { throw new NotImplementedException(); }
        public void HideUploadStatusIndicator(WebBrowser webBrowser) { throw new NotImplementedException(); }
        public void ShowError(WebBrowser webBrowser, string message) { throw new NotImplementedException(); }
        public void ShowSendError(WebBrowser webBrowser, string detail) { throw new NotImplementedException(); }
        public void ShowServerErrorAndClose(WebBrowser webBrowser, string message, bool closeControl, ChatResponse response = null) { throw new NotImplementedException(); }
        public void ShowWelcomeMessage(WebBrowser webBrowser) { throw new NotImplementedException(); }
        public void InjectOperationResult(WebBrowser webBrowser, string role, bool sucesso) { throw new NotImplementedException(); }
        public static void UpdateSubtitleInBrowser(WebBrowser webBrowser, string subtitle) { throw new NotImplementedException(); }
        public static void UpdatePlaceholderInBrowser(WebBrowser webBrowser, string placeholder) { throw new NotImplementedException(); }
        public static void RecordSuppressedUiException(Exception ex) { throw new NotImplementedException(); }
        public void SetValidationResultReceived(bool recebido) { throw new NotImplementedException(); }
        public void SetRubricaCadastroPendente(bool pendente) { throw new NotImplementedException(); }
        public bool GetRubricaCadastroPendente() { throw new NotImplementedException(); }
        public void SetSystemModule(int moduleCode) { throw new NotImplementedException(); }
        public virtual string GetAutoInitialMessage(string submode, string arquivo) { throw new NotImplementedException(); }
        public void ClearConversationHistory() { throw new NotImplementedException(); }
        /// <summary>The conversation as drawn: role ("user" or "assistant") and final text.</summary>
        internal IReadOnlyList<Tuple<string, string>> GetConversationHistory() { throw new NotImplementedException(); }
        /// <summary>The HTML a final reply is drawn with (escaped, headings, bold, lists, tables, fenced blocks).</summary>
        internal static string RenderMarkdownToHtml(string text) { throw new NotImplementedException(); }
    }

    public class ChatUIHelperConsultorias : ChatUIHelper { }
    public class ChatUIHelperAnalisadorRelatorios : ChatUIHelper
    {
        public static string SubmodeFromInt(int submode) { return submode == 0 ? "GERAL" : submode.ToString(); }
    }
    public class ChatUIHelperPlanejadorTributario : ChatUIHelper { }
    public class ChatUIHelperDemonstrativoINSSEsocial : ChatUIHelper { }
    public class ChatUIHelperVinculoContas : ChatUIHelper { }
    public class ChatUIHelperOrquestrador : ChatUIHelper { }
}
