using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelviLor.Core;
using BelviLor.Core.Models;
using BelviLor.Core.Utils;
using BelviLor.Providers;

namespace BelviLor.UI
{
    public class PublicacaoSolicitadaEventArgs : EventArgs
    {
        public string PdfPath { get; set; }
        public string Titulo { get; set; }
    }

    public class MaximizarSolicitadoEventArgs : EventArgs
    {
        public string Motivo { get; set; }
    }

    /// <summary>
    /// Mostra o front-end de análise (remoto, em {raiz}/analytics/index.html) num WebBrowser dentro do painel;
    /// a página fala com o controle pela AnalyticsPbBridge (window.external).
    /// </summary>
    public class AnalyticsPbHost : IDisposable
    {
        private readonly Panel _panel;
        private readonly WebBrowser _browser;
        private readonly object _clienteLock = new object();

        private AIChatConfig _config;
        private string _raizUrl;
        private string _token;
        private Func<Task<string>> _tokenProvider;
        private Func<string> _customerIdProvider;
        private string _modelo;
        private AliaModelApiClient _cliente;

        public AnalyticsPbHost(Panel panel)
        {
            _panel = panel;
            MotivoBloqueio = "";
            _browser = new WebBrowser
            {
                Dock = DockStyle.Fill,
                ScriptErrorsSuppressed = true,
                ObjectForScripting = new AnalyticsPbBridge(this),
            };
            _panel.Controls.Add(_browser);
        }

        public event EventHandler EscapePressed;
        public event EventHandler<PublicacaoSolicitadaEventArgs> PublicacaoSolicitada;
        public event EventHandler<MaximizarSolicitadoEventArgs> MaximizarSolicitado;

        internal bool PublicacaoHabilitada { get; private set; }
        internal string MotivoBloqueio { get; private set; }

        /// <summary>Caminho do relatório entregue por AbrirArquivo; a página o lê pela ponte.</summary>
        internal string ArquivoAberto { get; private set; }

        public void SetPublicacaoHabilitada(bool habilitada)
        {
            PublicacaoHabilitada = habilitada;
        }

        public void SetPublicacaoMotivoBloqueio(string motivo)
        {
            MotivoBloqueio = motivo ?? "";
        }

        /// <summary>
        /// Obtém o partner token antes de mostrar o front-end: uma falha sai daqui como exceção, que
        /// o controle traduz com MensagemAmigavelDoArranque. Um token fixo dispensa o provedor.
        /// </summary>
        public void Start(string raizUrl, string token, AIChatConfig config, Func<Task<string>> tokenProvider, Func<string> customerIdProvider)
        {
            EncerrarSessao();
            _config = config;
            _raizUrl = ProxyDoProduto.RaizSemV1(string.IsNullOrWhiteSpace(raizUrl)
                ? (config?.ApiBaseUrl ?? AIChatConfig.DefaultApiBaseUrl)
                : raizUrl);
            _token = token;
            _tokenProvider = tokenProvider;
            _customerIdProvider = customerIdProvider;

            // Task.Run: the provider's awaits must not resume on this (blocked) UI thread.
            var obtido = !string.IsNullOrEmpty(token)
                ? token
                : (tokenProvider == null ? null : Task.Run(tokenProvider).GetAwaiter().GetResult());
            if (string.IsNullOrWhiteSpace(obtido))
            {
                throw new HttpRequestException("partner-token respondeu 200 sem token");
            }

            _modelo = DominioAIEnvironment.ResolveEscolherModelo() ? EscolhaDeModeloForm.Escolher(_panel.FindForm()) : null;

            _panel.Visible = true;
            _browser.Navigate(_raizUrl + "/analytics/index.html");
        }

        /// <summary>Entrega o relatório ao front-end (modo 4 do AttachFromPath).</summary>
        public void AbrirArquivo(string caminho)
        {
            ArquivoAberto = caminho;
            // The attach flow may call from a worker thread; the page is touched on the UI thread.
            if (_browser.InvokeRequired)
            {
                _browser.BeginInvoke(new Action(() => AbrirArquivo(caminho)));
                return;
            }
            if (_browser.Document != null)
            {
                _browser.Document.InvokeScript("analyticsAbrirArquivo", new object[] { caminho });
            }
        }

        /// <summary>Fecha a sessão da Model API; a próxima completação abre outra.</summary>
        public void EncerrarSessao()
        {
            lock (_clienteLock)
            {
                _cliente?.Dispose();
                _cliente = null;
            }
        }

        public void Dispose()
        {
            EncerrarSessao();
            _panel.Controls.Remove(_browser);
            _browser.Dispose();
        }

        /// <summary>
        /// Texto de ErroMensagens para um partner token recusado (401/403), sem resposta (rede ou
        /// tempo esgotado) ou com outra falha; null quando a falha não é do token.
        /// </summary>
        public static string MensagemAmigavelDoArranque(Exception ex)
        {
            while (ex is AggregateException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            if (ex is OperationCanceledException || ex is TimeoutException)
            {
                return ErroMensagens.IaAutenticacaoSemResposta;
            }
            var status = ex == null ? null : Regex.Match(ex.Message, @"partner-token respondeu (\d+)");
            if (status != null && status.Success)
            {
                var codigo = status.Groups[1].Value;
                return codigo == "401" || codigo == "403"
                    ? string.Format(ErroMensagens.IaAcessoNaoAutorizado, codigo)
                    : string.Format(ErroMensagens.IaServicoIndisponivel, codigo);
            }
            // An HttpRequestException without a partner-token status never got an answer.
            return ex is HttpRequestException ? ErroMensagens.IaAutenticacaoSemResposta : null;
        }

        /// <summary>Um cliente por sessão: criado na primeira completação e reusado até EncerrarSessao.</summary>
        internal AliaModelApiClient Cliente()
        {
            lock (_clienteLock)
            {
                if (_cliente == null)
                {
                    var proxy = new ProxyDoProduto(_raizUrl, _token, _tokenProvider, _customerIdProvider?.Invoke());
                    _cliente = new AliaModelApiClient(proxy: proxy, handler: ProxyDoProduto.CriarHandler(_config));
                    if (!string.IsNullOrEmpty(_modelo))
                    {
                        _cliente.Model = _modelo;
                    }
                }
                return _cliente;
            }
        }

        internal void NotificarPublicacao(string pdfPath, string titulo)
        {
            PublicacaoSolicitada?.Invoke(this, new PublicacaoSolicitadaEventArgs { PdfPath = pdfPath, Titulo = titulo });
        }

        internal void NotificarMaximizar(string motivo)
        {
            MaximizarSolicitado?.Invoke(this, new MaximizarSolicitadoEventArgs { Motivo = motivo });
        }

        internal void NotificarEscape()
        {
            EscapePressed?.Invoke(this, EventArgs.Empty);
        }
    }
}
