/*
 * Declares the COM-visible control with its identifiers and fields, the events the host subscribes
 * to, and the methods that raise them. It also runs the golden collection: the page asks to save a
 * rated answer, the control reads the whole conversation from the proxy and turns it into turns, a
 * form collects the rating, and the form's confirmation writes the case, attachments and trace to
 * disk. A reentrancy flag allows one save at a time.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelviLor.Core;
using BelviLor.Core.Coleta;
using BelviLor.Core.Models;
using BelviLor.Core.Utils;
using BelviLor.Providers;
using BelviLor.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelviLor
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid(AIController.ClassId)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComSourceInterfaces("BelviLor.__InteropUCControlChat")]
    [Microsoft.VisualBasic.ComClass(AIController.ClassId, AIController.InterfaceId, AIController.EventsId)]

    public partial class AIController : UserControl, _InteropUCControlChat, IDisposable, IChatAttachmentContext
    {
        /// <summary>
        /// Reentrancy guard for SalvarNoGoldenAsync; a second request while the dialog is open is
        /// ignored.
        /// </summary>
        private bool _coletaEmAndamento;
        /// <summary>
        /// URL scheme the page navigates to as a second way of asking for a save.
        /// </summary>
        private const string EsquemaDaColeta = "dominio-coleta";
        /// <summary>
        /// Cached collection script; it stays null after a failed read, so the next activation
        /// reads again.
        /// </summary>
        private static string _scriptDaColeta;

        /// <summary>
        /// COM identifiers of the class, its interface and its event interface; registered clients
        /// refer to these values.
        /// </summary>
        public const string ClassId = "6ade4720-8393-4c76-8225-6bd3b65977cb";
        public const string InterfaceId = "6d95867b-8be4-437a-9cb4-9788a84a613b";
        public const string EventsId = "6be96d9b-bc73-4906-a404-3fcf32bb97c3";

        private ChatProvider _chatProvider;
        private WebSocketProvider _webSocketProvider;
        /// <summary>
        /// True while ConnectWebSocketAsync runs; it blocks sends, confirmations and retries.
        /// </summary>
        private bool _webSocketConnecting;
        /// <summary>
        /// True while the startup connection is pending; UpdateButtonState and TryEnableChatInput
        /// do nothing then.
        /// </summary>
        private bool _waitingWebSocketConnection;
        /// <summary>
        /// True from a send until its reply; when the socket took the message, the reply handler
        /// clears it.
        /// </summary>
        private bool _isSendingMessage;
        private bool _isAutoMessageSending;
        /// <summary>
        /// Consecutive connect failures, compared with MaxWebSocketRetries.
        /// </summary>
        private int _webSocketConnectionFailures;
        /// <summary>
        /// Active config, replaced by a clone in SetConfig.
        /// </summary>
        private AIChatConfig _config;
        private System.Windows.Forms.Timer _resizeTimer;
        private bool _resizeHandlersAdded;
        private System.Windows.Forms.Timer _checkHiddenFieldsTimer;
        private bool _exportandoPdfBalao;
        private ChatUIHelper _chatUIHelper;
        /// <summary>
        /// Values staged by the COM setters until SetConfig applies them.
        /// </summary>
        private AIChatConfig _pendingConfig;
        private bool _lastAssistantMessageHadFormulaWarning;
        /// <summary>
        /// Set after a successful operation in styles other than Formulas and Rubricas;
        /// UpdateButtonState then keeps the input disabled.
        /// </summary>
        private bool _formulaSubstitutionSuccess;
        private bool _validationResultReceived;
        private string _currentSessionId;
        private string _lastUserMessageSent;
        private string _lastUploadedFileUrl;
        private bool _nativeEventHandlersAttached;
        private bool _autoInitializeConetionCalled;
        private ChatAttachmentHandler _attachmentHandler;
        private AutoAttach.WebSocketProviderInstantiator _webSocketProviderInstantiator;
        private AnalyticsPbHost _analyticsPbHost;
        /// <summary>
        /// Multi-file flow state, read and written under _autoAttachMultiFileLock.
        /// </summary>
        private int _autoAttachMultiFileTotal;
        private Queue<string> _autoAttachMultiFileResultQueue;
        private int _autoAttachMultiFileSentCount;
        private bool _autoAttachMultiFileWaitingForAck;
        private AutoAttach.IAutoAttachSender _autoAttachSender;
        private string _cachedFormulaTitulo;
        private string _cachedFormulaConteudo;
        /// <summary>
        /// Last system module from the host; null until set, and replayed to each new helper.
        /// </summary>
        private int? _cachedSystemModule;
        private bool _publishEnabled;
        /// <summary>
        /// Cancels requested before any reply id was known; each one drops the next new request.
        /// </summary>
        private int _pendingCancelCount;
        private System.ComponentModel.IContainer components;
        internal System.Windows.Forms.WebBrowser webBrowser1;
        internal System.Windows.Forms.Panel analyticsHostPanel;

        // =====================================================================
        // "Salvar no golden" — coleta orientada a caso (ver coleta-golden.js)
        // =====================================================================
        //
        // Ciclo: a página pede "Salvar no golden"; o controle lê a conversa
        // inteira do proxy e monta os turnos, o form pede os metadados e o caso
        // é gravado com os anexos e o trace.

        [System.Runtime.InteropServices.ComVisible(true)]
        public void SalvarNoGolden(string idMensagem)
        {
            // An id that matches no turn later marks the last answer instead.
            ColetaGoldenLog.Registrar("SalvarNoGolden chamado pela pagina, id='" + idMensagem + "'");
            // COM e fluxo da UI não combinam: devolve já e trabalha por fora.
            try
            {
                // The discarded task catches its own errors in SalvarNoGoldenAsync.
                BeginInvoke(new Action(() => _ = SalvarNoGoldenAsync(idMensagem)));
            }
            catch (Exception ex)
            {
                ChatUIHelper.RecordSuppressedUiException(ex);
            }
        }

        // Plano B: mesma entrada pela navegação do controle.
        private void WebBrowser1_ColetaNavigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // Only navigations to the collection scheme are handled; all others proceed.
            if (e?.Url == null || !string.Equals(e.Url.Scheme, EsquemaDaColeta,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Cancelling keeps the page where it is, and the id is taken from the query string.
            e.Cancel = true;
            ColetaGoldenLog.Registrar("plano B: Navigating interceptado (" + e.Url.Scheme + ")");
            SalvarNoGolden(IdDaQuery(e.Url.Query));
        }

        /// <summary>
        /// Example: "?x=1&amp;id=abc%20d" gives "abc d"; no id key gives an empty string.
        /// </summary>
        private static string IdDaQuery(string query)
        {
            foreach (var par in (query ?? string.Empty).TrimStart('?').Split('&'))
            {
                var p = par.IndexOf('=');
                if (p > 0 && par.Substring(0, p) == "id")
                {
                    return Uri.UnescapeDataString(par.Substring(p + 1));
                }
            }
            return string.Empty;
        }

        // Lê coleta-golden.js da assembly, uma vez.
        private static string CarregarScriptDaColeta()
        {
            // A failed read is logged and returns null, leaving the cache empty for the next call.
            if (_scriptDaColeta != null)
            {
                return _scriptDaColeta;
            }
            try
            {
                _scriptDaColeta = EmbeddedResourceReader.Read(
                    typeof(AIController).Assembly,
                    "BelviLor.Resources.Chat.js.coleta-golden.js");
            }
            catch (Exception ex)
            {
                ColetaGoldenLog.Registrar("ativar na pagina: script da coleta nao encontrado: " + ex.Message);
            }
            return _scriptDaColeta;
        }

        // Liga os botões de avaliação na página (ver coleta-golden.js).
        private void AtivarColetaGoldenNaPagina()
        {
            try
            {
                // Three gates: the collection switch, a mode the collection covers, and a loaded
                // document; all three are logged before the check.
                var ligado = ColetaGoldenSessoes.Ativa();
                var estilo = _config?.ChatUIStyle ?? ChatUIStyle.Padrao;
                string solucao, agente;
                var cobre = ColetaGoldenCaso.SolucaoDoModo(estilo, _config?.Submode, out solucao, out agente);
                var pronto = IsWebBrowserDocumentAvailable();
                ColetaGoldenLog.Registrar(string.Format(
                    "ativar na pagina: chave={0} modo={1} submodo='{2}' cobre={3} solucao={4} documentoPronto={5}",
                    ligado, estilo, _config?.Submode, cobre, solucao, pronto));
                if (!ligado || !cobre || !pronto)
                {
                    return;
                }
                var script = CarregarScriptDaColeta();
                if (script == null)
                {
                    return;
                }
                // Roda por eval: define o script só se ainda não existir e devolve
                // um diagnóstico para o log.
                var resultado = webBrowser1.Document.InvokeScript("eval", new object[]
                {
                    "if (typeof window.ativarColetaGolden !== 'function') {\n" + script + "\n}\n" +
                    "(function(){ if (typeof window.ativarColetaGolden !== 'function') return 'funcao-ausente'; try { window.ativarColetaGolden(); } catch (e) { return 'erro-ao-ativar: ' + e.message; } return 'ok selo=' + (document.getElementById('coletaGoldenSelo') ? 'sim' : 'nao') + ' linhas=' + document.querySelectorAll('.message-feedback').length + ' botoes=' + document.querySelectorAll('.feedback-golden').length + ' modoDoc=' + (document.documentMode || '?'); })()"
                });
                // The page's diagnostic text, or "(nulo)" when eval returns nothing.
                ColetaGoldenLog.Registrar("ativar na pagina: resultado da pagina = " + (resultado ?? "(nulo)"));
            }
            catch (Exception ex)
            {
                ColetaGoldenLog.Registrar("ativar na pagina: EXCECAO " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Drops collected data of the current session; with no session nothing is cleared.
        /// </summary>
        private void LimparColetaDaSessao()
        {
            try
            {
                if (!string.IsNullOrEmpty(_currentSessionId))
                {
                    ColetaGoldenSessoes.LimparSessao(_currentSessionId);
                }
            }
            catch (Exception ex)
            {
                ChatUIHelper.RecordSuppressedUiException(ex);
            }
        }

        /// <summary>
        /// Runs the save on the UI thread. It checks the switch and the mode, reads the
        /// conversation and the session totals from the proxy, builds the turns, and stops with a
        /// notice when nothing is answered yet. Notices about skipped items are passed to the form,
        /// whose confirmation writes the case.
        /// </summary>
        private async Task SalvarNoGoldenAsync(string idMensagem)
        {
            if (_coletaEmAndamento)
            {
                return;
            }
            _coletaEmAndamento = true;
            try
            {
                if (!ColetaGoldenSessoes.Ativa())
                {
                    return;
                }
                string solucao, agente;
                if (!ColetaGoldenCaso.SolucaoDoModo(_config?.ChatUIStyle ?? ChatUIStyle.Padrao,
                    _config?.Submode, out solucao, out agente))
                {
                    AvisoDaColeta("Este modo do chat não entra na coleta do golden.");
                    return;
                }

                // Session and provider are copied, so the awaits and the form work with the values
                // current at the click.
                var sessao = _currentSessionId;
                var provider = _chatProvider;
                ColetaGoldenLog.Registrar(string.Format("salvar: solucao={0} sessao='{1}' provider={2} id='{3}'",
                    solucao, sessao, provider != null, idMensagem));
                if (string.IsNullOrWhiteSpace(sessao) || provider == null)
                {
                    AvisoDaColeta("Ainda não há uma conversa com resposta para salvar. Faça uma pergunta e tente de novo.");
                    return;
                }

                JArray mensagens = null;
                JObject sessaoProxy = null;
                var avisos = new List<string>();
                // The proxy reads run on the thread pool; ConfigureAwait(true) comes back to the
                // UI thread for the cursor and the dialog.
                Cursor = Cursors.WaitCursor;
                try
                {
                    try
                    {
                        mensagens = await Task.Run(() => provider.GetSessionMessagesAsync(sessao)).ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        ColetaGoldenLog.Registrar("salvar: FALHA ao ler a conversa no proxy: " + ex.Message);
                        AvisoDaColeta("Não foi possível ler a conversa no proxy: " + ex.Message +
                            ".\r\nNada foi salvo. Tente de novo.");
                        return;
                    }

                    // Session totals are optional: a failure only adds a notice, and the case is
                    // saved without metrics.
                    try
                    {
                        sessaoProxy = await Task.Run(() => provider.GetSessionAsync(sessao)).ConfigureAwait(true);
                    }
                    catch (Exception)
                    {
                        avisos.Add("Os totais da sessão no proxy não puderam ser lidos; o caso será salvo sem eles.");
                    }
                }
                finally
                {
                    Cursor = Cursors.Default;
                }

                var montagem = ColetaGoldenCaso.TurnosDasMensagensDoProxy(mensagens);
                ColetaGoldenLog.Registrar(string.Format(
                    "salvar: proxy devolveu {0} mensagens; turnos={1} semResposta={2} naoProcessadas={3} semPergunta={4} totaisDaSessao={5}",
                    mensagens.Count, montagem.Turnos.Count, montagem.PerguntasSemResposta,
                    montagem.RespostasNaoProcessadas, montagem.RespostasSemPergunta, sessaoProxy != null));

                if (montagem.Turnos.Count == 0)
                {
                    AvisoDaColeta("Não há nenhuma resposta concluída nesta conversa para salvar." +
                        (montagem.PerguntasSemResposta > 0
                            ? "\r\nPerguntas ainda sem resposta: " + montagem.PerguntasSemResposta + "."
                            : string.Empty));
                    return;
                }

                // Finds the turn the user clicked; if the id matches none, the last turn is used
                // and a notice says so.
                var marcado = ColetaGoldenCaso.IndiceDoMarcado(montagem.Turnos, idMensagem, out bool usouUltima);
                if (usouUltima)
                {
                    avisos.Add("Não foi possível identificar a resposta em que você clicou; a avaliação vale para a ÚLTIMA resposta.");
                }
                if (montagem.PerguntasSemResposta > 0)
                {
                    avisos.Add("Há " + montagem.PerguntasSemResposta + " pergunta(s) sem resposta; ficam de fora.");
                }
                if (montagem.RespostasNaoProcessadas > 0)
                {
                    avisos.Add(montagem.RespostasNaoProcessadas + " resposta(s) com erro ou em andamento ficam de fora.");
                }
                if (montagem.RespostasSemPergunta > 0)
                {
                    avisos.Add(montagem.RespostasSemPergunta + " resposta(s) sem pergunta anterior ficam de fora.");
                }

                // Attachment lines show the name and a readable size.
                var anexosAtuais = ColetaGoldenSessoes.OriginaisRegistrados(sessao)
                    .Select(o => o.Nome + " (" + TamanhoLegivel(o.Tamanho) + ")").ToList();
                var anexosOmitidos = ColetaGoldenSessoes.OriginaisOmitidos(sessao).ToList();

                // The form calls GravarColetaAsync with the collected data on confirmation;
                // ShowDialog holds this method until the form closes.
                using (var form = new ColetaGoldenForm(montagem.Turnos, marcado, anexosAtuais, anexosOmitidos,
                    avisos, DominioAIEnvironment.ResolvePastaColetaGolden(),
                    dados => GravarColetaAsync(solucao, agente, sessao, mensagens, sessaoProxy, montagem, marcado, dados)))
                {
                    form.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                ColetaGoldenLog.Registrar("salvar: EXCECAO " + ex.GetType().Name + ": " + ex.Message);
                AvisoDaColeta("Não foi possível salvar: " + ex.Message);
            }
            finally
            {
                _coletaEmAndamento = false;
                Cursor = Cursors.Default;
            }
        }

        // Chamado pelo próprio form, já na confirmação: grava o caso e os anexos
        // e devolve o caminho para mostrar no diálogo.
        private Task<string> GravarColetaAsync(string solucao, string agente, string sessao,
            JArray mensagens, JObject sessaoProxy, MontagemDosTurnos montagem, int marcado, ColetaGoldenDados dados)
        {
            // Runs on the thread pool. It picks the root folder, writes each original attachment
            // under a safe unique name, writes the trace when one exists, and writes the case JSON
            // with the product version. A root different from the stored default is saved as the
            // new default.
            return Task.Run(() =>
            {
                var raiz = string.IsNullOrWhiteSpace(dados.PastaRaiz)
                    ? DominioAIEnvironment.ResolvePastaColetaGolden()
                    : dados.PastaRaiz.Trim();
                var armazem = new ColetaGoldenStore(raiz);
                var pasta = ColetaGoldenSessoes.PastaDaSessao(solucao, sessao, DateTime.Now);

                var originais = ColetaGoldenSessoes.OriginaisRegistrados(sessao);
                // Names are made safe and then unique in the order of originais, so index i
                // matches its bytes.
                var nomes = ColetaGoldenCaso.NomesUnicos(originais.Select(o => ColetaGoldenCaso.NomeSeguro(o.Nome)));
                for (var i = 0; i < originais.Count; i++)
                {
                    armazem.GravarAnexo(pasta, nomes[i], originais[i].Bytes);
                }

                var trace = ColetaGoldenCaso.TraceDasMensagens(mensagens, montagem.Turnos);
                if (trace != null)
                {
                    armazem.GravarTrace(pasta, JsonConvert.SerializeObject(trace, Newtonsoft.Json.Formatting.None));
                }

                // The assembly version goes into the case and is passed to the store.
                var versao = typeof(AIController).Assembly.GetName().Version.ToString();
                var caso = ColetaGoldenCaso.MontarCaso(new EntradaDoCaso
                {
                    Solucao = solucao,
                    Agente = agente,
                    Sessao = sessao,
                    Turnos = montagem.Turnos,
                    TurnoMarcado = marcado,
                    Avaliacao = dados.Avaliacao,
                    RespostaEsperada = dados.RespostaEsperada,
                    Observacao = dados.Observacao,
                    Anexos = originais.Select(o => o.Nome).ToList(),
                    AnexosOmitidos = ColetaGoldenSessoes.OriginaisOmitidos(sessao).ToList(),
                    VersaoProduto = versao,
                    Agora = DateTime.UtcNow,
                    MetricasSessao = sessaoProxy?["metrics"] as JObject
                });

                var gravado = armazem.GravarCaso(pasta,
                    JsonConvert.SerializeObject(caso, Newtonsoft.Json.Formatting.None), versao);

                if (!string.Equals(raiz, DominioAIEnvironment.ResolvePastaColetaGolden(), StringComparison.OrdinalIgnoreCase))
                {
                    ColetaGoldenLog.Registrar("salvar: pasta padrao do usuario " +
                        (DominioAIEnvironment.SalvarPastaColetaGolden(raiz) ? "atualizada para " + raiz
                                                                     : "NAO atualizada (registro recusou)"));
                }

                ColetaGoldenLog.Registrar(string.Format("salvar: GRAVADO em {0} (anexos={1}, trace={2}, avaliacao='{3}')",
                    gravado, originais.Count, trace != null, dados.Avaliacao));
                return gravado;
            });
        }

        private void AvisoDaColeta(string texto)
        {
            MessageBox.Show(this, texto, "Salvar no golden", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Examples: 500 gives "500 B", 1536 gives "1 KB" through integer division, and 1572864
        /// gives "1.5 MB" with a dot separator.
        /// </summary>
        private static string TamanhoLegivel(long bytes)
        {
            if (bytes < 1024)
            {
                return bytes + " B";
            }
            if (bytes < 1024 * 1024)
            {
                return (bytes / 1024) + " KB";
            }
            return (bytes / 1024d / 1024d).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
        }
        public delegate void OnTransferirDadosEventHandler(string asConteudo);

        /// <summary>
        /// Raised with text that the page writes to hiddenTransferirDados or passes to
        /// TransferirDados.
        /// </summary>
        public event OnTransferirDadosEventHandler OnTransferirDados;

        public delegate void OnCopyMessageEventHandler(string asConteudo);
        public event OnCopyMessageEventHandler OnCopyMessage;

        public delegate void OnChatLoadErrorEventHandler(string errorMessage);
        public event OnChatLoadErrorEventHandler OnChatLoadError;

        public delegate void OnValidateContentEventHandler(string content);
        /// <summary>
        /// Raised to have the host validate a formula or rubrica, for step messages and for
        /// multi-file results; NotifyValidationResult is the matching callback.
        /// </summary>
        public event OnValidateContentEventHandler OnValidateContent;

        public delegate void OnApplyEventHandler();
        /// <summary>
        /// Raised to have the host apply the content; NotifyOperationResult is the matching
        /// callback.
        /// </summary>
        public event OnApplyEventHandler OnApply;

        public delegate void OnEscapeEventHandler();
        public event OnEscapeEventHandler OnEscape;

        public delegate void OnPublishEventHandler(string pdfPath, string titulo);
        public event OnPublishEventHandler OnPublish;

        public delegate void OnMaximizeRequestEventHandler(string motivo);
        public event OnMaximizeRequestEventHandler OnMaximizeRequest;

        // TransferirDados pode ser chamado por JavaScript via ObjectForScripting
        // Expor este método com ComVisible para permitir chamadas via JavaScript
        [System.Runtime.InteropServices.ComVisible(true)]
        public void TransferirDados(string asConteudo)
        {
            // Validar parâmetro
            if (string.IsNullOrEmpty(asConteudo))
            {
                return;
            }

            // Chamar evento de forma segura
            ChatComEventInvoker.InvokeSafelyWithCatch(OnTransferirDados, asConteudo, nameof(OnTransferirDados), "a transferência de dados");
        }

        [System.Runtime.InteropServices.ComVisible(true)]
        public void CopyMessage(string asConteudo)
        {
            // Validar parâmetro
            if (string.IsNullOrEmpty(asConteudo))
            {
                return;
            }

            // Chamar evento de forma segura
            ChatComEventInvoker.InvokeSafelyWithCatch(OnCopyMessage, asConteudo, nameof(OnCopyMessage), "a cópia de mensagem");
        }

        /// <summary>
        /// Also used by the confirm steps and the rubrica and dashboard handlers.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void ValidateContent(string content)
        {
            // Validar parâmetro
            if (string.IsNullOrEmpty(content))
            {
                return;
            }

            // Resetar flag de validação para garantir que será processada
            _validationResultReceived = false;
            _chatUIHelper?.SetValidationResultReceived(false);

            // Chamar evento de forma segura
            ChatComEventInvoker.InvokeSafelyWithCatch(OnValidateContent, content, nameof(OnValidateContent), "validação de conteúdo");
        }

        /// <summary>
        /// Also reached from the confirm steps, the multi-file flow and validation results.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void Apply()
        {
            // Chamar evento de forma segura
            ChatComEventInvoker.InvokeSafelyWithCatch(OnApply, nameof(OnApply), "aplicação do conteúdo");
        }

        /// <summary>
        /// An Escape raised off the UI thread is reposted; one raised before the handle exists, or
        /// after disposal, is dropped.
        /// </summary>
        private void AnalyticsPbHost_EscapePressed(object sender, EventArgs e)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(new Action(NotificarEscape));
            }
            else
            {
                NotificarEscape();
            }
        }

        private void NotificarEscape()
        {
            ChatComEventInvoker.InvokeSafelyWithCatch(OnEscape, nameof(OnEscape), "o fechamento pelo Esc");
        }

        /// <summary>
        /// Stored for a host created later and passed on to the current one.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void SetPublishEnabled(bool habilitado)
        {
            _publishEnabled = habilitado;
            _analyticsPbHost?.SetPublicacaoHabilitada(habilitado);
        }

        [System.Runtime.InteropServices.ComVisible(true)]
        public void SetPublishBlockedReason(string motivo)
        {
            _publishBlockedReason = motivo ?? "";
            _analyticsPbHost?.SetPublicacaoMotivoBloqueio(_publishBlockedReason);
        }

        /// <summary>
        /// Dropped before the handle exists or after disposal; otherwise the PDF path and title go
        /// to OnPublish.
        /// </summary>
        private void AnalyticsPbHost_PublicacaoSolicitada(object sender, PublicacaoSolicitadaEventArgs e)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            ChatComEventInvoker.InvokeSafelyWithCatch(OnPublish, e.PdfPath, e.Titulo, nameof(OnPublish),
                "a publicação do documento");
        }

        private void AnalyticsPbHost_MaximizarSolicitado(object sender, MaximizarSolicitadoEventArgs e)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            ChatComEventInvoker.InvokeSafelyWithCatch(OnMaximizeRequest, e.Motivo,
                nameof(OnMaximizeRequest), "o pedido de maximizar a janela");
        }

        // O modulo da tela de que a janela é chamada. Fica guardado para o
        // caso de a helper nova só surgir depois.
        [System.Runtime.InteropServices.ComVisible(true)]
        public void SetSystemModule(int moduleCode)
        {
            // Cached even when no helper exists yet; ReplayCachedSystemModule passes it to the
            // next helper.
            try
            {
                _cachedSystemModule = moduleCode;
                _chatUIHelper?.SetSystemModule(moduleCode);
            }
            catch (Exception ex)
            {
                ChatUIHelper.RecordSuppressedUiException(ex);
            }
        }
    }
}
