/*
 * Exercises the analytics panel that mode 4 shows. Tests drive the AIController inside ControlHost
 * and call the AnalyticsPbBridge object the way page script would. Iniciar configures the control
 * and runs InitializeConetion on the host thread. Ponte takes the bridge from the WebBrowser in
 * analyticsHostPanel, and Completar sends a one-message completion and polls for its result. Tests
 * that read StandIn.Log first record the log length and then count only the lines that follow. The
 * later theories call AnalyticsPbHost and AliaModelApiClient directly, with Respostas answering
 * HTTP in-process and recording each request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelviLor;
using BelviLor.Core.Utils;
using BelviLor.Providers;
using BelviLor.UI;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

public class AnalyticsTests
{
    /// <summary>
    /// JSON Schema sent as the structured-output schema: an object whose titulo and resumo strings
    /// are both required and which allows no other properties. The proxy test reads conteudo.titulo
    /// back as a string.
    /// </summary>
    private const string Esquema = "{\"type\":\"object\",\"properties\":{\"titulo\":{\"type\":\"string\"},\"resumo\":{\"type\":\"string\"}},\"required\":[\"titulo\",\"resumo\"],\"additionalProperties\":false}";

    /// <summary>Mode 4 against the stand-in, started as the host does.</summary>
    private static ControlHost Iniciar(Action antes = null)
    {
        // Mode, base URL, customer and token are set in the construction delegate, so all four are
        // in place before InitializeConetion runs below.
        var host = new ControlHost(c =>
        {
            c.SetMode(4);
            c.SetApiBaseUrl(StandIn.Url);
            c.SetCustomerId("cliente-analytics");
            c.SetOnvioToken("token-analytics");
        });
        host.Run(() =>
        {
            // The optional hook runs on the host thread just before start. The model-choice test
            // uses it to start a WinForms timer on the same message loop that will later show the
            // selection form.
            antes?.Invoke();
            host.Control.InitializeConetion();
        });
        return host;
    }

    private static AnalyticsPbBridge Ponte(ControlHost host)
    {
        // The bridge is the ObjectForScripting of the only WebBrowser in analyticsHostPanel.
        // Single throws if there is none or more than one, which fails the test early. The read
        // runs on the host thread because WinForms controls belong to their creating thread.
        return host.Run(() => (AnalyticsPbBridge)host.Control.analyticsHostPanel.Controls.OfType<WebBrowser>().Single().ObjectForScripting);
    }

    private static JObject Completar(AnalyticsPbBridge ponte, string pergunta)
    {
        // The question is pasted raw into a JSON messages array, so it must not contain quotes or
        // backslashes. The returned id is what the result is polled by.
        var id = ponte.IniciarCompletacao("[{\"role\":\"user\",\"content\":\"" + pergunta + "\"}]", "analise", Esquema);
        string resultado = null;
        // The same lambda both fetches and captures the result, polling until it is non-null for
        // up to 30000 ms. The JSON carries ok, erro and conteudo as the proxy test reads them.
        Assert.True(ControlHost.Until(() => (resultado = ponte.ResultadoDaCompletacao(id)) != null, 30000));
        return JObject.Parse(resultado);
    }

    [Fact]
    public void Start_EscondeAPaginaMostraOPainelEObtemOToken()
    {
        using (var host = Iniciar())
        {
            // A 200 on the partner-token POST shows authentication ran. The visibility check then
            // confirms that mode 4 hides webBrowser1 and shows analyticsHostPanel instead.
            Assert.True(StandIn.WaitForLog("POST /auth/partner-token 200"));
            Assert.True(host.Run(() => host.Control.analyticsHostPanel.Visible && !host.Control.webBrowser1.Visible));
        }
    }

    [Fact]
    public void Start_TokenRecusado_AvisaPorOnChatLoadError()
    {
        var erros = new List<string>();
        // No customer or token is set, and the refusal is expected to arrive through
        // OnChatLoadError as IaAcessoNaoAutorizado filled with "401".
        using (var host = new ControlHost(c =>
        {
            c.SetMode(4);
            c.SetApiBaseUrl(StandIn.Url);
            c.OnChatLoadError += m => erros.Add(m);
        }))
        {
            host.Run(() => host.Control.InitializeConetion());
            var esperado = string.Format(ErroMensagens.IaAcessoNaoAutorizado, "401");
            // The handler fills erros on the host thread, so the check reads the list through
            // host.Run. Every message received is joined into the failure text.
            Assert.True(ControlHost.Until(() => host.Run(() => erros.Contains(esperado))), string.Join(" | ", erros));
        }
    }

    [Fact]
    public void Publicar_Habilitado_EntregaOPdfEOTituloLimpo()
    {
        using (var host = Iniciar())
        {
            string pdf = null, titulo = null;
            host.Run(() =>
            {
                host.Control.OnPublish += (p, t) => { pdf = p; titulo = t; };
                host.Control.SetPublishEnabled(true);
            });
            var ponte = Ponte(host);
            // An empty return means the publish was accepted. The title carries a numbering
            // prefix, a zero-width space and a surrogate-pair character, and "Vendas do mês" is
            // expected with all three removed.
            Assert.Equal("", host.Run(() => ponte.Publicar("<h1>Vendas</h1><p>Total 10</p>", "2. Vendas\u200B do mês \uD83D\uDCCA")));
            Assert.Equal("Vendas do mês", titulo);
            // The handler receives a file path, and the first four bytes of that file must be the
            // PDF header.
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
        }
    }

    [Fact]
    public void Publicar_Desligado_RecusaComOMotivo()
    {
        using (var host = Iniciar())
        {
            var publicou = false;
            host.Run(() =>
            {
                host.Control.OnPublish += (p, t) => publicou = true;
                host.Control.SetPublishEnabled(false);
                host.Control.SetPublishBlockedReason("Sem permissão para publicar");
            });
            var ponte = Ponte(host);
            // While publishing is disabled, Publicar returns the text given to
            // SetPublishBlockedReason instead of "", and OnPublish is never raised.
            Assert.Equal("Sem permissão para publicar", host.Run(() => ponte.Publicar("<p>x</p>", "x")));
            Assert.False(publicou);
        }
    }

    [Fact]
    public void Maximizar_ChegaAoHostComOMotivo()
    {
        using (var host = Iniciar())
        {
            string motivo = null;
            host.Run(() => host.Control.OnMaximizeRequest += m => motivo = m);
            var ponte = Ponte(host);
            host.Run(() => ponte.Maximizar("tela cheia"));
            Assert.Equal("tela cheia", motivo);
        }
    }

    [Fact]
    public void Escape_ChegaAoHost()
    {
        using (var host = Iniciar())
        {
            var escape = false;
            host.Run(() => host.Control.OnEscape += () => escape = true);
            var ponte = Ponte(host);
            host.Run(() => ponte.Escapar());
            Assert.True(escape);
        }
    }

    [Fact]
    public void Completacao_PeloProxy_ReusaASessaoAteOClearSession()
    {
        using (var host = Iniciar())
        {
            var ponte = Ponte(host);
            // Taking the log length first lets the checks below see only the lines this test
            // caused, since StandIn.Log is shared across tests.
            var antes = StandIn.Log.Count();
            var r = Completar(ponte, "total de vendas");
            Completar(ponte, "maior cliente");
            Assert.True((bool)r["ok"], (string)r["erro"]);
            Assert.Equal(JTokenType.String, r["conteudo"]["titulo"].Type);
            // Exactly one model session must open for the two completions. Its "session=..." word
            // is cut from that line so the completion lines can be matched on it.
            var sessao = StandIn.Log.Skip(antes).Single(l => l.StartsWith("POST /session 200") && l.Contains(" model="))
                .Split(' ').Single(p => p.StartsWith("session="));
            // Both completions carry that same session followed by the customer id, which shows
            // the bridge reused it.
            Assert.Equal(2, StandIn.Log.Skip(antes).Count(l => l.StartsWith("POST /v1/chat/completions 200 " + sessao + " customer=cliente-analytics")));
            host.Run(() => host.Control.ClearSession());
            Completar(ponte, "outra");
            // After ClearSession the third completion opens a new model session, so the count goes
            // from 1 to 2.
            Assert.Equal(2, StandIn.Log.Skip(antes).Count(l => l.StartsWith("POST /session 200") && l.Contains(" model=")));
        }
    }

    [Fact]
    public void EscolhaDeModelo_ComORegistroLigado_ValeNaSessao()
    {
        // Setting escolherModeloAI to "1" under this key is what the test relies on to make start
        // show EscolhaDeModeloForm.
        const string caminho = @"SOFTWARE\Domínio Sistemas Ltda.\DominioAtendimento\SolbenorAI";
        using (var chave = Registry.LocalMachine.CreateSubKey(caminho))
        {
            chave.SetValue("escolherModeloAI", "1");
        }
        try
        {
            // The form appears during start, so the choice is made by a timer ticking every 100 ms
            // on the host thread's loop, not by code after Iniciar returns. The tick picks the
            // radio button whose Tag is the wanted model and clicks the OK button.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var tela = Application.OpenForms.OfType<EscolhaDeModeloForm>().FirstOrDefault();
                if (tela != null)
                {
                    // The timer is disposed before clicking so a later tick cannot act on the form
                    // again.
                    timer.Dispose();
                    tela.Controls.OfType<RadioButton>().Single(b => (string)b.Tag == "claude-opus-4-6").Checked = true;
                    tela.Controls.OfType<Button>().Single(b => b.DialogResult == DialogResult.OK).PerformClick();
                }
            };
            using (var host = Iniciar(timer.Start))
            {
                var antes = StandIn.Log.Count();
                Completar(Ponte(host), "total");
                // The session line must name the chosen model followed by a space, so a longer
                // model name with the same prefix would not match.
                Assert.Contains(StandIn.Log.Skip(antes), l => l.StartsWith("POST /session 200") && l.Contains(" model=claude-opus-4-6 "));
            }
        }
        finally
        {
            // The value is removed in finally so a failing test still leaves later starts without
            // the form. DeleteValue with false ignores a missing value.
            using (var chave = Registry.LocalMachine.CreateSubKey(caminho))
            {
                chave.DeleteValue("escolherModeloAI", false);
            }
        }
    }

    [Fact]
    public void Modelos_SalvarListarApagar()
    {
        // AnalyticsPbHost is built straight on a bare Panel without AIController, and it places
        // its WebBrowser and bridge inside that panel.
        using (var painel = ControlHost.NaTela(() => new Panel()))
        using (var analytics = ControlHost.NaTela(() => new AnalyticsPbHost(painel)))
        {
            var ponte = (AnalyticsPbBridge)painel.Controls.OfType<WebBrowser>().Single().ObjectForScripting;
            // A GUID-based id avoids clashing with models saved by other runs. The stored JSON
            // repeats the same id.
            var id = "teste-" + Guid.NewGuid().ToString("N");
            ponte.SalvarModelo(id, "{\"id\":\"" + id + "\",\"titulo\":\"Vendas\"}");
            Assert.Contains(id, ponte.ListarModelos());
            ponte.ApagarModelo(id);
            Assert.DoesNotContain(id, ponte.ListarModelos());
        }
    }

    [Fact]
    public void AttachFromPathAntesDoStart_EntregaORelatorioAoFrontEnd()
    {
        using (var host = new ControlHost(c =>
        {
            c.SetMode(4);
            c.SetApiBaseUrl(StandIn.Url);
            c.SetCustomerId("cliente-analytics");
            c.SetOnvioToken("token-analytics");
            // The file is attached before InitializeConetion. The path must still reach the front
            // end once the bridge exists, read back through ArquivoAberto.
            c.AttachFromPath("/tmp/relatorio.pdf");
        }))
        {
            host.Run(() => host.Control.InitializeConetion());
            var ponte = Ponte(host);
            Assert.True(ControlHost.Until(() => ponte.ArquivoAberto() == "/tmp/relatorio.pdf"));
        }
    }

    [Theory]
    [InlineData("401", "nao-autorizado")]
    [InlineData("403", "nao-autorizado")]
    [InlineData("500", "indisponivel")]
    [InlineData("tempo", "sem-resposta")]
    [InlineData("rede", "sem-resposta")]
    [InlineData("outra", null)]
    public void MensagemAmigavelDoArranque_PorTipoDeFalha(string falha, string esperado)
    {
        // Each case builds the failure start can hit. A cancelled task stands for a timeout, the
        // generic send-failure text for a network error, and for status codes a message containing
        // "partner-token respondeu <status>", whose status the expected text repeats.
        Exception ex;
        switch (falha)
        {
            case "tempo": ex = new TaskCanceledException(); break;
            case "rede": ex = new HttpRequestException("An error occurred while sending the request."); break;
            case "outra": ex = new InvalidOperationException("partner"); break;
            default: ex = new HttpRequestException("partner-token respondeu " + falha + " (x)"); break;
        }
        var mensagem = AnalyticsPbHost.MensagemAmigavelDoArranque(ex);
        switch (esperado)
        {
            case "nao-autorizado": Assert.Equal(string.Format(ErroMensagens.IaAcessoNaoAutorizado, falha), mensagem); break;
            case "indisponivel": Assert.Equal(string.Format(ErroMensagens.IaServicoIndisponivel, falha), mensagem); break;
            case "sem-resposta": Assert.Equal(ErroMensagens.IaAutenticacaoSemResposta, mensagem); break;
            // An unrelated InvalidOperationException gives null rather than a friendly message.
            default: Assert.Null(mensagem); break;
        }
    }

    /// <summary>
    /// Content may be a string or an array mixing raw strings and {type:text} parts. The parts are
    /// joined, so "{\"a\":" and "1}" become {"a":1}. An empty choices array gives null.
    /// </summary>
    [Theory]
    [InlineData("{\"choices\":[{\"message\":{\"content\":\"{\\\"a\\\":1}\"}}]}", "{\"a\":1}")]
    [InlineData("{\"choices\":[{\"message\":{\"content\":[\"{\\\"a\\\":\",{\"type\":\"text\",\"text\":\"1}\"}]}}]}", "{\"a\":1}")]
    [InlineData("{\"choices\":[]}", null)]
    public void ExtractContent_LeOPrimeiroChoice(string corpo, string esperado)
    {
        Assert.Equal(esperado, AliaModelApiClient.ExtractContent(corpo));
    }

    [Fact]
    public void ExtractContent_ErroNumCorpo2xx_Falha()
    {
        // A body with an error object still throws even on a 2xx status, and the thrown message
        // carries the error text.
        var ex = Assert.Throws<ModelApiException>(() => AliaModelApiClient.ExtractContent("{\"error\":{\"message\":\"sem crédito\"}}"));
        Assert.Contains("sem crédito", ex.Message);
    }

    [Theory]
    [InlineData("{\"error\":{\"code\":\"quota_exceeded\"}}", true)]
    [InlineData("{\"error\":{\"code\":\"rate_limited\"}}", false)]
    public async Task Completacao_429_SoEQuotaComQuotaExceeded(string corpo, bool quota)
    {
        // Every request is answered 429 with Retry-After of 90 seconds. Only the quota_exceeded
        // code sets QuotaExcedida, and only then are the 90 seconds expected in RetryAfterSegundos
        // and in the IaLimiteDeConsumo(90) message.
        var respostas = new Respostas(r =>
        {
            var res = new HttpResponseMessage((HttpStatusCode)429) { Content = new StringContent(corpo) };
            res.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(90));
            return res;
        });
        // Loopback port 1 is never contacted because the handler answers in-process.
        using (var cliente = new AliaModelApiClient("http://127.0.0.1:1/v1", "t", handler: respostas))
        {
            var ex = await Assert.ThrowsAsync<ModelApiException>(() => cliente.CompleteStructuredAsync(
                new[] { ModelApiMessage.User("oi") }, "s", JObject.Parse(Esquema)));
            Assert.Equal(quota, ex.QuotaExcedida);
            if (quota)
            {
                Assert.Equal(90, ex.RetryAfterSegundos);
                Assert.Equal(ErroMensagens.IaLimiteDeConsumo(90), ex.Message);
            }
        }
    }

    [Fact]
    public async Task Completacao_SessaoRejeitada_RefazSemASessao()
    {
        // /session returns id s1. Any completion sent with x-session-id gets 404 and one without
        // it gets 200, so success requires a retry without the session.
        var respostas = new Respostas(r =>
        {
            if (r.RequestUri.AbsolutePath == "/session")
            {
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"id\":\"s1\"}") };
            }
            return r.Headers.Contains("x-session-id")
                ? new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("{}") }
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"choices\":[{\"message\":{\"content\":\"{\\\"ok\\\":true}\"}}]}") };
        });
        // Only a proxy is given, so the client opens its own session through /session before
        // completing.
        var proxy = new ProxyDoProduto("http://127.0.0.1:1", "t", null, "cliente");
        using (var cliente = new AliaModelApiClient(proxy: proxy, handler: respostas))
        {
            var r = await cliente.CompleteStructuredAsync(new[] { ModelApiMessage.User("oi") }, "s", JObject.Parse(Esquema));
            Assert.True((bool)r["ok"]);
            // The recorded order is the session create, then the rejected call carrying s1, then
            // the retry with no session header.
            Assert.Equal(new[] { "/session", "/v1/chat/completions s1", "/v1/chat/completions" }, respostas.Vistos);
        }
    }

    /// <summary>Answers each request with the given function and records path and session.</summary>
    private sealed class Respostas : HttpMessageHandler
    {
        /// <summary>
        /// Builds each reply. It is called once per request, in request order.
        /// </summary>
        private readonly Func<HttpRequestMessage, HttpResponseMessage> _responder;
        public readonly List<string> Vistos = new List<string>();

        public Respostas(Func<HttpRequestMessage, HttpResponseMessage> responder)
        {
            _responder = responder;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            IEnumerable<string> sessao;
            // Each request is recorded as its path, plus a space and the first x-session-id value
            // when that header is present, e.g. "/v1/chat/completions s1".
            Vistos.Add(request.RequestUri.AbsolutePath + (request.Headers.TryGetValues("x-session-id", out sessao) ? " " + sessao.First() : ""));
            return Task.FromResult(_responder(request));
        }
    }
}
