using System;
using System.Threading.Tasks;
using BelviLor.Core.Models;
using BelviLor.Providers;

namespace BelviLor.AutoAttach
{
    public class AutoAttachSender : IAutoAttachSender
    {
        public AutoAttachSender(ChatProvider chatProvider, Func<WebSocketProvider> socket, Func<AIChatConfig> config, Func<string> sessionId) { }

        public Task<ChatResponse> SendAsync(string message, string[] fileUrls, string sessionId = null) { throw new NotImplementedException(); }
        public bool TryCompletePendingResponse(ChatResponse response) { throw new NotImplementedException(); }
        public Task<FileScanResultEventArgs> WaitForFileScanAsync(string fileId, int timeoutMs = 300000) { throw new NotImplementedException(); }
        public void NotifyFileScanResult(FileScanResultEventArgs args) { throw new NotImplementedException(); }
    }

    public class WebSocketProviderInstantiator
    {
        public WebSocketProviderInstantiator(ChatProvider chatProvider, AIChatConfig config) { }

        public Task<Tuple<IAutoAttachSender, IDisposable>> CreateForSessionAsync(string sessionId) { throw new NotImplementedException(); }
    }
}
