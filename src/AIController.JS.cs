/*
 * Holds the members that the page script and the host call through COM: setters that stage values,
 * mode switches, session reset, feedback, PDF export and the start of the connection. Most setters
 * write _pendingConfig and mirror into _config only when it exists; the token and API URL are
 * staged only and take effect when InitializeConetion passes the pending config to SetConfig.
 * InitializeConetion then waits on background delays before updating the page and, depending on
 * the style, authenticates, opens a session or starts auto-attach.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using BelviLor.Core.Coleta;
using BelviLor.Core.Models;
using BelviLor.Core.Utils;
using BelviLor.UI;
using BelviLor.Providers;

namespace BelviLor
{
    public partial class AIController
    {
        /// <summary>
        /// When called off the UI thread, BeginInvoke reposts the call so the export runs on the UI
        /// thread.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void SaveReportPdf()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(SaveReportPdf));
                return;
            }
            ReportSuggestionPdf_Click(null, EventArgs.Empty);
        }

        /// <summary>
        /// Starts a new conversation in the same control. The collected golden data of the old
        /// session is cleared while its id is still known; then the id, file list and multi-file
        /// flow are reset, the analytics session is ended, the history cleared, the socket
        /// disconnected in the background, and the page reset to the welcome text.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void ClearSession()
        {
            LimparColetaDaSessao();
            // Limpar contexto de sessão e estado
            _currentSessionId = null;
            _sessionFileUrls?.Clear();
            CancelAutoAttachMultiFileFlow();

            try
            {
                _analyticsPbHost?.EncerrarSessao();
            }
            catch (Exception ex)
            {
                ChatUIHelper.RecordSuppressedUiException(ex);
            }

            // Limpar histórico de mensagens (se necessário)
            try
            {
                _chatUIHelper?.ClearConversationHistory();
            }
            catch { }

            // Limpar conexão WebSocket
            if (_webSocketProvider != null)
            {
                // Fire-and-forget: the disconnect may finish after this method returns, and its
                // errors are ignored.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _webSocketProvider.DisconnectAsync();
                    }
                    catch { }
                });
            }

            // Limpar a página e mostrar novamente o texto de boas-vindas.
            if (IsWebBrowserDocumentAvailable())
            {
                try
                {
                    // Falls back to Usuário when no user is set.
                    string displayName = StringUtils.ToDisplayName(_config?.User ?? "Usuário");
                    webBrowser1.Document?.InvokeScript("eval", new[] { ChatInputScripts.GetResetChatAndShowWelcomeScript(displayName) });
                    // A página foi reiniciada: reativa nela a coleta do golden.
                    AtivarColetaGoldenNaPagina();
                }
                catch { }
            }
        }


        /// <summary>
        /// Posts the feedback in the background and, only on success, asks the page to update that
        /// message's buttons. Blank ids or types are ignored, and failures are only recorded.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void SendFeedback(string messageId, string feedbackType)
        {
            if (string.IsNullOrWhiteSpace(messageId) || string.IsNullOrWhiteSpace(feedbackType))
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    var result = await _chatProvider.SendFeedbackAsync(messageId, feedbackType);
                    if (result.Success)
                    {
                        InvokeOnUI(() =>
                        {
                            try
                            {
                                if (IsWebBrowserDocumentAvailable())
                                {
                                    // Both values are escaped because they are placed inside
                                    // single-quoted JavaScript literals; the typeof check skips
                                    // pages without the function.
                                    var script = "if(typeof window.updateFeedbackState==='function')" +
                                                 "window.updateFeedbackState('" + EscapeJsString(messageId) +
                                                 "','" + EscapeJsString(feedbackType) + "');";
                                    webBrowser1.Document.InvokeScript("eval", new[] { script });
                                }
                            }
                            catch (Exception ex)
                            {
                                ChatUIHelper.RecordSuppressedUiException(ex);
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    ChatUIHelper.RecordSuppressedUiException(ex);
                }
            });
        }

        [System.Runtime.InteropServices.ComVisible(true)]
        public void DebugLog(string message)
        {
        }

        /// <summary>
        /// Backslashes are escaped first so the ones added afterwards are not doubled. Example: a'b
        /// becomes a\'b and C:\x becomes C:\\x. Null or empty is returned unchanged.
        /// </summary>
        private static string EscapeJsString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            return value
                .Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r");
        }

        /// <summary>
        /// Tags the bubble with the server's message id. The script tries the page function, then
        /// the element attribute, and if neither is available retries at 50, 200 and 600 ms,
        /// covering a bubble added after this call.
        /// </summary>
        private void SetApiMessageIdOnDom(string streamingId, string apiMessageId)
        {
            if (string.IsNullOrEmpty(apiMessageId) || string.IsNullOrEmpty(streamingId))
            {
                return;
            }

            try
            {
                if (IsWebBrowserDocumentAvailable())
                {
                    string safeStreamingId = EscapeJsString(streamingId);
                    string safeApiId = EscapeJsString(apiMessageId);
                    string script = @"
                        (function() {
                            var sid = '" + safeStreamingId + @"';
                            var aid = '" + safeApiId + @"';
                            var apply = function() {
                                try {
                                    if (typeof window.setMessageApiId === 'function') {
                                        window.setMessageApiId(sid, aid);
                                        return true;
                                    }
                                    var el = document.getElementById(sid);
                                    if (el) {
                                        el.setAttribute('data-api-message-id', aid);
                                        return true;
                                    }
                                } catch (e) { }
                                return false;
                            };
                            if (!apply()) {
                                setTimeout(apply, 50);
                                setTimeout(apply, 200);
                                setTimeout(apply, 600);
                            }
                        })();";
                    webBrowser1.Document.InvokeScript("eval", new[] { script });
                }
            }
            catch (Exception ex)
            {
                ChatUIHelper.RecordSuppressedUiException(ex);
            }
        }

        /// <summary>
        /// Applies the staged config and starts the connection in the background. After 300 and
        /// then 200 ms the buttons update on the UI thread, and the subtitle 500 ms later. The same
        /// task then picks a path by style: analytics and headless vinculo go straight to
        /// auto-attach, the explicit attach flow only authenticates, and other styles open a
        /// session through EnsureSessionWithDefaultsAsync.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void InitializeConetion()
        {
            try
            {
                EnsurePendingConfig();
                // Makes the control fill its host container.
                this.Dock = DockStyle.Fill;

                // Aplicar configuração
                SetConfig(_pendingConfig);

                Task.Run(async () =>
                {
                    await Task.Delay(300);

                    Task.Run(async () =>
                    {
                        await Task.Delay(200);

                        if (!IsDisposed && !Disposing)
                        {
                            InvokeOnUI(() =>
                            {
                                if (!IsDisposed && !Disposing)
                                {
                                    UpdateButtonState();

                                    Task.Run(async () =>
                                    {
                                        await Task.Delay(500);
                                        InvokeOnUI(() =>
                                        {
                                            UpdateSubtitleInBrowser();
                                        });
                                    });
                                }
                            });

                            var styleForAutoAttach = _config?.ChatUIStyle ?? ChatUIStyle.Padrao;
                            var explicitAttachFlow = ChatPersonalization.IsStyleWithAnexarQuestionarResponderAutomatico(styleForAutoAttach);
                            var analisadorRelatorios = ChatPersonalization.IsStyleWithAnalyticsPbHost(styleForAutoAttach);
                            var headlessVinculo = ChatPersonalization.IsStyleComVinculoHeadless(styleForAutoAttach);
                            if (analisadorRelatorios)
                            {
                                TryAutoAttachAfterLoad();
                                return;
                            }
                            else if (headlessVinculo)
                            {
                                TryAutoAttachAfterLoad();
                                return;
                            }
                            else if (explicitAttachFlow)
                            {
                                try
                                {
                                    await _chatProvider.AuthenticateAsync(_config.OnvioToken, "dominioai");
                                }
                                catch (Exception ex)
                                {
                                    InvokeOnUI(() =>
                                    {
                                        _chatUIHelper?.ShowServerErrorAndClose(webBrowser1, ex.Message, closeControl: true);
                                    });
                                    return;
                                }
                            }
                            else
                            {
                                await EnsureSessionWithDefaultsAsync();
                            }

                            // Auto-attach runs for auto-attach styles and the explicit flow. Apart
                            // from the explicit flow it also needs a session, so a failed session
                            // start skips it.
                            bool flowAutoAttach = ChatPersonalization.IsStyleWithAutoAttach(styleForAutoAttach) || explicitAttachFlow;
                            bool needSessionBeforeAttach = !explicitAttachFlow;
                            if (flowAutoAttach)
                            {
                                if (!needSessionBeforeAttach || !string.IsNullOrWhiteSpace(_currentSessionId))
                                {
                                    TryAutoAttachAfterLoad();
                                }
                            }
                        }
                    });
                });
            }
            catch (Exception ex)
            {
                // Covers the synchronous part, SetConfig included; both the message box and the
                // delayed load error are raised.
                MessageBox.Show($"Erro ao inicializar conexão: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                TriggerChatLoadError($"Erro ao inicializar conexão: {ex.Message}");
            }
        }

        private void TryAutoAttachAfterLoad()
        {
            _attachmentHandler?.TryAutoAttachAfterLoad();
        }

        /// <summary>
        /// Takes the enum value directly, and an undefined number falls back to Padrao (for example
        /// 999). Unlike SetMode, it does not rebuild the helper.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void SetChatUIStyle(int estilo)
        {
            EnsurePendingConfig();

            ChatUIStyle chatUIStyle;

            if (Enum.IsDefined(typeof(ChatUIStyle), estilo))
            {
                chatUIStyle = (ChatUIStyle)estilo;
            }
            else
            {
                chatUIStyle = ChatUIStyle.Padrao;
            }

            _pendingConfig.ChatUIStyle = chatUIStyle;
            ApplyPlaceholderForStyle(chatUIStyle);

            if (_config != null)
            {
                UpdateConfigPersonalization(chatUIStyle);
                if (IsWebBrowserDocumentAvailable())
                {
                    UpdateSubtitleInBrowser();
                }
            }
        }

        [System.Runtime.InteropServices.ComVisible(true)]
        public void SetProviderType(string providerType)
        {
            // Provider type is always ChatProvider
            // Manter método para compatibilidade
        }

        [System.Runtime.InteropServices.ComVisible(true)]
        public void SetLLMConfigFilePath(string filePath)
        {
            // LLM config file path é ignorado, agora usa API
            // Manter método para compatibilidade
        }

        /// <summary>
        /// Only staged; the provider picks it up when SetConfig runs InitializeChatProvider. An
        /// empty value means the default URL.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void SetApiBaseUrl(string baseUrl)
        {
            EnsurePendingConfig();
            _pendingConfig.ApiBaseUrl = string.IsNullOrEmpty(baseUrl)
                ? AIChatConfig.DefaultApiBaseUrl
                : baseUrl;
        }


        /// <summary>
        /// Maps the host's mode numbers to styles; 0 and any unknown number give Padrao. With an
        /// active config it also swaps the helper and refreshes subtitle and placeholder now and
        /// 100 ms later.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void SetMode(int modo)
        {
            EnsurePendingConfig();

            ChatUIStyle chatUIStyle;

            switch (modo)
            {
                case 1:
                    chatUIStyle = ChatUIStyle.Rubricas;
                    break;
                case 2:
                    chatUIStyle = ChatUIStyle.Formulas;
                    break;
                case 3:
                    chatUIStyle = ChatUIStyle.Consultorias;
                    break;
                case 4:
                    chatUIStyle = ChatUIStyle.AnalisadorRelatorios;
                    break;
                case 5:
                    chatUIStyle = ChatUIStyle.PlanejadorTributario;
                    break;
                case 6:
                    chatUIStyle = ChatUIStyle.Orquestrador;
                    break;
                case 7:
                    chatUIStyle = ChatUIStyle.DemonstrativoINSSEsocial;
                    break;
                case 8:
                    chatUIStyle = ChatUIStyle.VinculoContas;
                    break;
                case 9:
                    chatUIStyle = ChatUIStyle.Dashboard;
                    break;
                default:
                    chatUIStyle = ChatUIStyle.Padrao;
                    break;
            }

            _pendingConfig.ChatUIStyle = chatUIStyle;
            ApplyPlaceholderForStyle(chatUIStyle);

            if (_config != null)
            {
                UpdateConfigPersonalization(chatUIStyle);
                InitializeChatUIHelper();
                if (IsWebBrowserDocumentAvailable())
                {
                    InvokeOnUIThread(() =>
                    {
                        UpdateSubtitleInBrowser();
                        UpdatePlaceholderInBrowser();

                        Task.Run(async () =>
                        {
                            await Task.Delay(100);
                            InvokeOnUIThread(() =>
                            {
                                UpdateSubtitleInBrowser();
                                UpdatePlaceholderInBrowser();
                            });
                        });
                    });
                }
            }
        }

        /// <summary>
        /// Stored as text: AnalisadorRelatorios converts the number through its helper's mapping,
        /// and every other style keeps the digits. Example: Formulas with 1 stores "1", which
        /// UpdateButtonState and ProcessMessageReceived compare against. The branch reads the
        /// pending style, so the mode has to be set first.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void SetSubmode(int submode)
        {
            EnsurePendingConfig();

            if (_pendingConfig.ChatUIStyle == ChatUIStyle.Formulas)
            {
                _pendingConfig.Submode = submode.ToString();
            }
            else if (_pendingConfig.ChatUIStyle == ChatUIStyle.AnalisadorRelatorios)
            {
                _pendingConfig.Submode = ChatUIHelperAnalisadorRelatorios.SubmodeFromInt(submode);
            }
            else
            {
                _pendingConfig.Submode = submode.ToString();
            }

            if (_config != null)
            {
                _config.Submode = _pendingConfig.Submode;
            }
        }

        /// <summary>
        /// Caches title and content so a Formulas helper created later gets them in
        /// InitializeChatUIHelper; a current Formulas helper gets them now.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void SetFormulaContext(string titulo, string conteudo)
        {
            try
            {
                _cachedFormulaTitulo = titulo;
                _cachedFormulaConteudo = conteudo;
                if (_chatUIHelper is ChatUIHelperFormulas f)
                {
                    f.SetEditContext(titulo, conteudo);
                }
            }
            catch (Exception ex)
            {
                ChatUIHelper.RecordSuppressedUiException(ex);
            }
        }

        /// <summary>
        /// Null becomes empty, and the value is mirrored to the active config so the next session
        /// creation uses it.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void SetCustomerId(string customerId)
        {
            EnsurePendingConfig();
            _pendingConfig.CustomerId = customerId ?? string.Empty;
            if (_config != null)
            {
                _config.CustomerId = _pendingConfig.CustomerId;
            }
        }

        /// <summary>
        /// Staged only: the active config gets the token at SetConfig, which also decides whether
        /// the socket is used.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void SetOnvioToken(string token)
        {
            EnsurePendingConfig();
            _pendingConfig.OnvioToken = token?.Trim();
        }

        /// <summary>
        /// A blank name becomes Usuário.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void SetUser(string user)
        {
            EnsurePendingConfig();
            string trimmed = user?.Trim() ?? string.Empty;
            _pendingConfig.User = string.IsNullOrEmpty(trimmed) ? "Usuário" : trimmed;
            if (_config != null)
            {
                _config.User = _pendingConfig.User;
            }
        }

        /// <summary>
        /// Port text that is blank or not a number leaves 0; for example " 8080 " gives 8080 and
        /// "abc" gives 0. Values are mirrored to the active config, and providers built earlier are
        /// not rebuilt here.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void SetProxyUrl(bool useProxy, string host, string port, string user, string password)
        {
            EnsurePendingConfig();
            int parsedPort = 0;
            if (!string.IsNullOrWhiteSpace(port))
            {
                int.TryParse(port.Trim(), out parsedPort);
            }
            _pendingConfig.UseProxy = useProxy;
            _pendingConfig.ProxyHost = host?.Trim();
            _pendingConfig.ProxyPort = parsedPort;
            _pendingConfig.ProxyUser = user;
            _pendingConfig.ProxyPassword = password;
            if (_config != null)
            {
                _config.UseProxy = useProxy;
                _config.ProxyHost = _pendingConfig.ProxyHost;
                _config.ProxyPort = parsedPort;
                _config.ProxyUser = user;
                _config.ProxyPassword = password;
            }
        }
    }
}
