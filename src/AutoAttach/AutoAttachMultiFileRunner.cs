using System;
using System.Threading.Tasks;
using BelviLor.Core.Utils;
using BelviLor.Providers;

namespace BelviLor.AutoAttach
{
    /// <summary>
    /// Fluxo de vários arquivos dos modos automáticos: por arquivo uma sessão, um WebSocket dedicado,
    /// o upload, a verificação de segurança e a mensagem inicial do modo. O JSON de cada resposta (ou
    /// do erro) vai ao host na ordem dos arquivos; a fila, a confirmação e o Apply final são do controle.
    /// </summary>
    public class AutoAttachMultiFileRunner
    {
        private readonly IAutoAttachMultiFileHost _host;
        private readonly Func<string, string> _mensagemInicial;

        /// <summary>
        /// mensagemInicial gives the mode's first message for a file name.
        /// </summary>
        public AutoAttachMultiFileRunner(IAutoAttachMultiFileHost host, Func<string, string> mensagemInicial)
        {
            _host = host;
            _mensagemInicial = mensagemInicial;
        }

        public async Task RunAsync(string[] caminhos)
        {
            _host.StartAutoAttachMultiFileFlow(caminhos.Length);
            _host.InvokeOnUI(() => _host.ClearAttachedFileAndShowUploadIndicator("Enviando arquivo"));
            var fases = _host.RunUploadStatusPhasesAsync(_host.ChatUIStyle);
            bool falhou = false;
            for (int i = 0; i < caminhos.Length; i++)
            {
                string erro = null;
                string json = null;
                try
                {
                    json = await ProcessarArquivoAsync(caminhos[i], i + 1, caminhos.Length, m => erro = m).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    erro = ErroMensagens.FalhaAoCarregarDados;
                }
                if (erro != null)
                {
                    falhou = true;
                    json = _host.GetParsedJsonFromAgentResponse(erro, true);
                }
                _host.AddAutoAttachMultiFileResult(i, json);
            }
            await fases.ConfigureAwait(false);
            if (falhou)
            {
                _host.InvokeUploadFailureAndResetUI(false, omitMessageBoxFallback: true);
            }
            else
            {
                _host.InvokeOnUI(_host.HideUploadIndicatorAndUpdateButton);
            }
        }

        /// <summary>
        /// Returns the JSON of the agent's reply, or null after calling falha with the message.
        /// </summary>
        private async Task<string> ProcessarArquivoAsync(string caminho, int numero, int total, Action<string> falha)
        {
            var deTotal = " " + numero + " de " + total;
            if (!_host.TryReadFileFromPath(caminho, out var bytes, out var nome))
            {
                falha(ErroMensagens.ArquivoNaoEncontradoOuNaoLegivel);
                return null;
            }

            string sessao = null;
            try
            {
                sessao = await _host.CreateSessionAsync(_host.CustomerId, _host.EffectiveAgentId).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            if (string.IsNullOrWhiteSpace(sessao))
            {
                falha(ErroMensagens.NaoFoiPossivelCriarSessao);
                return null;
            }

            Tuple<IAutoAttachSender, IDisposable> dedicado = null;
            try
            {
                dedicado = await _host.CreateDedicatedWebSocketSenderForSessionAsync(sessao).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            if (dedicado == null)
            {
                falha(ErroMensagens.NaoFoiPossivelConectarWebSocket);
                return null;
            }

            using (dedicado.Item2)
            {
                var sender = dedicado.Item1;
                _host.NotifyEtapa("Enviando arquivo" + deTotal + ": " + nome);
                var upload = await _host.UploadToSessionAsync(bytes, nome, sessao).ConfigureAwait(false);
                var erro = ErroDoUpload(upload);
                if (erro != null)
                {
                    falha(erro);
                    return null;
                }

                _host.NotifyEtapa("Verificando a segurança do arquivo" + deTotal);
                erro = ErroDaVerificacao(await sender.WaitForFileScanAsync(upload.FileId ?? upload.FileUrl).ConfigureAwait(false));
                if (erro != null)
                {
                    falha(erro);
                    return null;
                }

                _host.NotifyEtapa("Analisando o arquivo" + deTotal);
                var resposta = await sender.SendAsync(_mensagemInicial(nome), new[] { upload.FileUrl }, sessao).ConfigureAwait(false);
                return _host.GetParsedJsonFromAgentResponse(resposta?.Message, resposta == null || !resposta.Success);
            }
        }

        /// <summary>
        /// Null when the upload went through; a refusal for security keeps its own message.
        /// </summary>
        internal static string ErroDoUpload(SessionFileUploadResponse upload)
        {
            if (upload != null && upload.Success)
            {
                return null;
            }
            return upload?.Message == ErroMensagens.ArquivoFalhaSeguranca
                ? ErroMensagens.ArquivoFalhaSeguranca
                : ErroMensagens.ErroNoUpload;
        }

        /// <summary>
        /// Null when the file is clean; no result in time is the timeout message, anything else a
        /// security failure.
        /// </summary>
        internal static string ErroDaVerificacao(FileScanResultEventArgs verificacao)
        {
            if (verificacao == null)
            {
                return ErroMensagens.TimeoutVerificacaoSeguranca;
            }
            return verificacao.IsClean ? null : ErroMensagens.ArquivoFalhaSeguranca;
        }
    }
}
