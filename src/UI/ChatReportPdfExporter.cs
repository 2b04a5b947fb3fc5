using System;
using System.Reflection;
using System.Windows.Forms;

namespace BelviLor.UI
{
    public static class ChatReportPdfExporter
    {
        public static (bool Success, string Error) TryExportLastReportToPdf(ChatUIHelper helper, WebBrowser webBrowser, Assembly assembly) { throw new NotImplementedException(); }
        public static (bool Success, string Error) TryExportSingleMessageToPdf(ChatUIHelper helper, WebBrowser webBrowser, Assembly assembly) { throw new NotImplementedException(); }
    }
}
