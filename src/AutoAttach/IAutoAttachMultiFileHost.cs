/*
 * Contract between the multi-file auto-attach flow and its host. It supplies the customer, agent
 * and UI style, runs actions on the UI thread, creates sessions, reads and uploads files, opens a
 * per-session sender, and reports each file's result or failure back to the screen. Every member
 * is abstract, so how the calls are ordered is left to the caller.
 */
using System;
using System.Threading.Tasks;
using BelviLor.Core.Models;
using BelviLor.Providers;

namespace BelviLor.AutoAttach
{
    /// <summary>
    /// ComVisible(false) keeps this interface out of the assembly's COM type exposure, even though
    /// other interfaces in the assembly are COM-visible.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public interface IAutoAttachMultiFileHost
    {
        string CustomerId { get; }
        string EffectiveAgentId { get; }
        ChatUIStyle ChatUIStyle { get; }

        void StartAutoAttachMultiFileFlow(int totalCount);
        void InvokeOnUI(Action action);
        Task RunUploadStatusPhasesAsync(ChatUIStyle style);
        Task<string> CreateSessionAsync(string customerId, string agentId);
        /// <summary>
        /// Try-pattern read: a false return replaces an exception, and the out values are
        /// meaningful only when it returns true.
        /// </summary>
        bool TryReadFileFromPath(string path, out byte[] fileBytes, out string fileName);
        Task<SessionFileUploadResponse> UploadToSessionAsync(byte[] fileBytes, string fileName, string sessionId);
        /// <summary>
        /// The IDisposable comes back next to the sender so the caller can release the dedicated
        /// connection once that session's work is done.
        /// </summary>
        Task<Tuple<IAutoAttachSender, IDisposable>> CreateDedicatedWebSocketSenderForSessionAsync(string sessionId);
        string GetParsedJsonFromAgentResponse(string message, bool isError);
        void AddAutoAttachMultiFileResult(int index, string json);
        void ClearAttachedFileAndShowUploadIndicator(string phase1Text);
        void HideUploadIndicatorAndUpdateButton();
        /// <summary>
        /// omitMessageBoxFallback defaults to false, so callers must opt in to suppress the
        /// fallback message box.
        /// </summary>
        void InvokeUploadFailureAndResetUI(bool limparSugestoes, bool omitMessageBoxFallback = false);
        void NotifyEtapa(string etapa);
    }
}
