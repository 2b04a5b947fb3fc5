/*
 * Exposes the chat control's state and operations to the attachment upload code. Through it the
 * code reads config, the browser and the sender, reads and sets the session, stores uploaded URLs
 * and paths, starts multi-file flows and collects their results. It also waits on file scans and
 * subscribes or creates WebSocket senders per session.
 */
using BelviLor.Core.Models;
using BelviLor.AutoAttach;
using BelviLor.Providers;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelviLor.UI
{
    /// <summary>
    /// Contrato interno do ChatUIHelper com os campos/eventos do UCControlChat
    /// que a anexação (upload de arquivos) manipula.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public interface IChatAttachmentContext
    {
        AIChatConfig Config { get; }
        /// <summary>
        /// Settable, so upload code can switch the control to a new session.
        /// </summary>
        string SessionId { get; set; }
        WebBrowser WebBrowser { get; }
        ChatUIHelper ChatUIHelper { get; }
        IAutoAttachSender AutoAttachSender { get; }
        AnalyticsPbHost AnalyticsPbHost { get; }
        /// <summary>
        /// Lets async upload continuations check whether the control is gone before touching the
        /// UI.
        /// </summary>
        bool IsDisposed { get; }

        void InvokeOnUI(Action action);
        void UpdateButtonState();
        /// <summary>
        /// Single-URL overload; fileUrl defaults to null for a message without a file.
        /// </summary>
        void SendInitialMessageSilently(string message, string fileUrl = null);
        void SendInitialMessageSilently(string message, string[] fileUrls);
        void SetLastUploadedFileUrl(string url);
        void SetSessionFileUrls(string[] urls);
        void SetAttachFilePath(string path);
        void ClearAutoAttachPath();
        void StartAutoAttachMultiFileFlow(int totalCount);
        void AddAutoAttachMultiFileResult(int index, string json);
        void NotifyValidationResult(string json);
        /// <summary>
        /// Unlike IAutoAttachSender.WaitForFileScanAsync, timeoutMs has no default here, so callers
        /// must pass it.
        /// </summary>
        Task<FileScanResultEventArgs> WaitForFileScanAsync(string fileId, int timeoutMs);
        Task EnsureWebSocketSubscribedToSessionAsync(string sessionId);
        Task<Tuple<IAutoAttachSender, IDisposable>> CreateDedicatedWebSocketSenderForSessionAsync(string sessionId);
    }
}
