/*
 * Turns WebSocket replies, which arrive as events, into awaitable results for the attach flows.
 * AutoAttachSender keeps one pending reply source and a map of file-scan sources by file id, both
 * under one lock. Socket handlers complete them through TryCompletePendingResponse and
 * NotifyFileScanResult, while SendAsync and WaitForFileScanAsync await them.
 * WebSocketProviderInstantiator builds one socket per session, wires its events to a new sender,
 * connects and subscribes, and returns the sender with the socket, which the caller disposes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BelviLor.Core.Models;
using BelviLor.Providers;

namespace BelviLor.AutoAttach
{
    /// <summary>
    /// Envia a mensagem dos fluxos de anexo e espera a resposta final: pelo WebSocket quando ele está
    /// conectado (a resposta chega por TryCompletePendingResponse), senão por HTTP.
    /// </summary>
    public class AutoAttachSender : IAutoAttachSender
    {
        private readonly ChatProvider _chatProvider;
        private readonly Func<WebSocketProvider> _socket;
        private readonly Func<AIChatConfig> _config;
        private readonly Func<string> _sessionId;
        private readonly object _lock = new object();
        /// <summary>
        /// Only one socket reply is awaited at a time: each socket send stores its source here, and
        /// taking it clears the slot.
        /// </summary>
        private TaskCompletionSource<ChatResponse> _respostaPendente;
        /// <summary>
        /// Por id de arquivo; o resultado da verificação pode chegar antes de alguém esperar por ele.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<FileScanResultEventArgs>> _verificacoes =
            new Dictionary<string, TaskCompletionSource<FileScanResultEventArgs>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The getters are read on every call, so each send uses whatever socket, config and
        /// session they return at that moment.
        /// </summary>
        public AutoAttachSender(ChatProvider chatProvider, Func<WebSocketProvider> socket, Func<AIChatConfig> config, Func<string> sessionId)
        {
            _chatProvider = chatProvider;
            _socket = socket;
            _config = config;
            _sessionId = sessionId;
        }

        public async Task<ChatResponse> SendAsync(string message, string[] fileUrls, string sessionId = null)
        {
            var sessao = string.IsNullOrWhiteSpace(sessionId) ? _sessionId?.Invoke() : sessionId;
            var socket = _socket?.Invoke();
            // With no socket or a disconnected one, the reply comes back from SendMessageAsync
            // over HTTP instead of through an event.
            if (socket != null && socket.IsConnected)
            {
                // RunContinuationsAsynchronously keeps the awaiting flow from running inline
                // inside the socket handler that calls TrySetResult.
                var pendente = new TaskCompletionSource<ChatResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
                lock (_lock)
                {
                    // The source is stored before the request goes out, so a reply that arrives
                    // before the await still finds it.
                    _respostaPendente = pendente;
                }
                await socket.SendAgentRequestAsync(sessao, message, fileUrls, null).ConfigureAwait(false);
                // The wait ends only when TryCompletePendingResponse hands it a reply, which the
                // instantiator's handlers do on a final answer or a socket error.
                return await pendente.Task.ConfigureAwait(false);
            }

            var config = _config?.Invoke();
            return await _chatProvider.SendMessageAsync(message, config?.EffectiveAgentId, null, config?.CustomerId,
                sessao, fileUrls, null).ConfigureAwait(false);
        }

        /// <summary>
        /// True quando um SendAsync esperava esta resposta; ela é entregue a ele e não ao chat.
        /// </summary>
        public bool TryCompletePendingResponse(ChatResponse response)
        {
            TaskCompletionSource<ChatResponse> pendente;
            lock (_lock)
            {
                // Reading and clearing in one locked step means two racing replies complete at
                // most one send; the second gets false.
                pendente = _respostaPendente;
                _respostaPendente = null;
            }
            return pendente != null && pendente.TrySetResult(response);
        }

        public async Task<FileScanResultEventArgs> WaitForFileScanAsync(string fileId, int timeoutMs = 300000)
        {
            if (string.IsNullOrWhiteSpace(fileId))
            {
                // A blank id returns null at once, which ErroDaVerificacao reports as the timeout
                // message.
                return null;
            }
            // This is a shared get-or-create, so a result that NotifyFileScanResult stored before
            // this call completes the wait at once.
            var espera = ObterVerificacao(fileId);
            var terminou = await Task.WhenAny(espera.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
            lock (_lock)
            {
                _verificacoes.Remove(fileId);
            }
            return terminou == espera.Task ? espera.Task.Result : null;
        }

        public void NotifyFileScanResult(FileScanResultEventArgs args)
        {
            if (args == null || string.IsNullOrWhiteSpace(args.FileId))
            {
                return;
            }
            // A result for an id nobody awaits yet stays in the map until a wait picks it up;
            // TrySetResult ignores a second result for the same id.
            ObterVerificacao(args.FileId).TrySetResult(args);
        }

        private TaskCompletionSource<FileScanResultEventArgs> ObterVerificacao(string fileId)
        {
            lock (_lock)
            {
                if (!_verificacoes.TryGetValue(fileId, out var espera))
                {
                    espera = new TaskCompletionSource<FileScanResultEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _verificacoes[fileId] = espera;
                }
                return espera;
            }
        }
    }

    /// <summary>
    /// Cria, para uma sessão, um WebSocket próprio já inscrito nela e o sender que usa esse socket.
    /// </summary>
    public class WebSocketProviderInstantiator
    {
        private readonly ChatProvider _chatProvider;
        private readonly AIChatConfig _config;

        public WebSocketProviderInstantiator(ChatProvider chatProvider, AIChatConfig config)
        {
            _chatProvider = chatProvider;
            _config = config;
        }

        /// <summary>
        /// The socket is the IDisposable of the pair; a failed connect disposes it and throws.
        /// </summary>
        public async Task<Tuple<IAutoAttachSender, IDisposable>> CreateForSessionAsync(string sessionId)
        {
            var token = _chatProvider.JwtToken;
            if (string.IsNullOrWhiteSpace(token))
            {
                // The provider's JWT is reused; only a blank one triggers authentication with the
                // config's token.
                token = await _chatProvider.AuthenticateAsync(_config?.OnvioToken, "dominioai").ConfigureAwait(false);
            }

            var socket = new WebSocketProvider(
                WebSocketProvider.DeriveWebSocketUrl(_config?.ApiBaseUrl ?? AIChatConfig.DefaultApiBaseUrl), _config);
            var sender = new AutoAttachSender(_chatProvider, () => socket, () => _config, () => sessionId);
            socket.AgentResponseReceived += (s, e) =>
            {
                // Partial and thinking chunks are skipped, so only the final answer completes the
                // pending send.
                if (!e.IsFinal || e.IsThinking)
                {
                    return;
                }
                // On failure, Message takes ErrorMessage first, then Content, then "Erro". For
                // example, Status "error" with no ErrorMessage and Content "x" gives Message "x"
                // and Error set to the ErrorCode.
                bool sucesso = e.Status == "success" && string.IsNullOrEmpty(e.ErrorMessage);
                sender.TryCompletePendingResponse(new ChatResponse
                {
                    Success = sucesso,
                    Message = sucesso ? e.Content ?? string.Empty : e.ErrorMessage ?? e.Content ?? "Erro",
                    Error = sucesso ? null : e.ErrorMessage ?? e.ErrorCode,
                    ErrorCode = e.ErrorCode,
                    AgentMessageId = e.MessageId
                });
            };
            socket.ErrorOccurred += (s, e) => sender.TryCompletePendingResponse(
                new ChatResponse { Success = false, Message = e.Message, Error = e.Message, ErrorCode = e.Code });
            socket.FileScanResultReceived += (s, e) => sender.NotifyFileScanResult(e);
            // Handlers are attached before connecting, so events after the connect reach the
            // sender; subscribe runs only once connect has succeeded.
            try
            {
                await socket.ConnectAsync(token).ConfigureAwait(false);
                await socket.SubscribeSessionAsync(sessionId).ConfigureAwait(false);
            }
            catch
            {
                // On failure the caller never receives the socket, so it is disposed here and the
                // exception passes on.
                socket.Dispose();
                throw;
            }
            return Tuple.Create<IAutoAttachSender, IDisposable>(sender, socket);
        }
    }
}
