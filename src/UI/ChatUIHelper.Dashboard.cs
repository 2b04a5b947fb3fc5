using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace BelviLor.UI
{
    public partial class ChatUIHelper
    {
        public bool TryHandleDashboardUserMessage(WebBrowser webBrowser, string message, string clearInputScript, Action enableChat,
            Action<string> validateContent, Action<string> sendMessage) { throw new NotImplementedException(); }
        public bool TryDashboardNotifyValidationRawPaths(WebBrowser webBrowser, string texto, Action<string[]> abrirComArquivos) { throw new NotImplementedException(); }
        public bool TryDashboardNotifyValidationFromJsonObject(WebBrowser webBrowser, JObject resultado, Action<string[]> abrirComArquivos) { throw new NotImplementedException(); }
    }
}
