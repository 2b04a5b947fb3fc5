/*
 * Builds the control and wires its chat machinery: the helper subclass chosen by ChatUIStyle, the
 * HTTP chat provider, the optional socket provider and the attachment handler, which reaches back
 * into this control through the IChatAttachmentContext members here. SetConfig replaces the active
 * config with a clone and rebuilds these in order. The page is produced as HTML text; once it has
 * loaded, handlers are attached and a 100 ms timer polls the hidden fields the page writes to ask
 * for actions. Sends from the input go through SendButton_Click, which tries the rubrica and
 * dashboard hooks before the normal send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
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
        /// Holds the streaming id and the text accumulated for the reply being drawn; the socket,
        /// HTTP and message paths all read and write it.
        /// </summary>
        private readonly ChatStreamingState _streamingState = new ChatStreamingState();
        /// <summary>
        /// Last value read from hiddenTransferirDados. It is reset to empty after each transfer, so
        /// the same text sent twice in a row is transferred twice.
        /// </summary>
        private string _lastTransferirDadosValue = string.Empty;
        private List<string> _sessionFileUrls = new List<string>(); // Lista de todos os fileUrls da sessão
        /// <summary>
        /// Last status given to SetConnectionStatusIndicator; DocumentCompleted reapplies it to
        /// each newly loaded page.
        /// </summary>
        private string _connectionStatusState = "disconnected";
        /// <summary>
        /// Guards the multi-file fields (total, queue, sent count and waiting flag) shared by
        /// StartAutoAttachMultiFileFlow, AddAutoAttachMultiFileResult,
        /// ProcessNotifyValidationResult and CancelAutoAttachMultiFileFlow.
        /// </summary>
        private readonly object _autoAttachMultiFileLock = new object();
        /// <summary>
        /// Kept so that an analytics host created later receives the reason set earlier through
        /// SetPublishBlockedReason.
        /// </summary>
        private string _publishBlockedReason = "";
        /// <summary>
        /// Request ids whose remaining socket events are dropped. Ids are compared ignoring case,
        /// and the code adding to the set empties it past 100 entries.
        /// </summary>
        private readonly HashSet<string> _cancelledRequestIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Request ids seen on the socket that have had no final event yet; CancelCurrentResponse
        /// only moves an id to the cancelled set when it is found here.
        /// </summary>
        private readonly HashSet<string> _activeRequestIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// In the designer only the components are built. At run time both configs start empty, the
        /// helper and providers are created, and the page load starts; SetConfig later rebuilds
        /// them from the staged config.
        /// </summary>
        public AIController()
        {
            InitializeComponent();

            if (IsInDesignMode())
            {
                return;
            }

            _config = new AIChatConfig();
            _pendingConfig = new AIChatConfig();
            InitializeChatUIHelper();
            InitializeChatProvider();
            LoadChatPage();
        }

        private bool IsInDesignMode()
        {
            // DesignMode is not yet set while a constructor runs, so the LicenseManager usage mode
            // and the host process name are also checked; a process name containing either listed
            // name counts as the designer.
            if (DesignMode || System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
            {
                return true;
            }

            try
            {
                if (System.Diagnostics.Process.GetCurrentProcess().ProcessName.Contains("devenv") ||
                    System.Diagnostics.Process.GetCurrentProcess().ProcessName.Contains("XDesProc"))
                {
                    return true;
                }
            }
            catch
            {
            }

            // Reaching here, including after a failure to read the process name, means the control
            // is running for real.
            return false;
        }

        /// <summary>
        /// The COM setters write to _pendingConfig before any config is applied; creating it lazily
        /// lets each setter assume it is non-null.
        /// </summary>
        private void EnsurePendingConfig()
        {
            if (_pendingConfig == null)
            {
                _pendingConfig = new AIChatConfig();
            }
        }

        private bool IsWebBrowserDocumentAvailable()
        {
            // True only when both the document and its body exist.
            return webBrowser1?.Document != null && webBrowser1.Document.Body != null;
        }

        /// <summary>
        /// Overwrites the active config's subtitle, placeholder and second welcome line with the
        /// new style's defaults, then switches the style; title and icon are left as they were.
        /// </summary>
        private void UpdateConfigPersonalization(ChatUIStyle style)
        {
            if (_config == null)
            {
                return;
            }

            if (_config.Personalization == null)
            {
                _config.Personalization = new ChatPersonalization();
            }

            _config.Personalization.Subtitle = ChatPersonalization.GetSubtitleForStyle(style);
            _config.Personalization.Placeholder = ChatPersonalization.GetPlaceholderForStyle(style);
            _config.Personalization.WelcomeLine2 = ChatPersonalization.GetWelcomeLine2ForStyle(style);
            _config.ChatUIStyle = style;
        }

        /// <summary>
        /// Unlike InvokeOnUI, this has no disposal check and marshals through the control rather
        /// than the browser; Invoke blocks until the action has run.
        /// </summary>
        private void InvokeOnUIThread(Action action)
        {
            if (InvokeRequired)
            {
                Invoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Lookup order is the active config, then the pending config, then the default, with empty
        /// strings falling through. Example: a Placeholder that is empty in _config but set in
        /// _pendingConfig returns the pending value.
        /// </summary>
        private string GetPersonalizationValue(Func<ChatPersonalization, string> getter, string defaultValue = "")
        {
            if (_config?.Personalization != null)
            {
                var configValue = getter(_config.Personalization);
                if (!string.IsNullOrEmpty(configValue))
                {
                    return configValue;
                }
            }

            if (_pendingConfig?.Personalization != null)
            {
                var pendingValue = getter(_pendingConfig.Personalization);
                if (!string.IsNullOrEmpty(pendingValue))
                {
                    return pendingValue;
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Disposal checks used before running page scripts; the next method also requires a loaded
        /// document body.
        /// </summary>
        private bool IsControlAvailable()
        {
            return !IsDisposed && !Disposing && webBrowser1 != null && !webBrowser1.IsDisposed;
        }

        private bool IsControlAndDocumentAvailable()
        {
            return IsControlAvailable() && IsWebBrowserDocumentAvailable();
        }

        /// <summary>
        /// Replaces the helper with a new instance of the subclass for the current style, so state
        /// held by the old one, such as the pending-cadastro flag, is discarded. Values the host
        /// sent before this helper existed are restored: the system module and, for Formulas, the
        /// cached edit context.
        /// </summary>
        private void InitializeChatUIHelper()
        {
            // Without a config only the base helper is made; the style switch, the pending
            // placeholders and the attachment wiring below are skipped.
            if (_config == null)
            {
                _chatUIHelper = new ChatUIHelper();
                ReplayCachedSystemModule();
                return;
            }

            EnsurePendingConfig();

            switch (_config.ChatUIStyle)
            {
                case ChatUIStyle.Rubricas:
                    _chatUIHelper = new ChatUIHelperRubricas();
                    break;
                case ChatUIStyle.Formulas:
                    _chatUIHelper = new ChatUIHelperFormulas();
                    // Reaplica o contexto de edição (título + conteúdo) que a janela
                    // externa já mandou via SetFormulaContext.
                    if (!string.IsNullOrEmpty(_cachedFormulaTitulo) && !string.IsNullOrEmpty(_cachedFormulaConteudo))
                    {
                        ((ChatUIHelperFormulas)_chatUIHelper).SetEditContext(_cachedFormulaTitulo, _cachedFormulaConteudo);
                    }
                    break;
                case ChatUIStyle.Consultorias:
                    _chatUIHelper = new ChatUIHelperConsultorias();
                    break;
                case ChatUIStyle.AnalisadorRelatorios:
                    _chatUIHelper = new ChatUIHelperAnalisadorRelatorios();
                    break;
                case ChatUIStyle.PlanejadorTributario:
                    _chatUIHelper = new ChatUIHelperPlanejadorTributario();
                    break;
                case ChatUIStyle.DemonstrativoINSSEsocial:
                    _chatUIHelper = new ChatUIHelperDemonstrativoINSSEsocial();
                    break;
                case ChatUIStyle.VinculoContas:
                    _chatUIHelper = new ChatUIHelperVinculoContas();
                    break;
                case ChatUIStyle.Orquestrador:
                    _chatUIHelper = new ChatUIHelperOrquestrador();
                    break;
                // Padrao and any style not listed, Dashboard included, use the base helper.
                case ChatUIStyle.Padrao:
                default:
                    _chatUIHelper = new ChatUIHelper();
                    break;
            }

            ReplayCachedSystemModule();
            // The texts come from the pending style, which SetMode and SetChatUIStyle set before
            // the active config catches up.
            ApplyPlaceholderForStyle(_pendingConfig.ChatUIStyle);

            // The attachment handler needs the provider, so it is built here only when a provider
            // exists and no handler was built yet. The sender reads the socket provider, config
            // and session id through delegates, so it sees later replacements of those fields.
            if (_chatProvider != null && _attachmentHandler == null)
            {
                if (_autoAttachSender == null)
                {
                    _autoAttachSender = new AutoAttach.AutoAttachSender(
                        _chatProvider,
                        () => _webSocketProvider,
                        () => _config,
                        () => _currentSessionId);
                }

                _attachmentHandler = new ChatAttachmentHandler(this, _chatProvider);
            }
        }

        // O modulo da tela pode chegar antes de a helper do modo existir; o
        // valor guardado é reaplicado aqui assim que ela nasce.
        private void ReplayCachedSystemModule()
        {
            if (_cachedSystemModule.HasValue)
            {
                _chatUIHelper?.SetSystemModule(_cachedSystemModule.Value);
            }
        }

        /// <summary>
        /// Explicit IChatAttachmentContext members are reachable only through the interface. Each
        /// one forwards to a field or a private method of this control.
        /// </summary>
        AIChatConfig IChatAttachmentContext.Config { get { return _config; } }
        string IChatAttachmentContext.SessionId { get { return _currentSessionId; } set { _currentSessionId = value; } }
        WebBrowser IChatAttachmentContext.WebBrowser { get { return webBrowser1; } }
        ChatUIHelper IChatAttachmentContext.ChatUIHelper { get { return _chatUIHelper; } }
        AutoAttach.IAutoAttachSender IChatAttachmentContext.AutoAttachSender { get { return _autoAttachSender; } }
        bool IChatAttachmentContext.IsDisposed { get { return IsDisposed; } }

        AnalyticsPbHost IChatAttachmentContext.AnalyticsPbHost { get { return _analyticsPbHost; } }
        void IChatAttachmentContext.InvokeOnUI(Action action) { InvokeOnUI(action); }
        void IChatAttachmentContext.UpdateButtonState() { UpdateButtonState(); }
        void IChatAttachmentContext.SendInitialMessageSilently(string message, string fileUrl) { SendInitialMessageSilently(message, fileUrl); }
        void IChatAttachmentContext.SendInitialMessageSilently(string message, string[] fileUrls) { SendInitialMessageSilently(message, fileUrls); }

        void IChatAttachmentContext.SetLastUploadedFileUrl(string url) { _lastUploadedFileUrl = url; }

        /// <summary>
        /// Replaces rather than appends; null or an empty array leaves the list empty, and sends
        /// then fall back to _lastUploadedFileUrl.
        /// </summary>
        void IChatAttachmentContext.SetSessionFileUrls(string[] urls)
        {
            _sessionFileUrls.Clear();
            if (urls != null && urls.Length > 0)
            {
                _sessionFileUrls.AddRange(urls);
            }
        }

        /// <summary>
        /// Written to both configs so the path also survives SetConfig cloning the pending config;
        /// null becomes an empty string.
        /// </summary>
        void IChatAttachmentContext.SetAttachFilePath(string path)
        {
            EnsurePendingConfig();
            var trimmed = path?.Trim() ?? string.Empty;
            _pendingConfig.AutoAttachFilePath = trimmed;
            if (_config != null)
            {
                _config.AutoAttachFilePath = trimmed;
            }
        }

        void IChatAttachmentContext.ClearAutoAttachPath()
        {
            if (_config != null)
            {
                _config.AutoAttachFilePath = null;
            }
            if (_pendingConfig != null)
            {
                _pendingConfig.AutoAttachFilePath = null;
            }
        }

        /// <summary>
        /// Starts a flow expecting totalCount acknowledgements and discards any queue left from a
        /// previous flow.
        /// </summary>
        void IChatAttachmentContext.StartAutoAttachMultiFileFlow(int totalCount)
        {
            lock (_autoAttachMultiFileLock)
            {
                _autoAttachMultiFileTotal = totalCount;
                _autoAttachMultiFileResultQueue = new Queue<string>();
                _autoAttachMultiFileSentCount = 0;
                _autoAttachMultiFileWaitingForAck = false;
            }
        }

        void IChatAttachmentContext.NotifyValidationResult(string json) { NotifyValidationResult(json); }

        /// <summary>
        /// Queues one file's result; a null result is queued as an empty JSON object. Results go to
        /// the host one at a time: the head is dequeued and raised as OnValidateContent only when
        /// no earlier result awaits its acknowledgement, and the rest wait for
        /// ProcessNotifyValidationResult. With no flow started, the result is dropped.
        /// </summary>
        void IChatAttachmentContext.AddAutoAttachMultiFileResult(int index, string json)
        {
            string toSend = null;
            lock (_autoAttachMultiFileLock)
            {
                if (_autoAttachMultiFileResultQueue == null)
                {
                    return;
                }

                _autoAttachMultiFileResultQueue.Enqueue(json ?? "{}");

                if (!_autoAttachMultiFileWaitingForAck && _autoAttachMultiFileResultQueue.Count > 0)
                {
                    toSend = _autoAttachMultiFileResultQueue.Dequeue();
                    _autoAttachMultiFileWaitingForAck = true;
                }
            }

            // The event is raised outside the lock and on the UI thread; a flow cancelled before
            // the queued call runs turns it into a no-op.
            if (toSend != null)
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed || Disposing || _autoAttachMultiFileResultQueue == null)
                    {
                        return;
                    }
                    ChatComEventInvoker.InvokeSafelyWithCatch(OnValidateContent, toSend, nameof(OnValidateContent), "auto-attach multi arquivo");
                }));
            }
        }

        /// <summary>
        /// The session id is recorded even when the socket is down, so later sends use it; the
        /// subscription only happens over a live connection.
        /// </summary>
        async Task IChatAttachmentContext.EnsureWebSocketSubscribedToSessionAsync(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return;
            }

            _currentSessionId = sessionId;

            if (_webSocketProvider != null && _webSocketProvider.IsConnected)
            {
                await _webSocketProvider.SubscribeSessionAsync(sessionId);
            }
        }

        /// <summary>
        /// Without a sender, the wait ends at once with a null result.
        /// </summary>
        Task<FileScanResultEventArgs> IChatAttachmentContext.WaitForFileScanAsync(string fileId, int timeoutMs)
        {
            return _autoAttachSender != null
                ? _autoAttachSender.WaitForFileScanAsync(fileId, timeoutMs)
                : Task.FromResult<FileScanResultEventArgs>(null);
        }

        /// <summary>
        /// Returns null when no instantiator exists; otherwise the instantiator builds a sender for
        /// that session, paired with a disposable.
        /// </summary>
        async Task<Tuple<AutoAttach.IAutoAttachSender, IDisposable>> IChatAttachmentContext.CreateDedicatedWebSocketSenderForSessionAsync(string sessionId)
        {
            if (_webSocketProviderInstantiator == null)
            {
                return null;
            }

            return await _webSocketProviderInstantiator.CreateForSessionAsync(sessionId);
        }

        /// <summary>
        /// Returns the flow to idle. With the queue null, AddAutoAttachMultiFileResult drops new
        /// results and a send already queued through BeginInvoke is skipped.
        /// </summary>
        private void CancelAutoAttachMultiFileFlow()
        {
            lock (_autoAttachMultiFileLock)
            {
                _autoAttachMultiFileTotal = 0;
                _autoAttachMultiFileResultQueue = null;
                _autoAttachMultiFileSentCount = 0;
                _autoAttachMultiFileWaitingForAck = false;
            }
        }

        /// <summary>
        /// Sets the staged texts to the defaults of the style. _pendingConfig must already exist;
        /// InitializeChatUIHelper, SetChatUIStyle and SetMode call EnsurePendingConfig first.
        /// </summary>
        private void ApplyPlaceholderForStyle(ChatUIStyle style)
        {
            if (_pendingConfig.Personalization == null)
            {
                _pendingConfig.Personalization = new ChatPersonalization();
            }

            _pendingConfig.Personalization.Placeholder = ChatPersonalization.GetPlaceholderForStyle(style);
            _pendingConfig.Personalization.Subtitle = ChatPersonalization.GetSubtitleForStyle(style);
            _pendingConfig.Personalization.WelcomeLine2 = ChatPersonalization.GetWelcomeLine2ForStyle(style);
        }

        /// <summary>
        /// Copies the config and rebuilds the helper, the providers and the page (only when
        /// personalization or the analytics host is involved). The order matters: the helper needs
        /// _config, the provider after it needs the helper, and the analytics start needs the provider.
        /// </summary>
        public void SetConfig(AIChatConfig config)
        {
            if (config == null)
            {
                return;
            }

            // Measured on the incoming and the current config before the clone, so gaining or
            // losing a title, icon or subtitle in either direction triggers a page reload below.
            bool newHasPersonalization = config.Personalization != null &&
                (!string.IsNullOrEmpty(config.Personalization.Title) ||
                 !string.IsNullOrEmpty(config.Personalization.IconSvg) ||
                 !string.IsNullOrEmpty(config.Personalization.Subtitle));
            bool currentHasPersonalization = _config?.Personalization != null &&
                (!string.IsNullOrEmpty(_config.Personalization.Title) ||
                 !string.IsNullOrEmpty(_config.Personalization.IconSvg) ||
                 !string.IsNullOrEmpty(_config.Personalization.Subtitle));

            // A clone, so later writes to the object passed in, such as _pendingConfig from
            // InitializeConetion, do not alter the active config.
            _config = config.Clone();

            // With a token and a style that uses the socket, the input stays locked until
            // EnsureSessionWithDefaultsAsync ends its attempt; UpdateButtonState and
            // TryEnableChatInput return early while this flag is set. The style tests match those
            // in InitializeChatProvider.
            if (!string.IsNullOrWhiteSpace(_config.OnvioToken) &&
                !ChatPersonalization.IsStyleWithAnexarQuestionarResponderAutomatico(_config.ChatUIStyle) &&
                !ChatPersonalization.IsStyleWithAnalyticsPbHost(_config.ChatUIStyle) &&
                !ChatPersonalization.IsStyleComVinculoHeadless(_config.ChatUIStyle))
            {
                _waitingWebSocketConnection = true;
            }

            InitializeChatUIHelper();
            InitializeChatProvider();

            bool analyticsHost = ChatPersonalization.IsStyleWithAnalyticsPbHost(_config.ChatUIStyle);
            // Other config changes keep the current page, and only the button state is refreshed.
            if (newHasPersonalization || currentHasPersonalization || analyticsHost)
            {
                InvokeOnUIThread(() => LoadChatPage());
            }

            UpdateButtonState();
        }

        /// <summary>
        /// A new HTTP provider and instantiator are created on each call, but the socket provider
        /// is created once and kept across later calls. It is only made when a token exists and the
        /// style uses neither the explicit attach flow, the analytics host nor headless vinculo.
        /// </summary>
        private void InitializeChatProvider()
        {
            var apiBaseUrl = _config?.ApiBaseUrl ?? AIChatConfig.DefaultApiBaseUrl;
            _chatProvider = new ChatProvider(apiBaseUrl, _config);
            _webSocketProviderInstantiator = new AutoAttach.WebSocketProviderInstantiator(_chatProvider, _config);

            var style = _config?.ChatUIStyle ?? ChatUIStyle.Padrao;
            bool explicitAttachFlow = ChatPersonalization.IsStyleWithAnexarQuestionarResponderAutomatico(style);
            bool analyticsHost = ChatPersonalization.IsStyleWithAnalyticsPbHost(style);
            bool headlessVinculo = ChatPersonalization.IsStyleComVinculoHeadless(style);

            if (_webSocketProvider == null)
            {
                if (!string.IsNullOrWhiteSpace(_config?.OnvioToken) && !explicitAttachFlow && !analyticsHost && !headlessVinculo)
                {
                    var webSocketUrl = WebSocketProvider.DeriveWebSocketUrl(apiBaseUrl);
                    _webSocketProvider = new WebSocketProvider(webSocketUrl, _config);
                    _webSocketProvider.AgentResponseReceived += HandleWebSocketAgentResponse;
                    _webSocketProvider.ConnectionStateChanged += OnWebSocketConnectionStateChanged;
                    _webSocketProvider.ErrorOccurred += OnWebSocketError;
                    // File scan results arriving on the socket go to the auto-attach sender, the
                    // same object that WaitForFileScanAsync waits on.
                    _webSocketProvider.FileScanResultReceived += (s, e) => _autoAttachSender?.NotifyFileScanResult(e);
                }
            }

            if (_chatUIHelper != null)
            {
                if (_autoAttachSender == null)
                {
                    _autoAttachSender = new AutoAttach.AutoAttachSender(
                        _chatProvider,
                        () => _webSocketProvider,
                        () => _config,
                        () => _currentSessionId);
                }

                // The attachment handler is rebuilt on every call so that it holds the new
                // provider.
                _attachmentHandler = new ChatAttachmentHandler(this, _chatProvider);
            }
        }

        /// <summary>
        /// Analytics styles show the host panel instead. Otherwise the browser is shown, its
        /// handlers are re-attached, and the page built from the executing assembly is checked and
        /// loaded through DocumentText. Navigation completes later, so the rest of the setup
        /// happens in WebBrowser1_DocumentCompleted.
        /// </summary>
        private void LoadChatPage()
        {
            if (ChatPersonalization.IsStyleWithAnalyticsPbHost(_config?.ChatUIStyle ?? ChatUIStyle.Padrao))
            {
                LoadAnalyticsPbHost();
                return;
            }

            try
            {
                if (analyticsHostPanel != null)
                {
                    analyticsHostPanel.Visible = false;
                }
                if (webBrowser1 != null)
                {
                    webBrowser1.Visible = true;
                }

                // Removing before adding keeps a single subscription however many times the page
                // reloads.
                webBrowser1.DocumentCompleted -= WebBrowser1_DocumentCompleted;
                webBrowser1.DocumentCompleted += WebBrowser1_DocumentCompleted;
                webBrowser1.Navigating -= WebBrowser1_ColetaNavigating;
                webBrowser1.Navigating += WebBrowser1_ColetaNavigating;
                webBrowser1.ScriptErrorsSuppressed = true;
                webBrowser1.IsWebBrowserContextMenuEnabled = true;
                // Exposes this control's public ComVisible methods to the page script as
                // window.external.
                webBrowser1.ObjectForScripting = this;
                webBrowser1.ScrollBarsEnabled = false;

                var html = ChatPageBuilder.Build(Assembly.GetExecutingAssembly(), _config);
                // A built page missing the style block, the header class or the script block is
                // replaced by the error page below.
                if (!html.Contains("<style>") || !html.Contains(".tria-header"))
                {
                    throw new Exception("CSS não foi inserido corretamente no HTML");
                }
                if (!html.Contains("<script>"))
                {
                    throw new Exception("JavaScript não foi inserido corretamente no HTML");
                }
                // The compatibility meta tag is added when absent, asking the embedded browser for
                // its newest document mode.
                if (!html.Contains("X-UA-Compatible"))
                {
                    html = html.Replace("<head>", "<head>\n<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">");
                }

                // Cleared so AttachNativeEventHandlers binds to the elements of the new page.
                _nativeEventHandlersAttached = false;
                webBrowser1.DocumentText = html;
            }
            catch (Exception ex)
            {
                // The error page lists the assembly's resource names and the stack trace, and the
                // host is told through the delayed OnChatLoadError.
                var resourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();
                var resourceList = string.Join("<br>", resourceNames);
                var errorHtml = "<html><body style='font-family: Arial; padding: 20px;'>\r\n" +
                    "                    <h1>Erro ao carregar chat</h1>\r\n" +
                    "                    <p style='color: red;'><strong>" + ex.Message + "</strong></p>\r\n" +
                    "                    <h2>Recursos disponíveis na assembly:</h2>\r\n" +
                    "                    <div style='background: #f5f5f5; padding: 10px; overflow: auto; max-height: 300px;'>\r\n" +
                    "                        " + resourceList + "\r\n" +
                    "                    </div>\r\n" +
                    "                    <h2>Stack Trace:</h2>\r\n" +
                    "                    <pre style='background: #f5f5f5; padding: 10px; overflow: auto;'>" + ex.StackTrace + "</pre>\r\n" +
                    "                    </body></html>";
                webBrowser1.DocumentText = errorHtml;
                TriggerChatLoadError("Erro ao carregar chat: " + ex.Message);
            }
        }

        /// <summary>
        /// Token source for the analytics host: it reuses the provider's token, authenticates only
        /// when none is held, and returns empty rather than null.
        /// </summary>
        private async Task<string> ObterPartnerTokenAsync()
        {
            if (_chatProvider == null)
            {
                return string.Empty;
            }

            var token = _chatProvider.JwtToken;
            if (string.IsNullOrWhiteSpace(token))
            {
                token = await _chatProvider.AuthenticateAsync(_config?.OnvioToken, "dominioai").ConfigureAwait(false);
            }
            return token ?? string.Empty;
        }

        /// <summary>
        /// Creates the analytics host once and starts it on every call with the config, a token
        /// getter and a customer-id getter that prefers the active config. Publish state set before
        /// the host existed is passed on when it is created.
        /// </summary>
        private void LoadAnalyticsPbHost()
        {
            try
            {
                if (webBrowser1 != null)
                {
                    webBrowser1.Visible = false;
                }

                if (_analyticsPbHost == null)
                {
                    _analyticsPbHost = new AnalyticsPbHost(analyticsHostPanel);
                    _analyticsPbHost.EscapePressed += AnalyticsPbHost_EscapePressed;
                    _analyticsPbHost.PublicacaoSolicitada += AnalyticsPbHost_PublicacaoSolicitada;
                    _analyticsPbHost.MaximizarSolicitado += AnalyticsPbHost_MaximizarSolicitado;
                    _analyticsPbHost.SetPublicacaoHabilitada(_publishEnabled);
                    _analyticsPbHost.SetPublicacaoMotivoBloqueio(_publishBlockedReason);
                }

                _analyticsPbHost.Start(null, null, _config,
                    ObterPartnerTokenAsync,
                    () => string.IsNullOrWhiteSpace(_config?.CustomerId)
                        ? _pendingConfig?.CustomerId
                        : _config.CustomerId);
            }
            catch (Exception ex)
            {
                // A friendly message from the host wins; otherwise the text names the mode and
                // carries the exception message.
                var modeName = ChatPersonalization.GetAnalyticsPbModeDisplayName(_config?.ChatUIStyle ?? ChatUIStyle.AnalisadorRelatorios);
                var friendlyMessage = AnalyticsPbHost.MensagemAmigavelDoArranque(ex);
                TriggerChatLoadError(friendlyMessage ?? "Erro ao carregar o " + modeName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on each load of the page. In order, it rebinds scripting, locks the input while a
        /// token-based connection is pending, restores the texts and the connection pill, attaches
        /// native handlers, sets buttons, subtitle and height, and switches on the golden
        /// collection.
        /// </summary>
        private void WebBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            try
            {
                ColetaGoldenLog.Registrar("DocumentCompleted: chegou");
                if (webBrowser1.Document != null && webBrowser1.Document.Body != null)
                {
                    webBrowser1.ObjectForScripting = this;
                    // Blocks the UI thread for 300 ms before the page is touched.
                    Thread.Sleep(300);

                    if (!string.IsNullOrWhiteSpace(_config?.OnvioToken))
                    {
                        DisableChatInput();
                    }

                    PopulateDefaultTexts();
                    // A socket that connected before the page finished loading gets its state
                    // shown now.
                    if (_webSocketProvider != null && _webSocketProvider.IsConnected)
                    {
                        _connectionStatusState = "connected";
                    }
                    SetConnectionStatusIndicator(_connectionStatusState);
                    ApplyConnectionStatusVisibility();
                    AttachNativeEventHandlers();
                    InitializeChatUI();
                    UpdateSubtitleInBrowser();
                    AdjustMessagesAreaHeight();
                    AtivarColetaGoldenNaPagina();

                    // Each load replaces the resize timer; the Resize handlers below are added on
                    // the first load only.
                    if (_resizeTimer != null)
                    {
                        _resizeTimer.Stop();
                        _resizeTimer.Dispose();
                    }
                    _resizeTimer = new System.Windows.Forms.Timer();
                    // Every 500 ms the messages area height is recomputed; once the control or the
                    // document is gone, the timer stops itself.
                    _resizeTimer.Interval = 500;
                    _resizeTimer.Tick += (s, args) =>
                    {
                        if (!IsDisposed && !Disposing && webBrowser1 != null && !webBrowser1.IsDisposed && webBrowser1.Document != null)
                        {
                            AdjustMessagesAreaHeight();
                            return;
                        }
                        _resizeTimer?.Stop();
                    };
                    _resizeTimer.Start();

                    if (!_resizeHandlersAdded)
                    {
                        _resizeHandlersAdded = true;
                        webBrowser1.Resize += (s, args) =>
                        {
                            if (!IsDisposed && !Disposing && webBrowser1 != null && !webBrowser1.IsDisposed)
                            {
                                // Both resize handlers block the UI thread briefly, 100 ms for the
                                // browser and 50 ms for the control, before adjusting the height.
                                Thread.Sleep(100);
                                AdjustMessagesAreaHeight();
                            }
                        };
                        Resize += (s, args) =>
                        {
                            if (!IsDisposed && !Disposing && webBrowser1 != null && !webBrowser1.IsDisposed)
                            {
                                Thread.Sleep(50);
                                AdjustMessagesAreaHeight();
                            }
                        };
                    }

                    // Starts the connection once per control, and only when the parent form's
                    // title contains the text checked here.
                    if (!_autoInitializeConetionCalled)
                    {
                        var form = FindForm();
                        if (form != null &&
                            (form.Text ?? string.Empty).IndexOf("Controle de Usuário", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            _autoInitializeConetionCalled = true;
                            InitializeConetion();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TriggerChatLoadError("Erro ao completar carregamento do documento: " + ex.Message);
            }
        }

        /// <summary>
        /// Without an attachment handler, attach is enabled only in Formulas style; the script is
        /// also told whether Rubricas behavior applies.
        /// </summary>
        private string GetConfigureChatInputScript()
        {
            bool attachDisabled = _attachmentHandler != null
                ? _attachmentHandler.IsAttachDisabledForCurrentMode()
                : _config == null || _config.ChatUIStyle != ChatUIStyle.Formulas;
            return ChatInputScripts.GetConfigureChatInputScript(_config?.ChatUIStyle == ChatUIStyle.Rubricas, !attachDisabled, null, null);
        }

        private void UpdateSubtitleInBrowser()
        {
            if (!IsWebBrowserDocumentAvailable())
            {
                return;
            }

            var subtitle = GetPersonalizationValue(p => p.Subtitle, string.Empty);
            ChatUIHelper.UpdateSubtitleInBrowser(webBrowser1, subtitle);
        }

        private void UpdatePlaceholderInBrowser()
        {
            if (!IsWebBrowserDocumentAvailable())
            {
                return;
            }

            var placeholder = GetPersonalizationValue(p => p.Placeholder, "Pergunte ao Assistente Domínio IA");
            ChatUIHelper.UpdatePlaceholderInBrowser(webBrowser1, placeholder);
        }

        /// <summary>
        /// Binds the send and attach buttons to native click handlers once per page load;
        /// LoadChatPage resets the flag. The input configuration script runs only when the input
        /// exists, and the hidden-field poll starts after a successful bind.
        /// </summary>
        private void AttachNativeEventHandlers()
        {
            if (_nativeEventHandlersAttached)
            {
                return;
            }

            try
            {
                var sendButton = webBrowser1.Document.GetElementById("sendButton");
                var chatInput = webBrowser1.Document.GetElementById("chatInput");
                if (sendButton != null)
                {
                    sendButton.AttachEventHandler("onclick", SendButton_Click);
                }

                var attachButton = webBrowser1.Document.GetElementById("attachButton");
                if (attachButton != null)
                {
                    attachButton.AttachEventHandler("onclick", AttachButton_Click);
                }

                if (chatInput != null)
                {
                    var script = GetConfigureChatInputScript();
                    webBrowser1.Document.InvokeScript("eval", new object[] { script });
                }

                _nativeEventHandlersAttached = true;
                StartHiddenFieldsTimer();
            }
            catch (Exception ex)
            {
                // A failure leaves the flag false, so the next DocumentCompleted tries again; it
                // is also shown in the chat and reported as a load error.
                _chatUIHelper.ShowError(webBrowser1, "Erro ao anexar eventos: " + ex.Message);
                TriggerChatLoadError("Erro ao anexar eventos: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces any earlier poll timer. The page talks to the control by writing hidden inputs,
        /// which are read every 100 ms.
        /// </summary>
        private void StartHiddenFieldsTimer()
        {
            try
            {
                if (_checkHiddenFieldsTimer != null)
                {
                    _checkHiddenFieldsTimer.Stop();
                    _checkHiddenFieldsTimer.Dispose();
                }

                _checkHiddenFieldsTimer = new System.Windows.Forms.Timer();
                _checkHiddenFieldsTimer.Interval = 100;
                _checkHiddenFieldsTimer.Tick += CheckHiddenFieldsTimer_Tick;
                _checkHiddenFieldsTimer.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each tick reads the hidden fields and runs at most one action. Action fields are cleared
        /// before their handler runs, so an action that fails is not repeated on the next tick. The
        /// transfer field is compared with _lastTransferirDadosValue and cleared after
        /// TransferirDados returns.
        /// </summary>
        private void CheckHiddenFieldsTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (webBrowser1 == null || webBrowser1.IsDisposed || webBrowser1.Document == null)
                {
                    _checkHiddenFieldsTimer?.Stop();
                    return;
                }

                var transferirField = webBrowser1.Document.GetElementById("hiddenTransferirDados");
                if (transferirField != null)
                {
                    var value = transferirField.GetAttribute("value") ?? string.Empty;
                    if (!string.IsNullOrEmpty(value) && value != _lastTransferirDadosValue)
                    {
                        _lastTransferirDadosValue = value;
                        TransferirDados(value);
                        transferirField.SetAttribute("value", "");
                        _lastTransferirDadosValue = string.Empty;
                    }
                }

                var actionField = webBrowser1.Document.GetElementById("hiddenAction");
                if (actionField != null)
                {
                    var action = actionField.GetAttribute("value") ?? string.Empty;
                    if (action == "saveReportPdf")
                    {
                        actionField.SetAttribute("value", "");
                        SaveReportPdf();
                    }
                    else if (action == "saveDiagnosticoPdf")
                    {
                        actionField.SetAttribute("value", "");
                        SaveSingleMessagePdf();
                    }
                    else if (action == "retryConnection")
                    {
                        actionField.SetAttribute("value", "");
                        RetryConnectionFromPill();
                    }
                    else if (action == "confirmFormulaSubstitution")
                    {
                        // The formula text comes in a second hidden field, which is read and
                        // cleared before the action field.
                        var contextField = webBrowser1.Document.GetElementById("hiddenFormulaContext");
                        var formula = contextField?.GetAttribute("value") ?? string.Empty;
                        contextField?.SetAttribute("value", "");
                        actionField.SetAttribute("value", "");
                        ConfirmFormulaSubstitution(formula);
                    }
                    else if (action == "confirmRubricaValidate")
                    {
                        // Same context field, carrying the rubrica as base64 this time.
                        var contextField = webBrowser1.Document.GetElementById("hiddenFormulaContext");
                        var rubricaJson = contextField?.GetAttribute("value") ?? string.Empty;
                        contextField?.SetAttribute("value", "");
                        actionField.SetAttribute("value", "");
                        ConfirmRubricaValidate(rubricaJson);
                    }
                    else if (action == "confirmRubricaApply")
                    {
                        actionField.SetAttribute("value", "");
                        ConfirmRubricaApply();
                    }
                    else if (action == "confirmRubricaListSimilar")
                    {
                        actionField.SetAttribute("value", "");
                        ConfirmRubricaListSimilar();
                    }
                }
            }
            catch
            {
            }
        }

        private void AttachButton_Click(object sender, EventArgs e)
        {
            _attachmentHandler?.HandleAttachButtonClick();
        }

        public void AttachFromPath(string filePath)
        {
            _attachmentHandler?.AttachFromPath(filePath);
        }

        /// <summary>
        /// True in AnalisadorRelatorios when the submode is blank or GERAL in any case; every other
        /// style gives false. Example: " geral " trims to a match.
        /// </summary>
        private bool IsRelatorioGeral()
        {
            if (_config?.ChatUIStyle != ChatUIStyle.AnalisadorRelatorios)
            {
                return false;
            }

            var submode = _config.Submode?.Trim();
            return string.IsNullOrEmpty(submode) || string.Equals(submode, "GERAL", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Wraps a single URL in an array; a blank URL becomes null.
        /// </summary>
        private void SendInitialMessageSilently(string message, string fileUrl = null)
        {
            var fileUrls = !string.IsNullOrWhiteSpace(fileUrl) ? new[] { fileUrl } : null;
            SendInitialMessageSilently(message, fileUrls);
        }

        /// <summary>
        /// Sends a message without drawing a user bubble; it is reached through
        /// IChatAttachmentContext. The socket is tried first and connected if needed;
        /// authentication failures show an error; otherwise the HTTP provider is used and its reply
        /// drawn as a finished message. Flows with an initial message use the upload indicator
        /// instead of the typing indicator.
        /// </summary>
        private void SendInitialMessageSilently(string message, string[] fileUrls)
        {
            if (string.IsNullOrWhiteSpace(message) || _chatUIHelper == null)
            {
                return;
            }

            if (!ValidateConfigurationForSending())
            {
                return;
            }

            _lastUserMessageSent = message.Trim();
            bool isPlanejadorFlow = ChatPersonalization.IsStyleWithInitialMessageFlow(_config?.ChatUIStyle ?? ChatUIStyle.Padrao);
            bool wsConnected = _webSocketProvider != null && _webSocketProvider.IsConnected;
            // Read once before the background task. Once MaxWebSocketRetries is reached, the
            // socket is no longer retried and the indicator says Pensando straight away.
            bool wsGaveUp = HasExceededWebSocketRetries;

            if (!isPlanejadorFlow)
            {
                // Example: with the socket down and under the retry limit, the indicator reads
                // Reestabelecendo comunicação until the reconnect attempt ends.
                var indicatorText = wsGaveUp || wsConnected ? "Pensando" : "Reestabelecendo comunicação";
                InvokeOnUI(() => _chatUIHelper.ShowTypingIndicator(webBrowser1, indicatorText));
            }

            if (fileUrls != null && fileUrls.Length == 0)
            {
                fileUrls = null;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    var agentId = _config?.EffectiveAgentId ?? ChatPersonalization.GetAgentIdForStyle(_config.ChatUIStyle);
                    bool authFailed = false;

                    // Connect attempt: authenticate without a token, create a session without one,
                    // then connect. Socket errors fall through to HTTP; HTTP request errors and
                    // any other exception count as an authentication failure.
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
                                var sessionId = await _chatProvider.CreateSessionAsync(_config.CustomerId, agentId);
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
                        catch (System.Net.Http.HttpRequestException)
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
                            if (!isPlanejadorFlow)
                            {
                                _chatUIHelper.HideTypingIndicator(webBrowser1);
                            }
                            if (isPlanejadorFlow)
                            {
                                _chatUIHelper.HideUploadStatusIndicator(webBrowser1);
                            }
                            ShowSendErrorInChat(BuildErrorDetail("Falha na autenticação. Verifique suas credenciais e tente novamente."));
                            UpdateButtonState();
                        });
                        return;
                    }

                    if (_webSocketProvider != null && _webSocketProvider.IsConnected)
                    {
                        if (!isPlanejadorFlow)
                        {
                            InvokeOnUI(() => _chatUIHelper.SetTypingIndicatorText(webBrowser1, "Pensando"));
                        }
                        await _webSocketProvider.SendAgentRequestAsync(_currentSessionId, message, fileUrls, null);
                        return;
                    }

                    if (!isPlanejadorFlow)
                    {
                        InvokeOnUI(() => _chatUIHelper.SetTypingIndicatorText(webBrowser1, "Enviando via canal alternativo"));
                    }

                    // HTTP fallback; a successful reply carrying a session id replaces the current
                    // session.
                    var response = await _chatProvider.SendMessageAsync(message, agentId, null, _config?.CustomerId, _currentSessionId, fileUrls, null);
                    if (response.Success && !string.IsNullOrEmpty(response.SessionId))
                    {
                        _currentSessionId = response.SessionId;
                    }

                    // The server's reply id names the bubble; without one, a new GUID does.
                    _streamingState.CurrentStreamingId = response?.IdMensagem ?? Guid.NewGuid().ToString();

                    InvokeOnUI(() =>
                    {
                        if (isPlanejadorFlow)
                        {
                            _chatUIHelper.HideUploadStatusIndicator(webBrowser1);
                        }

                        if (response != null && response.Success && !string.IsNullOrEmpty(response.Message))
                        {
                            var msg = DataTransformer.DecodeHtmlEntities(response.Message);
                            msg = DataTransformer.CleanUnicodeCharacters(msg);
                            msg = StringUtils.StripTrailingSubstring(msg, _lastUserMessageSent);

                            // A rubrica in the reply is kept by the helper as pending under this
                            // bubble's id, for the card and apply steps.
                            if (_config?.ChatUIStyle == ChatUIStyle.Rubricas && _chatUIHelper.ContentHasRubrica(msg))
                            {
                                var rubricaJson = RubricaResponseParser.ExtractAndBuildNormalizedJson(msg);
                                if (!string.IsNullOrEmpty(rubricaJson))
                                {
                                    _chatUIHelper.SetPendingRubricaFromStreaming(msg, _streamingState.CurrentStreamingId, rubricaJson);
                                }
                            }

                            if (!isPlanejadorFlow)
                            {
                                _chatUIHelper.HideTypingIndicator(webBrowser1);
                            }

                            _chatUIHelper.UpdateStreamingMessage(webBrowser1, _streamingState.CurrentStreamingId, msg, true);
                            SetApiMessageIdOnDom(_streamingState.CurrentStreamingId, response.AgentMessageId);

                            if (_config?.ChatUIStyle == ChatUIStyle.Formulas && ChatStyleFormulas.HasActualFormulaContent(msg))
                            {
                                _lastAssistantMessageHadFormulaWarning = true;
                            }

                            UpdateButtonState();
                            TryEnableChatInput();
                            return;
                        }

                        if (!isPlanejadorFlow)
                        {
                            _chatUIHelper.HideTypingIndicator(webBrowser1);
                        }

                        // An unsuccessful reply shows the server error and closes; a success
                        // without text only refreshes the buttons.
                        if (response != null && !response.Success)
                        {
                            _chatUIHelper.ShowServerErrorAndClose(webBrowser1, null, true);
                        }

                        UpdateButtonState();
                    });
                }
                catch (Exception ex)
                {
                    InvokeOnUI(() =>
                    {
                        if (!isPlanejadorFlow)
                        {
                            _chatUIHelper.HideTypingIndicator(webBrowser1);
                        }
                        if (isPlanejadorFlow)
                        {
                            _chatUIHelper.HideUploadStatusIndicator(webBrowser1);
                        }
                        ShowSendErrorInChat(BuildErrorDetail(ex.Message));
                        UpdateButtonState();
                    });
                }
            });
        }

        /// <summary>
        /// Exports the last report to PDF; only an error that has text is shown.
        /// </summary>
        private void ReportSuggestionPdf_Click(object sender, EventArgs e)
        {
            if (_chatUIHelper == null)
            {
                return;
            }

            var (success, error) = ChatReportPdfExporter.TryExportLastReportToPdf(_chatUIHelper, webBrowser1, Assembly.GetExecutingAssembly());
            if (!success && !string.IsNullOrEmpty(error))
            {
                _chatUIHelper.ShowError(webBrowser1, error);
            }
        }

        /// <summary>
        /// _exportandoPdfBalao blocks a second export while one runs; the finally clears it even
        /// when the exporter throws.
        /// </summary>
        private void SaveSingleMessagePdf()
        {
            if (_chatUIHelper == null || _exportandoPdfBalao)
            {
                return;
            }

            _exportandoPdfBalao = true;
            try
            {
                var (success, error) = ChatReportPdfExporter.TryExportSingleMessageToPdf(_chatUIHelper, webBrowser1, Assembly.GetExecutingAssembly());
                if (!success && !string.IsNullOrEmpty(error))
                {
                    _chatUIHelper.ShowError(webBrowser1, error);
                }
            }
            finally
            {
                _exportandoPdfBalao = false;
            }
        }

        /// <summary>
        /// Recognizes the typed command "salvar conversa" ignoring case, accents and extra spaces.
        /// Example: "  Salvar   Conversa " lowercases and collapses to "salvar conversa" and
        /// matches, while "salvar conversas" does not.
        /// </summary>
        private bool IsSaveReportPdfCommand(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            var normalized = message.Trim().ToLowerInvariant();
            try
            {
                var builder = new StringBuilder(normalized.Length);
                // FormD splits accented letters into a base letter and a combining mark; the marks
                // are dropped and the rest recomposed. If this fails, the lowercased text is kept.
                var decomposed = normalized.Normalize(NormalizationForm.FormD);
                foreach (var ch in decomposed)
                {
                    if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    {
                        builder.Append(ch);
                    }
                }
                normalized = builder.ToString().Normalize(NormalizationForm.FormC);
            }
            catch
            {
            }

            normalized = Regex.Replace(normalized, "\\s+", " ").Trim();
            return string.Equals(normalized, "salvar conversa", StringComparison.Ordinal);
        }

        /// <summary>
        /// Only in Dashboard style. The helper may take the message itself, using the callbacks to
        /// re-enable the chat, validate through the host or send normally; true means the message
        /// was handled.
        /// </summary>
        private bool TryHandleDashboardUserSend(string trimmedMessage, string clearInputScript)
        {
            if (_config?.ChatUIStyle != ChatUIStyle.Dashboard)
            {
                return false;
            }

            Action enableChat = () =>
            {
                try
                {
                    webBrowser1.Document?.InvokeScript("eval", new object[] { ChatInputScripts.GetEnableChatScript() });
                }
                catch
                {
                }
            };

            return _chatUIHelper.TryHandleDashboardUserMessage(webBrowser1, trimmedMessage, clearInputScript, enableChat,
                ValidateContent, SendMessageFromScript);
        }

        /// <summary>
        /// Native click handler of the send button. It reads the input through a script, falling
        /// back to the element's text or value, ignores empty text, the placeholder and the
        /// connecting label, and then tries in order the PDF command, the Rubricas handler and the
        /// Dashboard handler before a normal send.
        /// </summary>
        private void SendButton_Click(object sender, EventArgs e)
        {
            if (_isSendingMessage || _webSocketConnecting)
            {
                return;
            }

            try
            {
                string message = null;
                try
                {
                    message = webBrowser1.Document?.InvokeScript("eval", new object[] { ChatInputScripts.GetGetChatInputValueScript() }) as string ?? "";
                }
                catch
                {
                    message = "";
                }

                if (string.IsNullOrEmpty(message))
                {
                    var chatInput = webBrowser1.Document?.GetElementById("chatInput");
                    if (chatInput != null)
                    {
                        message = (chatInput.InnerText ?? chatInput.GetAttribute("value") ?? "").Trim();
                    }
                }

                var placeholder = GetPersonalizationValue(p => p.Placeholder, "Pergunte ao Assistente Domínio IA");
                // Placeholder text or "Conectando..." in the input means nothing was typed; both
                // are compared ignoring case.
                if (string.IsNullOrWhiteSpace(message) ||
                    string.Equals(message, placeholder, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(message, "Conectando...", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (webBrowser1.Document?.GetElementById("chatInput") == null)
                {
                    return;
                }

                var trimmedMessage = message.Trim();
                if (IsSaveReportPdfCommand(trimmedMessage))
                {
                    try
                    {
                        var clearScript = ChatInputScripts.GetClearInputAndSetPlaceholderScript(placeholder);
                        webBrowser1.Document.InvokeScript("eval", new object[] { clearScript });
                    }
                    catch
                    {
                    }
                    SaveReportPdf();
                    return;
                }

                var clearInputScript = ChatInputScripts.GetClearInputAndSetPlaceholderScript(placeholder);
                // The input is cleared and disabled before the mode handlers run; a handler that
                // takes the message receives the clear script and callbacks to carry on.
                webBrowser1.Document.InvokeScript("eval", new object[] { clearInputScript });
                try
                {
                    webBrowser1.Document.InvokeScript("eval", new object[] { ChatInputScripts.GetSetChatInputEnabledOnlyScript(false) });
                }
                catch
                {
                }

                // Returns 'true' or 'false' as text: true only when the last assistant message has
                // a formula container and a question to continue.
                var lastAssistantHasRubricaQuestScript = "(function(){ var msgs = document.querySelectorAll('.chat-message.assistant'); if (!msgs.length) return 'false'; var mc = msgs[msgs.length-1].querySelector('.message-content'); if (!mc || !mc.innerHTML) return 'false'; var h = mc.innerHTML; var temRubrica = h.indexOf('formula-container') >= 0; var temQuest = h.indexOf('Podemos seguir') >= 0 || h.indexOf('alert-quest') >= 0; return (temRubrica && temQuest) ? 'true' : 'false'; })();";
                // Scans assistant messages from the newest and returns the HTML of the first one
                // containing RUBRICA_BLOCK, or an empty string.
                var lastRubricaBlockHtmlScript = "(function(){ var msgs = document.querySelectorAll('.chat-message.assistant'); if (!msgs.length) return ''; for (var i = msgs.length - 1; i >= 0; i--) { var mc = msgs[i].querySelector('.message-content'); if (mc && mc.innerHTML && mc.innerHTML.indexOf('RUBRICA_BLOCK') >= 0) return mc.innerHTML; } return ''; })();";
                if (_config?.ChatUIStyle == ChatUIStyle.Rubricas &&
                    _chatUIHelper.TryHandleRubricaUserMessage(webBrowser1, trimmedMessage, lastAssistantHasRubricaQuestScript,
                        lastRubricaBlockHtmlScript, placeholder, clearInputScript, Apply, ValidateContent, DisableChat, SendMessageFromScript))
                {
                    return;
                }

                if (TryHandleDashboardUserSend(trimmedMessage, clearInputScript))
                {
                    return;
                }

                // Normal send: clear and disable with the placeholder, reset the formula warning,
                // then send.
                webBrowser1.Document.InvokeScript("eval", new object[] { ChatInputScripts.GetClearInputDisableAndSetPlaceholderScript(placeholder) });
                _lastAssistantMessageHadFormulaWarning = false;
                SendMessageFromScript(trimmedMessage);
            }
            catch (Exception ex)
            {
                _chatUIHelper.ShowError(webBrowser1, "Erro ao enviar mensagem: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the buttons now and once more from a one-shot 500 ms timer that disposes itself.
        /// </summary>
        private void InitializeChatUI()
        {
            Thread.Sleep(100);
            UpdateButtonState();

            var timer = new System.Windows.Forms.Timer();
            timer.Interval = 500;
            timer.Tick += (s, args) =>
            {
                UpdateButtonState();
                timer.Stop();
                timer.Dispose();
            };
            timer.Start();
        }
    }
}
