/*
 * Runs the agent conversation over the socket, with HTTP as fallback. Sending authenticates,
 * creates a session and connects when the socket is down, counting consecutive connect failures
 * until MaxWebSocketRetries stops further attempts. Socket events reach
 * HandleWebSocketAgentResponse, which drops cancelled requests, shows thinking steps, accumulates
 * streamed chunks into one bubble and finalizes it; ProcessMessageReceived does the same for
 * JSON-framed messages. Input and button state follow _waitingWebSocketConnection,
 * _isSendingMessage and the connection pill.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BelviLor.Core.Models;
using BelviLor.Core.Utils;
using BelviLor.Providers;
using BelviLor.UI;
namespace BelviLor
{
    public partial class AIController
    {
        /// <summary>
        /// Consecutive failures allowed before the socket is given up; a successful connect resets
        /// the count.
        /// </summary>
        private const int MaxWebSocketRetries = 3;
        private const string MsgErroComunicacaoWebSocket = "Não foi possível enviar sua mensagem ao provedor de IA. Por favor, tente novamente em alguns segundos. Se o problema persistir, entre em contato com o suporte técnico.";

        /// <summary>
        /// Opens the session at startup. Without a token it shows an error and closes; without a
        /// customer or agent id it returns quietly. Otherwise the input stays locked while it
        /// authenticates, creates a session and tries the socket, then it unlocks and shows either
        /// the welcome or the style's automatic first message.
        /// </summary>
        private async Task EnsureSessionWithDefaultsAsync()
        {
            if (_config == null || _chatProvider == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_config.OnvioToken))
            {
                InvokeOnUI(() =>
                {
                    SetConnectionStatusIndicator("disconnected");
                    _chatUIHelper?.ShowServerErrorAndClose(webBrowser1,
                        "Token de autenticação não configurado. Configure o OnvioToken para utilizar o chat.",
                        true, new ChatResponse { HttpStatusCode = 401 });
                });
                return;
            }

            string customerId = _config.CustomerId;
            // The config's agent id wins; otherwise the style's default is used.
            string agentId = _config.EffectiveAgentId ?? ChatPersonalization.GetAgentIdForStyle(_config.ChatUIStyle);
            if (string.IsNullOrWhiteSpace(customerId))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(agentId))
            {
                return;
            }

            // Holds UpdateButtonState and TryEnableChatInput back until the attempt ends.
            _waitingWebSocketConnection = true;
            InvokeOnUI(() =>
            {
                DisableChatInput();
                SetConnectionStatusIndicator("connecting");
            });

            bool sessaoOk = false;
            try
            {
                await _chatProvider.AuthenticateAsync(_config.OnvioToken, "dominioai");
                var sessionId = await _chatProvider.CreateSessionAsync(customerId, agentId);
                if (!string.IsNullOrWhiteSpace(sessionId))
                {
                    _currentSessionId = sessionId;
                }
                sessaoOk = !string.IsNullOrWhiteSpace(_currentSessionId);

                // A socket failure is ignored here: ConnectWebSocketAsync has already counted it,
                // and the session still works over HTTP.
                if (!HasExceededWebSocketRetries)
                {
                    try
                    {
                        await ConnectWebSocketAsync(_currentSessionId);
                    }
                    catch (Exception)
                    {
                    }
                }

                _waitingWebSocketConnection = false;
                InvokeOnUI(() =>
                {
                    if (_webSocketProvider == null || !_webSocketProvider.IsConnected)
                    {
                        SetConnectionStatusIndicator("disconnected");
                    }
                    TryEnableChatInput();
                    UpdateButtonState();

                    if (!string.IsNullOrWhiteSpace(_currentSessionId) && IsControlAndDocumentAvailable())
                    {
                        var style = _config?.ChatUIStyle ?? ChatUIStyle.Padrao;
                        var autoMessage = _chatUIHelper?.GetAutoInitialMessage(_config?.Submode, null);
                        // The welcome is shown only when the style has no automatic message and no
                        // initial-message or auto-attach flow of its own.
                        if (string.IsNullOrEmpty(autoMessage) &&
                            !ChatPersonalization.IsStyleWithInitialMessageFlow(style) &&
                            !ChatPersonalization.IsStyleWithAutoAttach(style))
                        {
                            _chatUIHelper?.ShowWelcomeMessage(webBrowser1);
                        }

                        if (!string.IsNullOrEmpty(autoMessage))
                        {
                            // The automatic message goes out one second later in the background,
                            // after the typing indicator is shown.
                            _ = Task.Run(async () =>
                            {
                                await Task.Delay(1000);
                                if (IsDisposed)
                                {
                                    return;
                                }
                                InvokeOnUI(() => _chatUIHelper.ShowTypingIndicator(webBrowser1, "Pensando"));
                                await SendMessageToAgentAsync(autoMessage);
                            });
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                _waitingWebSocketConnection = false;
                var errorDetail = ex.Message?.Trim();
                InvokeOnUI(() =>
                {
                    SetConnectionStatusIndicator("disconnected");
                    TryEnableChatInput();
                    // A failure after the session was created keeps the chat open; only failures
                    // before that show the server error and close.
                    if (!sessaoOk && IsControlAndDocumentAvailable() && _chatUIHelper != null)
                    {
                        _chatUIHelper.ShowServerErrorAndClose(webBrowser1, errorDetail, true);
                    }
                });
            }
        }

        /// <summary>
        /// Fills the page's default texts; script errors are ignored.
        /// </summary>
        private void PopulateDefaultTexts()
        {
            if (!IsControlAndDocumentAvailable())
            {
                return;
            }
            try
            {
                webBrowser1.Document.InvokeScript("eval", new object[] { ChatInputScripts.GetPopulateDefaultTextsScript() });
            }
            catch { }
        }

        /// <summary>
        /// Puts the input into its connecting state; TryEnableChatInput lifts it once
        /// _waitingWebSocketConnection is clear.
        /// </summary>
        private void DisableChatInput()
        {
            if (!IsControlAndDocumentAvailable())
            {
                return;
            }
            try
            {
                webBrowser1.Document.InvokeScript("eval", new object[] { ChatInputScripts.GetDisableChatInputConnectingScript() });
            }
            catch { }
        }

        /// <summary>
        /// Example: after three failed ConnectWebSocketAsync calls in a row, this is true and
        /// neither sends, the retry pill nor startup try the socket again.
        /// </summary>
        private bool HasExceededWebSocketRetries
        {
            get { return _webSocketConnectionFailures >= MaxWebSocketRetries; }
        }

        /// <summary>
        /// Connects and subscribes to the session. _webSocketConnecting makes a second call return
        /// while one runs. Success resets the failure count; any failure increments it and
        /// rethrows, and the flag is cleared either way. Without a provider or a session, or once
        /// retries are exhausted, it returns quietly.
        /// </summary>
        private async Task ConnectWebSocketAsync(string sessionId)
        {
            if (_webSocketConnecting || _webSocketProvider == null || string.IsNullOrWhiteSpace(sessionId))
            {
                return;
            }
            if (HasExceededWebSocketRetries)
            {
                return;
            }

            _webSocketConnecting = true;
            InvokeOnUI(() => SetConnectionStatusIndicator("connecting"));
            try
            {
                var token = _chatProvider.JwtToken;
                if (string.IsNullOrWhiteSpace(token))
                {
                    token = await _chatProvider.AuthenticateAsync(_config.OnvioToken, "dominioai");
                }
                // An authentication that yields no token counts as a failed attempt.
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new InvalidOperationException("Autenticação falhou: token não recebido.");
                }

                await _webSocketProvider.ConnectAsync(token);
                await _webSocketProvider.SubscribeSessionAsync(sessionId);
                _webSocketConnectionFailures = 0;
                InvokeOnUI(() => SetConnectionStatusIndicator("connected"));
            }
            catch
            {
                _webSocketConnectionFailures++;
                throw;
            }
            finally
            {
                _webSocketConnecting = false;
            }
        }

        /// <summary>
        /// Processes one socket event on the UI thread. Events of cancelled requests are dropped,
        /// and a new request id is tracked and becomes the streaming id. Non-final thinking events
        /// only relabel the typing indicator, and non-final content is appended and redrawn. The
        /// final event either completes an auto-attach wait or draws the finished message or the
        /// error.
        /// </summary>
        private void HandleWebSocketAgentResponse(object sender, AgentResponseEventArgs e)
        {
            InvokeOnUI(() =>
            {
                if (!string.IsNullOrEmpty(e.RequestId) && _cancelledRequestIds.Contains(e.RequestId))
                {
                    return;
                }

                bool isNewRequest = !string.IsNullOrEmpty(e.RequestId) && !_activeRequestIds.Contains(e.RequestId);
                // A cancel made before a reply id was known is spent on the first new id. Example:
                // with one cancel pending, an event for an unseen id R puts R in the cancelled
                // set, drops the count to 0, and every later event of R is ignored.
                if (isNewRequest && _pendingCancelCount > 0)
                {
                    _cancelledRequestIds.Add(e.RequestId);
                    _pendingCancelCount--;
                    if (_cancelledRequestIds.Count > 100)
                    {
                        _cancelledRequestIds.Clear();
                        _cancelledRequestIds.Add(e.RequestId);
                    }
                    return;
                }
                if (isNewRequest)
                {
                    _activeRequestIds.Add(e.RequestId);
                    // Known from its first event (often a thinking step), so a cancel from here on
                    // drops this reply and not the next one.
                    _streamingState.CurrentStreamingId = e.RequestId;
                    _streamingState.AccumulatedContent = string.Empty;
                }
                // A final event ends the tracking of its request.
                if (e.IsFinal && !string.IsNullOrEmpty(e.RequestId))
                {
                    _activeRequestIds.Remove(e.RequestId);
                }

                if (!e.IsFinal && e.IsThinking)
                {
                    var thinkingText = BuildThinkingIndicatorText(e);
                    if (!string.IsNullOrEmpty(thinkingText))
                    {
                        _chatUIHelper.SetTypingIndicatorText(webBrowser1, thinkingText);
                    }
                    return;
                }

                if (!e.IsFinal)
                {
                    if (e.Status == "success" && !string.IsNullOrEmpty(e.Content))
                    {
                        // Chunks from a different request restart the accumulation, so texts of
                        // two replies are not joined.
                        var streamingId = e.RequestId ?? _streamingState.CurrentStreamingId ?? Guid.NewGuid().ToString();
                        if (_streamingState.CurrentStreamingId != streamingId)
                        {
                            _streamingState.CurrentStreamingId = streamingId;
                            _streamingState.AccumulatedContent = string.Empty;
                        }

                        var chunk = DataTransformer.DecodeHtmlEntities(e.Content);
                        chunk = DataTransformer.CleanUnicodeCharacters(chunk);
                        _streamingState.AccumulatedContent += chunk;

                        try
                        {
                            // Removes every typing indicator from the messages area before the
                            // partial text is redrawn.
                            webBrowser1.Document?.InvokeScript("eval", new object[]
                            {
                                "try { var ma = document.getElementById('messagesArea'); if (ma) { var inds = ma.querySelectorAll('.typing-indicator, .typing-indicator-new'); for (var i = 0; i < inds.length; i++) { if (inds[i] && inds[i].parentNode) inds[i].parentNode.removeChild(inds[i]); } } } catch(e) {}"
                            });
                        }
                        catch { }

                        _chatUIHelper.UpdateStreamingMessage(webBrowser1, streamingId, _streamingState.AccumulatedContent, false);
                    }
                    return;
                }

                // A final success with neither text nor error ends here, after the accumulated
                // text is cleared.
                _streamingState.AccumulatedContent = string.Empty;
                if (e.Status == "success" && string.IsNullOrEmpty(e.Content) && string.IsNullOrEmpty(e.ErrorMessage))
                {
                    return;
                }

                // When the auto-attach sender is waiting for a reply, the final event goes to it
                // and is not drawn in the chat.
                if (_autoAttachSender != null)
                {
                    bool success = e.Status == "success" && string.IsNullOrEmpty(e.ErrorMessage);
                    var pendingResponse = new ChatResponse
                    {
                        Success = success,
                        Message = e.Content ?? (success ? string.Empty : e.ErrorMessage ?? "Erro"),
                        Error = success ? null : e.ErrorMessage ?? e.ErrorCode
                    };
                    if (_autoAttachSender.TryCompletePendingResponse(pendingResponse))
                    {
                        return;
                    }
                }

                _chatUIHelper.HideTypingIndicator(webBrowser1);
                if (ChatPersonalization.HideUploadStatusWhenAgentResponseCompletes(_config?.ChatUIStyle ?? ChatUIStyle.Padrao))
                {
                    _chatUIHelper.HideUploadStatusIndicator(webBrowser1);
                }

                if (e.Status == "success" && !string.IsNullOrEmpty(e.Content))
                {
                    var msg = DataTransformer.DecodeHtmlEntities(e.Content);
                    msg = DataTransformer.CleanUnicodeCharacters(msg);
                    msg = StringUtils.StripTrailingSubstring(msg, _lastUserMessageSent);
                    var streamingId = e.RequestId ?? Guid.NewGuid().ToString();
                    _streamingState.CurrentStreamingId = streamingId;

                    if (_config?.ChatUIStyle == ChatUIStyle.Rubricas && _chatUIHelper.ContentHasRubrica(msg))
                    {
                        var rubricaJson = RubricaResponseParser.ExtractAndBuildNormalizedJson(msg);
                        if (!string.IsNullOrEmpty(rubricaJson))
                        {
                            _chatUIHelper.SetPendingRubricaFromStreaming(msg, streamingId, rubricaJson);
                        }
                    }

                    // The token counts go with the final render, and the API id falls back to the
                    // request id.
                    _chatUIHelper.UpdateStreamingMessage(webBrowser1, streamingId, msg, true, null, e.InputTokens, e.OutputTokens);
                    SetApiMessageIdOnDom(streamingId, e.MessageId ?? e.RequestId);
                    if (_config?.ChatUIStyle == ChatUIStyle.Formulas && ChatStyleFormulas.HasActualFormulaContent(msg))
                    {
                        _lastAssistantMessageHadFormulaWarning = true;
                    }
                }
                else
                {
                    // Error path: show the error and close, put the question back into the input,
                    // and release the sending flags.
                    var errorMessage = !string.IsNullOrEmpty(e.ErrorMessage) ? e.ErrorMessage : null;
                    _chatUIHelper.ShowServerErrorAndClose(webBrowser1, BuildErrorDetail(errorMessage), true);
                    RestoreMessageToInput(_lastUserMessageSent);
                    _isSendingMessage = false;
                    _isAutoMessageSending = false;
                    UpdateButtonState();
                    return;
                }

                _isSendingMessage = false;
                _isAutoMessageSending = false;
                UpdateButtonState();
                TryEnableChatInput();
            });
        }

        /// <summary>
        /// Example: step "action_group_invocation" with no label and action group X gives
        /// "Executando ação: X"; a label that already contains the group name is left alone, and no
        /// label or unknown step gives null.
        /// </summary>
        private static string BuildThinkingIndicatorText(AgentResponseEventArgs e)
        {
            var label = e?.Label?.Trim();
            var step = e?.Step?.Trim();
            var actionGroupName = e?.ActionGroupName?.Trim();

            if (string.IsNullOrEmpty(label) && !string.IsNullOrEmpty(step))
            {
                label = MapThinkingStepToLabel(step);
            }
            if (string.IsNullOrEmpty(label))
            {
                return null;
            }
            if (!string.IsNullOrEmpty(actionGroupName) &&
                string.Equals(step, "action_group_invocation", StringComparison.OrdinalIgnoreCase) &&
                label.IndexOf(actionGroupName, StringComparison.OrdinalIgnoreCase) < 0)
            {
                label = label + ": " + actionGroupName;
            }
            return label;
        }

        /// <summary>
        /// Unknown steps give null, so no text is shown for them.
        /// </summary>
        private static string MapThinkingStepToLabel(string step)
        {
            switch (step)
            {
                case "pre_processing":
                    return "Validando solicitação";
                case "knowledge_base_query":
                    return "Consultando base de conhecimento";
                case "action_group_invocation":
                    return "Executando ação";
                case "agent_collaborator":
                    return "Coordenando com agente especialista";
                case "finish":
                    return "Finalizando resposta";
                case "knowledge_base_observation":
                    return "Base de conhecimento consultada";
                case "action_group_observation":
                    return "Ação concluída";
                case "reprompt":
                    return "Refinando análise";
                case "ask_user":
                    return "Aguardando informação do usuário";
                case "post_processing":
                    return "Formatando resposta";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Sends over HTTP and draws the reply as a finished message on the UI thread. An
        /// unsuccessful call returns false with the server's message. The pill is set to
        /// disconnected afterwards, since the socket was not used.
        /// </summary>
        private async Task<(bool Success, string ErrorDetail)> SendViaHttpFallbackAsync(string message, string[] fileUrls)
        {
            string customerId = _config.CustomerId;
            string agentId = _config.EffectiveAgentId ?? ChatPersonalization.GetAgentIdForStyle(_config.ChatUIStyle);
            var response = await _chatProvider.SendMessageAsync(message, agentId, null, customerId, _currentSessionId, fileUrls, null);
            if (!response.Success)
            {
                return (false, response.Message);
            }
            if (!string.IsNullOrEmpty(response.SessionId))
            {
                _currentSessionId = response.SessionId;
            }
            string msg = DataTransformer.DecodeHtmlEntities(response.Message);
            msg = DataTransformer.CleanUnicodeCharacters(msg);
            msg = StringUtils.StripTrailingSubstring(msg, _lastUserMessageSent);
            string streamingId = response.IdMensagem ?? Guid.NewGuid().ToString();
            InvokeOnUI(() =>
            {
                _chatUIHelper.HideTypingIndicator(webBrowser1);
                if (ChatPersonalization.HideUploadStatusWhenAgentResponseCompletes(_config?.ChatUIStyle ?? ChatUIStyle.Padrao))
                {
                    _chatUIHelper.HideUploadStatusIndicator(webBrowser1);
                }
                _streamingState.CurrentStreamingId = streamingId;
                if (_config?.ChatUIStyle == ChatUIStyle.Rubricas && _chatUIHelper.ContentHasRubrica(msg))
                {
                    string rubricaJson = RubricaResponseParser.ExtractAndBuildNormalizedJson(msg);
                    if (!string.IsNullOrEmpty(rubricaJson))
                    {
                        _chatUIHelper.SetPendingRubricaFromStreaming(msg, streamingId, rubricaJson);
                    }
                }
                _chatUIHelper.UpdateStreamingMessage(webBrowser1, streamingId, msg, true);
                SetApiMessageIdOnDom(streamingId, response.AgentMessageId);
                if (_config?.ChatUIStyle == ChatUIStyle.Formulas && ChatStyleFormulas.HasActualFormulaContent(msg))
                {
                    _lastAssistantMessageHadFormulaWarning = true;
                }
                SetConnectionStatusIndicator("disconnected");
                UpdateButtonState();
                TryEnableChatInput();
            });
            return (true, null);
        }
        /// <summary>
        /// A disconnect during a connect attempt does not change the pill; the attempt sets it when
        /// it ends.
        /// </summary>
        private void OnWebSocketConnectionStateChanged(object sender, WebSocketConnectionEventArgs e)
        {
            InvokeOnUI(() =>
            {
                if (e.IsConnected)
                {
                    SetConnectionStatusIndicator("connected");
                }
                else
                {
                    if (!_webSocketConnecting)
                    {
                        SetConnectionStatusIndicator("disconnected");
                    }
                }
            });
        }
        private void OnWebSocketError(object sender, WebSocketErrorEventArgs e)
        {
            InvokeOnUI(() =>
            {
                SetConnectionStatusIndicator("disconnected");
            });
        }
        /// <summary>
        /// Any casing of connected or connecting is kept; anything else, such as "error", becomes
        /// disconnected. The state is stored even when the document is unavailable, so
        /// DocumentCompleted can reapply it.
        /// </summary>
        private void SetConnectionStatusIndicator(string status)
        {
            string normalized = string.Equals(status, "connected", StringComparison.OrdinalIgnoreCase)
                ? "connected"
                : string.Equals(status, "connecting", StringComparison.OrdinalIgnoreCase)
                    ? "connecting"
                    : "disconnected";
            _connectionStatusState = normalized;
            if (!IsControlAndDocumentAvailable())
            {
                return;
            }
            string statusText = normalized == "connected" ? "Conectado" : normalized == "connecting" ? "Conectando" : "Desconectado";
            var script = ChatInputScripts.GetSetConnectionStatusScript(normalized, statusText);
            try
            {
                webBrowser1.Document.InvokeScript("eval", new object[] { script });
            }
            catch { }
        }
        /// <summary>
        /// Shows or hides the pill according to ShowConnectionStatusPill; no config hides it.
        /// </summary>
        private void ApplyConnectionStatusVisibility()
        {
            if (!IsControlAndDocumentAvailable())
            {
                return;
            }
            bool show = _config?.ShowConnectionStatusPill ?? false;
            string script = ChatInputScripts.GetSetConnectionStatusVisibilityScript(show);
            try
            {
                webBrowser1.Document.InvokeScript("eval", new object[] { script });
            }
            catch { }
        }
        /// <summary>
        /// Errors meaning the socket could not be reached, as opposed to authentication or HTTP
        /// failures; the senders treat these as a reason to fall back to HTTP.
        /// </summary>
        private static bool IsWebSocketConnectionError(Exception ex)
        {
            if (ex is WebSocketException) return true;
            if (ex is OperationCanceledException) return true;
            if (ex is TimeoutException) return true;
            if (ex is InvalidOperationException ioex && ioex.InnerException != null &&
                (ioex.InnerException is WebSocketException ||
                 ioex.InnerException is System.Net.Sockets.SocketException ||
                 ioex.InnerException is OperationCanceledException))
                return true;
            return false;
        }
        /// <summary>
        /// Returns the fixed communication message whatever detail is passed, so every caller shows
        /// the same text.
        /// </summary>
        private static string BuildErrorDetail(string detail)
        {
            return MsgErroComunicacaoWebSocket;
        }
        /// <summary>
        /// Hides the indicator, sets the pill to disconnected and shows the error bubble.
        /// </summary>
        private void ShowSendErrorInChat(string detail = null)
        {
            _chatUIHelper?.HideTypingIndicator(webBrowser1);
            SetConnectionStatusIndicator("disconnected");
            _chatUIHelper?.ShowSendError(webBrowser1, detail);
        }
        /// <summary>
        /// Puts text back into the input after a failed send; blank text or a missing document does
        /// nothing.
        /// </summary>
        private void RestoreMessageToInput(string message)
        {
            if (string.IsNullOrWhiteSpace(message) || !IsControlAndDocumentAvailable())
            {
                return;
            }
            try
            {
                string script = ChatInputScripts.GetRestoreMessageToInputScript(message);
                webBrowser1.Document.InvokeScript("eval", new object[] { script });
            }
            catch { }
        }
        /// <summary>
        /// Does nothing while a connection is awaited or without a document; otherwise it enables
        /// the input with the current placeholder.
        /// </summary>
        private void TryEnableChatInput()
        {
            if (_waitingWebSocketConnection)
            {
                return;
            }

            if (!IsControlAndDocumentAvailable())
            {
                return;
            }

            try
            {
                string placeholderValue = GetPersonalizationValue(
                    p => p.Placeholder,
                    "Pergunte ao Assistente Domínio IA");
                webBrowser1.Document.InvokeScript("eval",
                    new[] { ChatInputScripts.GetEnableInputWithPlaceholderScript(placeholderValue) });
            }
            catch { }
        }

        /// <summary>
        /// Example: Padrao after a successful operation has substitutionDone true, so the input is
        /// disabled; Formulas with Submode "1" ignores the success flag; a pending rubrica cadastro
        /// disables it in any style. Nothing changes while a connection is awaited.
        /// </summary>
        public void UpdateButtonState()
        {
            try
            {
                if (_waitingWebSocketConnection)
                {
                    return;
                }

                if (webBrowser1.Document == null || webBrowser1.Document.Body == null)
                {
                    return;
                }

                bool substitutionDone = !(_config?.ChatUIStyle == ChatUIStyle.Formulas && _config?.Submode == "1") && _formulaSubstitutionSuccess;
                bool enabled = _config != null && !substitutionDone && !(_chatUIHelper?.GetRubricaCadastroPendente() ?? false);
                string placeholder = GetPersonalizationValue(p => p.Placeholder, "Pergunte ao Assistente Domínio IA");

                if (enabled)
                {
                    var sendButtonScript = ChatInputScripts.GetSetSendButtonEnabledScript(true);
                    if (!string.IsNullOrEmpty(sendButtonScript))
                    {
                        webBrowser1.Document.InvokeScript("eval", new object[] { sendButtonScript });
                    }
                    webBrowser1.Document.InvokeScript("eval", new object[] { ChatInputScripts.GetSetInputEnabledWithPlaceholderScript(placeholder) });
                }
                else
                {
                    webBrowser1.Document.InvokeScript("eval", new object[] { ChatInputScripts.GetSetButtonStateDisabledScript(placeholder) });
                }

                // The attach button follows the same enabled state.
                _attachmentHandler?.ApplyAttachButtonState(enabled);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Skipped while the browser has no height.
        /// </summary>
        private void AdjustMessagesAreaHeight()
        {
            if (!IsDisposed && !Disposing && webBrowser1 != null && !webBrowser1.IsDisposed &&
                webBrowser1.Document != null && webBrowser1.Height > 0)
            {
                try
                {
                    string script = ChatInputScripts.GetAdjustMessagesAreaHeightScript();
                    webBrowser1.Document.InvokeScript("eval", new object[] { script });
                }
                catch { }
            }
        }

        /// <summary>
        /// Sends a user message: draws the bubble, then on a background task tries the socket
        /// (authenticating, creating the session and connecting if needed) and falls back to HTTP.
        /// _isSendingMessage is cleared in the finally, unless the socket took the question: then
        /// its reply clears it.
        /// </summary>
        public void SendMessageFromScript(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            // The PDF command is checked before the sending guard, so it works even while a reply
            // is pending.
            if (IsSaveReportPdfCommand(message))
            {
                InvokeOnUI(() => SaveReportPdf());
                return;
            }

            if (_isSendingMessage || _webSocketConnecting)
            {
                return;
            }

            // Input that fails validation or a missing config re-enables the input without
            // sending.
            if (!DataTransformer.ValidateInput(message))
            {
                InvokeOnUI(() => TryEnableChatInput());
                return;
            }

            if (!ValidateConfigurationForSending())
            {
                InvokeOnUI(() => TryEnableChatInput());
                return;
            }

            _isSendingMessage = true;
            _lastUserMessageSent = message?.Trim();
            bool wsConnected = _webSocketProvider != null && _webSocketProvider.IsConnected;
            bool wsGaveUp = HasExceededWebSocketRetries;
            string indicatorText = wsGaveUp || wsConnected ? "Pensando" : "Reestabelecendo comunicação";
            InvokeOnUI(() =>
            {
                _chatUIHelper.InjectMessage(webBrowser1, "user", message, false, true);
                _chatUIHelper.ShowTypingIndicator(webBrowser1, indicatorText);
            });

            _ = Task.Run(async () =>
            {
                bool enviadoPeloSocket = false;
                try
                {
                    // The session's file list wins, then the last uploaded URL alone, then no
                    // files.
                    string[] fileUrls = _sessionFileUrls != null && _sessionFileUrls.Count > 0
                        ? _sessionFileUrls.ToArray()
                        : !string.IsNullOrWhiteSpace(_lastUploadedFileUrl) ? new[] { _lastUploadedFileUrl } : null;
                    bool authFailed = false;

                    // Same connect attempt as SendInitialMessageSilently: authenticate, session,
                    // socket. Socket errors fall through to HTTP; other errors count as an
                    // authentication failure and put the question back into the input.
                    if (!wsGaveUp && (_webSocketProvider == null || !_webSocketProvider.IsConnected))
                    {
                        try
                        {
                            if (string.IsNullOrWhiteSpace(_chatProvider.JwtToken))
                            {
                                await _chatProvider.AuthenticateAsync(_config.OnvioToken, "dominioai");
                            }

                            if (string.IsNullOrWhiteSpace(_currentSessionId))
                            {
                                string customerId = _config.CustomerId;
                                string agentId = _config.EffectiveAgentId ?? ChatPersonalization.GetAgentIdForStyle(_config.ChatUIStyle);
                                var sessionId = await _chatProvider.CreateSessionAsync(customerId, agentId);
                                if (!string.IsNullOrWhiteSpace(sessionId))
                                {
                                    _currentSessionId = sessionId;
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(_currentSessionId))
                            {
                                await ConnectWebSocketAsync(_currentSessionId);
                            }
                        }
                        catch (HttpRequestException)
                        {
                            authFailed = true;
                        }
                        catch (Exception ex) when (IsWebSocketConnectionError(ex))
                        {
                        }
                        catch (Exception)
                        {
                            authFailed = true;
                        }
                    }

                    if (authFailed)
                    {
                        InvokeOnUI(() =>
                        {
                            _chatUIHelper.HideTypingIndicator(webBrowser1);
                            ShowSendErrorInChat(BuildErrorDetail("Falha na autenticação. Verifique suas credenciais e tente novamente."));
                            RestoreMessageToInput(message);
                        });
                        return;
                    }

                    if (_webSocketProvider != null && _webSocketProvider.IsConnected)
                    {
                        InvokeOnUI(() => _chatUIHelper.SetTypingIndicatorText(webBrowser1, "Pensando"));
                        await _webSocketProvider.SendAgentRequestAsync(_currentSessionId, message, fileUrls, null);
                        // The reply comes as socket events, so the finally leaves
                        // _isSendingMessage set for HandleWebSocketAgentResponse to clear.
                        enviadoPeloSocket = true;
                        return;
                    }

                    InvokeOnUI(() => _chatUIHelper.SetTypingIndicatorText(webBrowser1, "Enviando via canal alternativo"));
                    var (success, errorDetail) = await SendViaHttpFallbackAsync(message, fileUrls);
                    if (!success)
                    {
                        InvokeOnUI(() =>
                        {
                            ShowSendErrorInChat(BuildErrorDetail(errorDetail));
                            RestoreMessageToInput(message);
                        });
                    }
                }
                catch (Exception ex)
                {
                    InvokeOnUI(() =>
                    {
                        ShowSendErrorInChat(BuildErrorDetail(ex.Message));
                        RestoreMessageToInput(message);
                    });
                }
                finally
                {
                    if (!enviadoPeloSocket)
                    {
                        _isSendingMessage = false;
                    }
                }
            });
        }

        /// <summary>
        /// Sends the automatic first message. Unlike SendMessageFromScript it does not try to
        /// connect: it uses the socket only when already connected and otherwise HTTP, drawing the
        /// reply as a plain message. The flags are cleared here except on the socket path, where
        /// the reply handler clears them.
        /// </summary>
        private async Task SendMessageToAgentAsync(string message)
        {
            if (string.IsNullOrWhiteSpace(message) || _isSendingMessage)
            {
                return;
            }

            if (!ValidateConfigurationForSending())
            {
                return;
            }

            _isSendingMessage = true;
            _isAutoMessageSending = true;
            _lastUserMessageSent = message?.Trim();

            try
            {
                string[] fileUrls = _sessionFileUrls != null && _sessionFileUrls.Count > 0
                    ? _sessionFileUrls.ToArray()
                    : !string.IsNullOrWhiteSpace(_lastUploadedFileUrl) ? new[] { _lastUploadedFileUrl } : null;

                if (_webSocketProvider != null && _webSocketProvider.IsConnected)
                {
                    await _webSocketProvider.SendAgentRequestAsync(_currentSessionId, message, fileUrls, null);
                    return;
                }

                string agentId = _config.EffectiveAgentId ?? ChatPersonalization.GetAgentIdForStyle(_config.ChatUIStyle);
                var response = await _chatProvider.SendMessageAsync(message, agentId, null, _config.CustomerId, _currentSessionId, fileUrls, null);
                if (response != null && !response.Success)
                {
                    InvokeOnUI(() => ShowSendErrorInChat(BuildErrorDetail(response.Message)));
                }
                else if (response != null && !string.IsNullOrEmpty(response.Message))
                {
                    InvokeOnUI(() =>
                    {
                        _chatUIHelper.HideTypingIndicator(webBrowser1);
                        _chatUIHelper.InjectMessage(webBrowser1, "assistant", response.Message, false, true);
                    });
                }

                _isSendingMessage = false;
                _isAutoMessageSending = false;
                InvokeOnUI(() =>
                {
                    UpdateButtonState();
                    TryEnableChatInput();
                });
            }
            catch (Exception)
            {
                InvokeOnUI(() =>
                {
                    _chatUIHelper.HideTypingIndicator(webBrowser1);
                    _chatUIHelper.InjectMessage(webBrowser1, "assistant", "Desculpe, ocorreu um erro ao processar sua mensagem.", false, true);
                });
                _isSendingMessage = false;
                _isAutoMessageSending = false;
                InvokeOnUI(() =>
                {
                    UpdateButtonState();
                    TryEnableChatInput();
                });
            }
        }

        /// <summary>
        /// Sending only needs a config object; token and ids are not checked here.
        /// </summary>
        private bool ValidateConfigurationForSending()
        {
            return _config != null;
        }

        private void CopyLastFormulaToClipboard()
        {
            if (IsControlAndDocumentAvailable())
            {
                _chatUIHelper?.CopyLastFormulaToClipboard(webBrowser1);
            }
        }

        /// <summary>
        /// Handles a JSON message with StreamingId, Content and IsComplete. If the page is not
        /// ready it retries itself every 200 ms until it is or the control is disposed. Chunks with
        /// the same id accumulate, and a new id first finalizes the previous partial text. A
        /// complete message merges, renders with cost and tokens, and releases all waiting flags.
        /// </summary>
        private void ProcessMessageReceived(string jsonData)
        {
            if (IsDisposed || Disposing)
            {
                return;
            }

            if (webBrowser1 == null || webBrowser1.IsDisposed || webBrowser1.Document == null || webBrowser1.Document.Body == null)
            {
                _ = Task.Run(async () =>
                {
                    await Task.Delay(200);
                    if (!IsDisposed && !Disposing && webBrowser1 != null && !webBrowser1.IsDisposed)
                    {
                        InvokeOnUI(() => ProcessMessageReceived(jsonData));
                    }
                });
                return;
            }

            if (_chatUIHelper == null)
            {
                InitializeChatUIHelper();
            }

            try
            {
                var data = JsonConvert.DeserializeObject<JObject>(jsonData);
                string streamingId = DataTransformer.GetString(data, "StreamingId");
                string content = DataTransformer.GetString(data, "Content") ?? string.Empty;
                bool isComplete = data?["IsComplete"]?.Value<bool>() ?? false;

                content = DataTransformer.DecodeHtmlEntities(content);
                content = DataTransformer.CleanUnicodeCharacters(content);

                if (string.IsNullOrEmpty(streamingId))
                {
                    // A missing id is replaced by msg_, the current Unix time in milliseconds, an
                    // underscore and the first nine hex digits of a new GUID.
                    streamingId = "msg_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "_" + Guid.NewGuid().ToString("N").Substring(0, 9);
                }

                if (_streamingState.CurrentStreamingIdForUI != streamingId)
                {
                    if (!string.IsNullOrEmpty(_streamingState.CurrentStreamingIdForUI) && !string.IsNullOrEmpty(_streamingState.AccumulatedContent))
                    {
                        _chatUIHelper.UpdateStreamingMessage(webBrowser1, _streamingState.CurrentStreamingIdForUI, _streamingState.AccumulatedContent, true);
                        if (_config?.ChatUIStyle == ChatUIStyle.Formulas && ChatStyleFormulas.HasActualFormulaContent(_streamingState.AccumulatedContent))
                        {
                            _lastAssistantMessageHadFormulaWarning = true;
                        }
                    }
                    _streamingState.CurrentStreamingIdForUI = streamingId;
                    _streamingState.AccumulatedContent = string.Empty;
                }

                if (isComplete)
                {
                    // The last frame's content is appended to what was accumulated; a lone
                    // complete frame is used as it is.
                    string finalContent = string.IsNullOrEmpty(_streamingState.AccumulatedContent)
                        ? content
                        : _streamingState.AccumulatedContent + content;
                    finalContent = StringUtils.StripTrailingSubstring(finalContent, _lastUserMessageSent);

                    if (_config?.ChatUIStyle == ChatUIStyle.Rubricas && _chatUIHelper.ContentHasRubrica(finalContent))
                    {
                        string rubricaJson = RubricaResponseParser.ExtractAndBuildNormalizedJson(finalContent);
                        if (!string.IsNullOrEmpty(rubricaJson))
                        {
                            _chatUIHelper.SetPendingRubricaFromStreaming(finalContent, streamingId, rubricaJson);
                        }
                    }

                    if (ChatPersonalization.HideUploadStatusWhenAgentResponseCompletes(_config?.ChatUIStyle ?? ChatUIStyle.Padrao))
                    {
                        _chatUIHelper.HideUploadStatusIndicator(webBrowser1);
                    }
                    _chatUIHelper.HideTypingIndicator(webBrowser1);

                    double? cost = data?["Cost"]?.Value<double>();
                    int? inputTokens = data?["InputTokens"]?.Value<int>();
                    int? outputTokens = data?["OutputTokens"]?.Value<int>();
                    _chatUIHelper.UpdateStreamingMessage(webBrowser1, streamingId, finalContent, true, cost, inputTokens, outputTokens);

                    string apiMessageId = DataTransformer.GetString(data, "MessageId") ?? DataTransformer.GetString(data, "message_id");
                    SetApiMessageIdOnDom(streamingId, apiMessageId);

                    if (_config?.ChatUIStyle == ChatUIStyle.Formulas && ChatStyleFormulas.HasActualFormulaContent(finalContent))
                    {
                        _lastAssistantMessageHadFormulaWarning = true;
                    }

                    _streamingState.AccumulatedContent = string.Empty;
                    _streamingState.CurrentStreamingIdForUI = null;
                    _isSendingMessage = false;
                    _isAutoMessageSending = false;
                    _waitingWebSocketConnection = false;
                    UpdateButtonState();
                    TryEnableChatInput();

                    // Formulas with Submode "1" re-enables the whole chat after each answer.
                    if (_config?.ChatUIStyle == ChatUIStyle.Formulas && _config?.Submode == "1")
                    {
                        try
                        {
                            webBrowser1.Document.InvokeScript("eval", new object[] { ChatInputScripts.GetEnableChatScript() });
                        }
                        catch { }
                    }
                }
                else
                {
                    _streamingState.AccumulatedContent += content;
                    _chatUIHelper.UpdateStreamingMessage(webBrowser1, streamingId, _streamingState.AccumulatedContent, false);
                }
            }
            catch (Exception ex)
            {
                if (_chatUIHelper != null)
                {
                    _chatUIHelper.ShowError(webBrowser1, "Erro ao processar mensagem: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Drops the action once the control or browser is disposed. Otherwise it runs the action
        /// synchronously on the browser's thread, blocking the caller until it has run.
        /// </summary>
        private void InvokeOnUI(Action action)
        {
            if (IsDisposed || Disposing || webBrowser1 == null || webBrowser1.IsDisposed)
            {
                return;
            }

            if (webBrowser1.InvokeRequired)
            {
                webBrowser1.Invoke(action);
                return;
            }

            action();
        }

        /// <summary>
        /// Triggered by the page's retry action. It is ignored while connecting, when already
        /// connected or after the retry limit. Otherwise it opens a session when none exists or
        /// reconnects the current one, and sets the pill from the outcome.
        /// </summary>
        private void RetryConnectionFromPill()
        {
            if (_webSocketConnecting)
            {
                return;
            }
            if (_webSocketProvider != null && _webSocketProvider.IsConnected)
            {
                return;
            }
            if (HasExceededWebSocketRetries)
            {
                return;
            }

            SetConnectionStatusIndicator("connecting");
            DisableChatInput();

            _ = Task.Run(async () =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(_currentSessionId))
                    {
                        await EnsureSessionWithDefaultsAsync();
                    }
                    else
                    {
                        await ConnectWebSocketAsync(_currentSessionId);
                    }

                    bool connected = _webSocketProvider != null && _webSocketProvider.IsConnected;
                    InvokeOnUI(() =>
                    {
                        if (connected)
                        {
                            SetConnectionStatusIndicator("connected");
                            TryEnableChatInput();
                            UpdateButtonState();
                            return;
                        }
                        SetConnectionStatusIndicator("disconnected");
                        TryEnableChatInput();
                    });
                }
                catch (Exception)
                {
                    InvokeOnUI(() =>
                    {
                        SetConnectionStatusIndicator("disconnected");
                        TryEnableChatInput();
                    });
                }
            });
        }
    }
}
