/*
 * Sends a chat message with file URLs and waits for file-scan results, letting incoming responses
 * and scan events be handed back to a waiting call.
 */
using System.Threading.Tasks;
using BelviLor.Providers;

namespace BelviLor.AutoAttach
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public interface IAutoAttachSender
    {
        Task<ChatResponse> SendAsync(string message, string[] fileUrls, string sessionId = null);
        bool TryCompletePendingResponse(ChatResponse response);
        /// <summary>
        /// The default timeout of 300000 ms is 300 s, that is five minutes.
        /// </summary>
        Task<FileScanResultEventArgs> WaitForFileScanAsync(string fileId, int timeoutMs = 300000);
        void NotifyFileScanResult(FileScanResultEventArgs args);
    }
}
