/*
 * Incoming COM interface through which a host configures and drives the chat control: connection
 * start, style, provider, mode, customer, proxy, session, feedback, report saving and publishing.
 * The fixed GUID and explicit DispIds let late-bound clients call members by number. DispIds 7,
 * 13, 14 and 23 to 25 are not assigned. No InterfaceType is given, so COM interop uses the default
 * dual interface.
 */
using System;
using System.Runtime.InteropServices;

namespace BelviLor
{
    [ComVisible(true)]
    [Guid("6d95867b-8be4-437a-9cb4-9788a84a613b")]
    public interface _InteropUCControlChat
    {
        [DispId(1)] void InitializeConetion();
        /// <summary>
        /// Style, mode, submode and module cross the COM boundary as plain ints.
        /// </summary>
        [DispId(2)] void SetChatUIStyle(int estilo);
        [DispId(3)] void SetProviderType(string providerType);
        [DispId(4)] void SetLLMConfigFilePath(string filePath);
        [DispId(5)] void SetApiBaseUrl(string baseUrl);
        [DispId(6)] void SetMode(int modo);
        [DispId(8)] void SetCustomerId(string customerId);
        [DispId(9)] void ClearSession();
        [DispId(10)] void NotifyOperationResult(bool sucesso);
        [DispId(11)] void SetSubmode(int submode);
        [DispId(12)] void NotifyValidationResult(string json);
        [DispId(15)] void AttachFromPath(string filePath);
        [DispId(16)] void SetOnvioToken(string token);
        [DispId(17)] void SetUser(string user);
        /// <summary>
        /// Port is passed as a string, and useProxy comes before the host, port and credentials.
        /// </summary>
        [DispId(18)] void SetProxyUrl(bool useProxy, string host, string port, string user, string password);
        [DispId(19)] void SendFeedback(string messageId, string feedbackType);
        [DispId(20)] void DebugLog(string message);
        [DispId(21)] void SaveReportPdf();
        [DispId(22)] void SetFormulaContext(string titulo, string conteudo);
        [DispId(26)] void CancelCurrentResponse();
        [DispId(27)] void SetSystemModule(int moduleCode);
        [DispId(28)] void SetPublishEnabled(bool habilitado);
        [DispId(29)] void SetPublishBlockedReason(string motivo);
    }
}
