using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace BelviLor.Providers
{
    /// <summary>
    /// Payload raised for each agent reply event; a reply may arrive in chunks, so IsFinal marks
    /// the last piece of one request.
    /// </summary>
    public class AgentResponseEventArgs : EventArgs
    {
        public string EventName { get; set; }
        public string RequestId { get; set; }
        public string SessionId { get; set; }
        public string Status { get; set; }
        public string Content { get; set; }
        public JArray Citations { get; set; }
        public string MessageId { get; set; }
        public int? InputTokens { get; set; }
        public int? OutputTokens { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public bool Retryable { get; set; }
        public int? ChunkIndex { get; set; }
        public bool IsThinking { get; set; }
        public string Step { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// Defaults to true so a reply built without chunk information is treated as complete.
        /// </summary>
        public bool IsFinal { get; set; } = true;
        public string ActionGroupName { get; set; }
    }

    public class WebSocketConnectionEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
        public string SocketId { get; set; }
    }

    public class WebSocketErrorEventArgs : EventArgs
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string SessionId { get; set; }
    }

    public class FileScanResultEventArgs : EventArgs
    {
        public string FileId { get; set; }
        public string SessionId { get; set; }
        public string PartnerId { get; set; }
        public string FileName { get; set; }
        public string ScanStatus { get; set; }
        public string UploadStatus { get; set; }
        public long Timestamp { get; set; }

        /// <summary>
        /// Status strings are compared ignoring case; any value other than these two, including
        /// null or empty, counts as an error.
        /// </summary>
        public bool IsClean => string.Equals(ScanStatus, "NO_THREATS_FOUND", StringComparison.OrdinalIgnoreCase);
        public bool IsThreat => string.Equals(ScanStatus, "THREATS_FOUND", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// IsError is true whenever the status is neither clean nor threat, so a missing ScanStatus
        /// reports an error.
        /// </summary>
        public bool IsError => !IsClean && !IsThreat;
    }
    /// <summary>
    /// The proxy's WebSocket: one connection, a receive loop that turns each JSON message into one
    /// event, and the subscribe and agent_request messages.
    /// </summary>
    public class WebSocketProvider : IDisposable
    {
        public WebSocketProvider(string url, BelviLor.Core.Models.AIChatConfig config) { }

        public event EventHandler<AgentResponseEventArgs> AgentResponseReceived;
        public event EventHandler<WebSocketConnectionEventArgs> ConnectionStateChanged;
        public event EventHandler<WebSocketErrorEventArgs> ErrorOccurred;
        public event EventHandler<FileScanResultEventArgs> FileScanResultReceived;

        public bool IsConnected { get { throw new NotImplementedException(); } }
        public static string DeriveWebSocketUrl(string apiBaseUrl) { throw new NotImplementedException(); }
        public System.Threading.Tasks.Task ConnectAsync(string jwt) { throw new NotImplementedException(); }
        public System.Threading.Tasks.Task SubscribeSessionAsync(string sessionId) { throw new NotImplementedException(); }
        public System.Threading.Tasks.Task SendAgentRequestAsync(string sessionId, string prompt, string[] fileUrls, object userContext) { throw new NotImplementedException(); }
        public System.Threading.Tasks.Task DisconnectAsync() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
