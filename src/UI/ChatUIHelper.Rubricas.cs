using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace BelviLor.UI
{
    public partial class ChatUIHelper
    {
        public bool ContentHasRubrica(string content) { throw new NotImplementedException(); }
        public void SetPendingRubricaFromStreaming(string content, string streamingId, string rubricaJson) { throw new NotImplementedException(); }
        public bool TryHandleRubricaUserMessage(WebBrowser webBrowser, string message, string lastAssistantHasRubricaQuestScript,
            string lastRubricaBlockHtmlScript, string placeholder, string clearInputScript, Action apply,
            Action<string> validateContent, Action disableChat, Action<string> sendMessage) { throw new NotImplementedException(); }
        public (bool Handled, bool SetFormulaWarning, bool CallApply) TryHandleRubricaValidationResult(WebBrowser webBrowser, JObject result) { throw new NotImplementedException(); }
        public string GetLastRubricasSimilaresJson() { throw new NotImplementedException(); }
        public string CopyLastFormulaToClipboard(WebBrowser webBrowser) { throw new NotImplementedException(); }
    }

    public class ChatUIHelperRubricas : ChatUIHelper
    {
        public static string BuildAssistantContentForListarRubricas(string listaHtml) { throw new NotImplementedException(); }
    }

    public class ChatUIHelperFormulas : ChatUIHelper
    {
        public void SetEditContext(string titulo, string conteudo) { throw new NotImplementedException(); }
        public static string NormalizeFormulaTextForHost(string formula) { throw new NotImplementedException(); }
    }

    public static class ChatStyleFormulas
    {
        public static bool HasActualFormulaContent(string content) { throw new NotImplementedException(); }
    }

    public static class ChatStyleRubricas
    {
        public static string RenderRubricasList(string rubricasJson) { throw new NotImplementedException(); }
    }

    public static class RubricaResponseParser
    {
        public static string ExtractAndBuildNormalizedJson(string content) { throw new NotImplementedException(); }
    }
}
