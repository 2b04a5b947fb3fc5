using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelviLor.AutoAttach;
using BelviLor.Core.Models;
using BelviLor.Core.Utils;
using BelviLor.Providers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelviLor.UI
{
    /// <summary>
    /// Anexos do chat: o botão e o AttachFromPath do host, os modos automáticos (5, 7 e 8) e os
    /// arquivos do dashboard. Cada arquivo é lido, enviado à sessão e só vale depois da verificação de
    /// segurança (file_scan_result).
    /// </summary>
    public class ChatAttachmentHandler : IAutoAttachMultiFileHost
    {
        private readonly IChatAttachmentContext _context;
        private readonly ChatProvider _chatProvider;
        /// <summary>
        /// Set when the control's load step ran; before it, an automatic mode only keeps the path.
        /// </summary>
        private bool _cargaConcluida;
        /// <summary>
        /// The message the next InvokeUploadFailureAndResetUI shows; null shows the generic one.
        /// </summary>
        private string _ultimaFalha;
        private static readonly string[] FasesDoUpload = { "Enviando arquivo", "Verificando a segurança do arquivo", "Analisando o arquivo" };

        public ChatAttachmentHandler(IChatAttachmentContext context, ChatProvider chatProvider)
        {
            _context = context;
            _chatProvider = chatProvider;
        }

        public string CustomerId { get { return _context.Config?.CustomerId; } }
        public string EffectiveAgentId { get { return _context.Config?.EffectiveAgentId; } }
        public ChatUIStyle ChatUIStyle { get { return _context.Config?.ChatUIStyle ?? ChatUIStyle.Padrao; } }

        public void HandleAttachButtonClick()
        {
            if (IsAttachDisabledForCurrentMode())
            {
                return;
            }
            using (var dialogo = new OpenFileDialog { Title = "Anexar arquivo", Multiselect = true })
            {
                if (dialogo.ShowDialog() == DialogResult.OK)
                {
                    AttachFromPath(string.Join("|", dialogo.FileNames));
                }
            }
        }

        /// <summary>
        /// Several files are separated by '|'. In an automatic mode, before the load the path is
        /// only kept for TryAutoAttachAfterLoad.
        /// </summary>
        public void AttachFromPath(string filePath)
        {
            var caminhos = SepararCaminhos(filePath);
            if (caminhos.Length == 0)
            {
                return;
            }
            if (EhModoAutomatico(ChatUIStyle) && !_cargaConcluida)
            {
                _context.SetAttachFilePath(filePath);
                return;
            }
            IniciarAnexo(caminhos);
        }

        public void TryAutoAttachAfterLoad()
        {
            _cargaConcluida = true;
            var caminhos = SepararCaminhos(_context.Config?.AutoAttachFilePath);
            if (caminhos.Length == 0)
            {
                return;
            }
            _context.ClearAutoAttachPath();
            IniciarAnexo(caminhos);
        }

        /// <summary>
        /// The host supplies the files in the analytics, automatic, headless and dashboard modes.
        /// </summary>
        public bool IsAttachDisabledForCurrentMode()
        {
            var config = _context?.Config;
            if (config == null)
            {
                return true;
            }
            return EhModoAutomatico(config.ChatUIStyle) || config.ChatUIStyle == ChatUIStyle.Dashboard;
        }

        public void ApplyAttachButtonState(bool enabled)
        {
            if (!DocumentoDisponivel())
            {
                return;
            }
            var desligadoNoModo = IsAttachDisabledForCurrentMode();
            var script = "(function(){ var b = document.getElementById('attachButton'); if (!b) return; b.disabled = " +
                (enabled && !desligadoNoModo ? "false" : "true") + "; b.style.display = '" + (desligadoNoModo ? "none" : "") + "'; })();";
            try
            {
                _context.WebBrowser.Document.InvokeScript("eval", new object[] { script });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uploads the files into the chat's session as its file URLs; reopenChat then reopens the
        /// chat and sends the waiting question unless clearEditIntentAfterOpen.
        /// </summary>
        public void RunAttachContextPipeline(string[] paths, bool reopenChat, bool clearEditIntentAfterOpen)
        {
            _ = Task.Run(async () =>
            {
                var urls = await EnviarParaSessaoDoChatAsync(paths ?? new string[0]).ConfigureAwait(false);
                if (urls == null)
                {
                    return;
                }
                _context.SetSessionFileUrls(urls);
                _context.InvokeOnUI(() =>
                {
                    HideUploadIndicatorAndUpdateButton();
                    if (reopenChat)
                    {
                        _context.ChatUIHelper?.ConcluirAberturaDoDashboard(!clearEditIntentAfterOpen);
                    }
                });
            });
        }

        private void IniciarAnexo(string[] caminhos)
        {
            var estilo = ChatUIStyle;
            if (ChatPersonalization.IsStyleWithAnalyticsPbHost(estilo))
            {
                // Modo 4: o relatório vai para o front-end do AnalyticsPbHost.
                _context.AnalyticsPbHost?.AbrirArquivo(caminhos[0]);
                return;
            }
            if (ChatPersonalization.IsStyleWithAnexarQuestionarResponderAutomatico(estilo) || ChatPersonalization.IsStyleComVinculoHeadless(estilo))
            {
                var submodo = _context.Config?.Submode;
                var runner = new AutoAttachMultiFileRunner(this, nome => _context.ChatUIHelper?.GetAutoInitialMessage(submodo, nome));
                _ = Task.Run(() => runner.RunAsync(caminhos));
                return;
            }
            _ = Task.Run(() => AnexarNoChatAsync(caminhos, ChatPersonalization.IsStyleWithAutoAttach(estilo)));
        }

        /// <summary>
        /// Chat modes: the files go with the next questions. Mode 5 also sends its initial message
        /// with them, silently, and the reply is drawn in the chat.
        /// </summary>
        private async Task AnexarNoChatAsync(string[] caminhos, bool enviarMensagemInicial)
        {
            var urls = await EnviarParaSessaoDoChatAsync(caminhos).ConfigureAwait(false);
            if (urls == null)
            {
                return;
            }
            // One file or several: each replaces what an earlier attach left for the next questions.
            _context.SetLastUploadedFileUrl(urls.Length == 1 ? urls[0] : null);
            _context.SetSessionFileUrls(urls.Length == 1 ? null : urls);
            if (!enviarMensagemInicial)
            {
                _context.InvokeOnUI(HideUploadIndicatorAndUpdateButton);
                return;
            }
            // The upload status stays until the reply completes (the control hides it then).
            _context.InvokeOnUI(() => MostrarStatusDoUpload(FasesDoUpload[2], true));
            var nomes = string.Join(", ", caminhos.Select(Path.GetFileName));
            _context.SendInitialMessageSilently(_context.ChatUIHelper?.GetAutoInitialMessage(_context.Config?.Submode, nomes), urls);
        }

        /// <summary>
        /// Reads, uploads and awaits the scan of each file in the chat's session (created when
        /// missing). Null after showing the failure.
        /// </summary>
        private async Task<string[]> EnviarParaSessaoDoChatAsync(string[] caminhos)
        {
            _context.InvokeOnUI(() => ClearAttachedFileAndShowUploadIndicator(FasesDoUpload[0]));
            var sessao = _context.SessionId;
            if (string.IsNullOrWhiteSpace(sessao))
            {
                try
                {
                    sessao = await CreateSessionAsync(CustomerId, EffectiveAgentId).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(sessao))
                    {
                        await _context.EnsureWebSocketSubscribedToSessionAsync(sessao).ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                }
                if (string.IsNullOrWhiteSpace(sessao))
                {
                    return Falhar(ErroMensagens.NaoFoiPossivelCriarSessao);
                }
            }

            var urls = new List<string>();
            foreach (var caminho in caminhos)
            {
                if (!TryReadFileFromPath(caminho, out var bytes, out var nome))
                {
                    return Falhar(ErroMensagens.ArquivoNaoEncontradoOuNaoLegivel);
                }
                var upload = await UploadToSessionAsync(bytes, nome, sessao).ConfigureAwait(false);
                var erro = AutoAttachMultiFileRunner.ErroDoUpload(upload);
                if (erro == null)
                {
                    _context.InvokeOnUI(() => MostrarStatusDoUpload(FasesDoUpload[1], true));
                    erro = AutoAttachMultiFileRunner.ErroDaVerificacao(
                        await _context.WaitForFileScanAsync(upload.FileId ?? upload.FileUrl, 300000).ConfigureAwait(false));
                }
                if (erro != null)
                {
                    return Falhar(erro);
                }
                urls.Add(upload.FileUrl);
            }
            return urls.ToArray();
        }

        private string[] Falhar(string mensagem)
        {
            _ultimaFalha = mensagem;
            InvokeUploadFailureAndResetUI(true);
            return null;
        }

        public void StartAutoAttachMultiFileFlow(int totalCount)
        {
            _context.StartAutoAttachMultiFileFlow(totalCount);
        }

        public void InvokeOnUI(Action action)
        {
            _context.InvokeOnUI(action);
        }

        /// <summary>
        /// Steps the upload status through the later phases, about 1.5 s apart, in the modes that
        /// show it; stops when there is no page or the status was hidden.
        /// </summary>
        public async Task RunUploadStatusPhasesAsync(ChatUIStyle style)
        {
            if (!ChatPersonalization.HideUploadStatusWhenAgentResponseCompletes(style))
            {
                return;
            }
            for (int i = 1; i < FasesDoUpload.Length; i++)
            {
                var fase = FasesDoUpload[i];
                bool ativo = false;
                _context.InvokeOnUI(() => ativo = DocumentoDisponivel());
                if (!ativo)
                {
                    return;
                }
                await Task.Delay(1500).ConfigureAwait(false);
                _context.InvokeOnUI(() => ativo = MostrarStatusDoUpload(fase, false));
                if (!ativo)
                {
                    return;
                }
            }
        }

        public async Task<string> CreateSessionAsync(string customerId, string agentId)
        {
            if (string.IsNullOrWhiteSpace(_chatProvider.JwtToken))
            {
                await _chatProvider.AuthenticateAsync(_context.Config?.OnvioToken, "dominioai").ConfigureAwait(false);
            }
            return await _chatProvider.CreateSessionAsync(customerId, agentId).ConfigureAwait(false);
        }

        /// <summary>
        /// An empty file counts as unreadable.
        /// </summary>
        public bool TryReadFileFromPath(string path, out byte[] fileBytes, out string fileName)
        {
            fileBytes = null;
            fileName = null;
            try
            {
                fileBytes = File.ReadAllBytes(path);
                fileName = Path.GetFileName(path);
            }
            catch (Exception)
            {
                return false;
            }
            return fileBytes.Length > 0;
        }

        public Task<SessionFileUploadResponse> UploadToSessionAsync(byte[] fileBytes, string fileName, string sessionId)
        {
            return _chatProvider.UploadSessionFileAsync(fileBytes, fileName, FileContentType.GetForFileName(fileName),
                CustomerId, sessionId, EffectiveAgentId);
        }

        public Task<Tuple<IAutoAttachSender, IDisposable>> CreateDedicatedWebSocketSenderForSessionAsync(string sessionId)
        {
            return _context.CreateDedicatedWebSocketSenderForSessionAsync(sessionId);
        }

        /// <summary>
        /// The first fenced block that is JSON, else the text from the first '{' to the last '}'
        /// when that is JSON, else the text as {"conteudo"}. An error gives {"erro"}. Example:
        /// "Pronto: ```json {"a":1} ```" gives {"a":1}.
        /// </summary>
        public string GetParsedJsonFromAgentResponse(string message, bool isError)
        {
            if (isError)
            {
                return new JObject { ["erro"] = message ?? ErroMensagens.FalhaAoCarregarDados }.ToString(Formatting.None);
            }
            var texto = message ?? string.Empty;
            foreach (Match bloco in Regex.Matches(texto, "```[A-Za-z]*\\s*([\\s\\S]*?)```"))
            {
                var json = JsonOuNulo(bloco.Groups[1].Value);
                if (json != null)
                {
                    return json;
                }
            }
            int inicio = texto.IndexOf('{');
            int fim = texto.LastIndexOf('}');
            if (inicio >= 0 && fim > inicio)
            {
                var json = JsonOuNulo(texto.Substring(inicio, fim - inicio + 1));
                if (json != null)
                {
                    return json;
                }
            }
            return new JObject { ["conteudo"] = texto }.ToString(Formatting.None);
        }

        private static string JsonOuNulo(string texto)
        {
            try
            {
                var token = JToken.Parse(texto);
                return token is JObject || token is JArray ? token.ToString(Formatting.None) : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public void AddAutoAttachMultiFileResult(int index, string json)
        {
            _context.AddAutoAttachMultiFileResult(index, json);
        }

        /// <summary>
        /// A new upload replaces the file the next question would carry.
        /// </summary>
        public void ClearAttachedFileAndShowUploadIndicator(string phase1Text)
        {
            _context.SetLastUploadedFileUrl(null);
            MostrarStatusDoUpload(phase1Text, true);
        }

        public void HideUploadIndicatorAndUpdateButton()
        {
            _context.ChatUIHelper?.HideUploadStatusIndicator(_context.WebBrowser);
            _context.UpdateButtonState();
        }

        /// <summary>
        /// Resets the UI and shows the failure in the chat; without a page in a message box, unless
        /// omitMessageBoxFallback.
        /// limparSugestoes drops the files the next question would carry.
        /// </summary>
        public void InvokeUploadFailureAndResetUI(bool limparSugestoes, bool omitMessageBoxFallback = false)
        {
            var mensagem = _ultimaFalha ?? ErroMensagens.ErroNoUpload;
            _ultimaFalha = null;
            _context.InvokeOnUI(() =>
            {
                HideUploadIndicatorAndUpdateButton();
                if (limparSugestoes)
                {
                    _context.SetLastUploadedFileUrl(null);
                    _context.SetSessionFileUrls(null);
                }
                if (DocumentoDisponivel())
                {
                    _context.ChatUIHelper?.ShowError(_context.WebBrowser, mensagem);
                }
                else if (!omitMessageBoxFallback)
                {
                    MessageBox.Show(mensagem, "Anexar arquivo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            });
        }

        /// <summary>
        /// The stage goes to the host as {"etapa"}, which the control passes on through
        /// OnValidateContent.
        /// </summary>
        public void NotifyEtapa(string etapa)
        {
            _context.NotifyValidationResult(new JObject { ["etapa"] = etapa }.ToString(Formatting.None));
        }

        /// <summary>
        /// The modes whose files come from the host after the load (analytics, 5, 7 and 8).
        /// </summary>
        private static bool EhModoAutomatico(ChatUIStyle estilo)
        {
            return ChatPersonalization.IsStyleWithAnalyticsPbHost(estilo) ||
                ChatPersonalization.IsStyleWithAutoAttach(estilo) ||
                ChatPersonalization.IsStyleWithAnexarQuestionarResponderAutomatico(estilo) ||
                ChatPersonalization.IsStyleComVinculoHeadless(estilo);
        }

        private static string[] SepararCaminhos(string caminhos)
        {
            return (caminhos ?? string.Empty).Split('|').Select(c => c.Trim()).Where(c => c.Length > 0).ToArray();
        }

        /// <summary>
        /// Writes the text on the page's upload status (class upload-status, which
        /// HideUploadStatusIndicator removes), creating it only when criar. False when it is not there.
        /// </summary>
        private bool MostrarStatusDoUpload(string texto, bool criar)
        {
            if (!DocumentoDisponivel())
            {
                return false;
            }
            var script = "(function(){ var a = document.getElementById('messagesArea'); if (!a) return 'nao'; " +
                "var s = a.querySelector('.upload-status'); if (!s) { if (!" + (criar ? "true" : "false") + ") return 'nao'; " +
                "s = document.createElement('div'); s.className = 'upload-status'; a.appendChild(s); } " +
                "s.innerText = " + ChatUIHelper.LiteralJs(texto) + "; return 'sim'; })();";
            try
            {
                return _context.WebBrowser.Document.InvokeScript("eval", new object[] { script }) as string == "sim";
            }
            catch
            {
                return false;
            }
        }

        private bool DocumentoDisponivel()
        {
            var wb = _context.WebBrowser;
            return wb != null && !wb.IsDisposed && wb.Document != null && wb.Document.Body != null;
        }
    }
}
