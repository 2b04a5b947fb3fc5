/*
 * Tests start an AIController in ControlHost against StandIn, find the session from the customer's
 * log lines and wait for the socket before asking. Each socket test uses a GUID customer so the
 * lines it searches belong to it alone. Questions go in through SendMessageFromScript and are read
 * back from the helper's conversation history. Private members the page or the socket would call
 * are reached by reflection. The rule tests call the rendering, labelling, error and page builders
 * without a connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelviLor;
using BelviLor.Core.Models;
using BelviLor.Core.Utils;
using BelviLor.Providers;
using BelviLor.UI;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// The chat's jobs through the control against the proxy stand-in (ask, stream, cancel, clear,
/// feedback, copy and transfer, the pill's retry), then the rules they rest on.
/// </summary>
public class ChatTests
{
    private static ControlHost Iniciar(int modo, string cliente)
    {
        var host = new ControlHost(c =>
        {
            c.SetApiBaseUrl(StandIn.Url);
            c.SetCustomerId(cliente);
            c.SetOnvioToken("token-chat");
            c.SetUser("joao.silva");
            c.SetMode(modo);
        });
        // Start runs on the host thread after every setting is in place. The helpers below wait
        // for its effects rather than for a return value.
        host.Run(() => host.Control.InitializeConetion());
        return host;
    }

    /// <summary>Mode 0 started and subscribed on the socket; returns the session id.</summary>
    private static ControlHost IniciarNoSocket(out string cliente, out string sessao)
    {
        // A GUID customer makes each log line matched on "customer=" unique to this test.
        cliente = "cliente-" + Guid.NewGuid().ToString("N");
        var host = Iniciar(0, cliente);
        sessao = SessaoDoCliente(cliente, 1);
        host.EsperarConectado(sessao);
        return host;
    }

    /// <summary>The n-th session the stand-in opened for this customer.</summary>
    private static string SessaoDoCliente(string cliente, int n)
    {
        // Session lines end with "customer=<id>", and the n-th such line is the n-th session. In a
        // line like "POST /session 200 session=abc customer=x" the fourth word is "session=abc",
        // giving "abc".
        Assert.True(ControlHost.Until(() => StandIn.Log.Count(l => l.EndsWith("customer=" + cliente)) >= n));
        var linha = StandIn.Log.Where(l => l.EndsWith("customer=" + cliente)).ElementAt(n - 1);
        return linha.Split(' ')[3].Substring("session=".Length);
    }

    private static List<Tuple<string, string>> Historico(ControlHost host)
    {
        return host.Run(() => ((IChatAttachmentContext)host.Control).ChatUIHelper.GetConversationHistory().ToList());
    }

    private static bool EsperarRespostas(ControlHost host, int quantas, int timeoutMs = 15000)
    {
        // Only assistant entries are counted, so the wait ends once that many replies are
        // rendered.
        return ControlHost.Until(() => Historico(host).Count(h => h.Item1 == "assistant") >= quantas, timeoutMs);
    }

    private static void Perguntar(ControlHost host, string texto)
    {
        host.Run(() => host.Control.SendMessageFromScript(texto));
    }

    [Fact]
    public void Pergunta_PeloSocket_ChegaAoAgenteEARespostaFinalLiberaAProxima()
    {
        using (var host = IniciarNoSocket(out _, out var sessao))
        {
            Perguntar(host, "qual o prazo da DCTF?");
            // The question must reach the agent over the socket for this session. The second
            // question is sent only after the first reply arrives.
            Assert.True(StandIn.WaitForLog("WS agent_request session=" + sessao));
            Assert.True(EsperarRespostas(host, 1));
            Perguntar(host, "e o da EFD?");
            Assert.True(EsperarRespostas(host, 2));
            var historico = Historico(host);
            Assert.Equal(new[] { "user", "assistant", "user", "assistant" }, historico.Select(h => h.Item1));
            Assert.Equal("qual o prazo da DCTF?", historico[0].Item2);
            Assert.StartsWith("Você perguntou:", historico[1].Item2);
            // Exactly two agent requests on this session: the two sends were neither repeated nor
            // dropped.
            Assert.Equal(2, StandIn.Log.Count(l => l.StartsWith("WS agent_request session=" + sessao)));
        }
    }

    [Fact]
    public void Pergunta_SemSocket_VaiPeloHttp()
    {
        // Mode 7 never opens a socket: the question goes through the HTTP fallback.
        var cliente = "cliente-" + Guid.NewGuid().ToString("N");
        using (var host = Iniciar(7, cliente))
        {
            // Mode 7 sends a fenced code block over HTTP, and its inner text must survive into the
            // reply.
            Perguntar(host, "```\nlinha 1\n```");
            var sessao = SessaoDoCliente(cliente, 1);
            Assert.True(StandIn.WaitForLog("POST /agent/" + sessao + "/invoke 200"));
            Assert.True(EsperarRespostas(host, 1));
            Assert.Contains("linha 1", Historico(host).Last().Item2);
            Assert.DoesNotContain(StandIn.Log, l => l.StartsWith("WS agent_request session=" + sessao));
        }
    }

    [Fact]
    public void MensagemEmBranco_EIgnorada()
    {
        using (var host = IniciarNoSocket(out _, out var sessao))
        {
            Perguntar(host, "   ");
            // The pause gives a blank message time to show up, if one had been sent, before
            // checking that nothing happened.
            Thread.Sleep(1000);
            Assert.Empty(Historico(host));
            Assert.DoesNotContain(StandIn.Log, l => l.StartsWith("WS agent_request session=" + sessao));
        }
    }

    [Theory]
    [InlineData(0)]
    [InlineData(7)]
    public void ErroDoServidor_NaoViraRespostaEAConversaSegue(int modo)
    {
        var cliente = "cliente-" + Guid.NewGuid().ToString("N");
        using (var host = Iniciar(modo, cliente))
        {
            if (modo == 0)
            {
                host.EsperarConectado(SessaoDoCliente(cliente, 1));
            }
            // StandIn fails this question: in mode 0 over the socket, and in mode 7 as a 500 from
            // invoke. The pause then lets any error render.
            Perguntar(host, "isto #falha");
            var sessao = SessaoDoCliente(cliente, 1);
            Assert.True(StandIn.WaitForLog(modo == 0 ? "WS agent_request session=" + sessao : "POST /agent/" + sessao + "/invoke 500"));
            Thread.Sleep(1500);
            // Only the user line remains, so the error was not shown as an assistant reply. The
            // next question must still get one.
            Assert.Equal(new[] { "user" }, Historico(host).Select(h => h.Item1));
            Perguntar(host, "de novo");
            Assert.True(EsperarRespostas(host, 1));
        }
    }

    [Fact]
    public void Cancelar_DescartaOsPedacosDaRespostaEAProximaChega()
    {
        using (var host = IniciarNoSocket(out _, out var sessao))
        {
            // Send and cancel run in one host call, so the cancel is in place before any chunk is
            // handled on that thread.
            host.Run(() =>
            {
                host.Control.SendMessageFromScript("pergunta cancelada");
                host.Control.CancelCurrentResponse();
            });
            Assert.True(StandIn.WaitForLog("WS agent_request session=" + sessao));
            // The wait gives the cancelled reply's chunks time to arrive and be dropped before
            // checking that only the user line is shown.
            Thread.Sleep(2000);
            Assert.Equal(new[] { "user" }, Historico(host).Select(h => h.Item1));
            Perguntar(host, "pergunta seguinte");
            Assert.True(EsperarRespostas(host, 1));
        }
    }

    [Fact]
    public void LimparSessao_EsvaziaAConversaEAProximaPerguntaAbreOutraSessao()
    {
        using (var host = IniciarNoSocket(out var cliente, out var sessao))
        {
            Perguntar(host, "primeira");
            Assert.True(EsperarRespostas(host, 1));
            host.Run(() => host.Control.ClearSession());
            Assert.Empty(Historico(host));
            Thread.Sleep(500);
            Perguntar(host, "segunda");
            // After the clear, the next question must open a second session for the same customer,
            // and the history restarts with it.
            var nova = SessaoDoCliente(cliente, 2);
            Assert.NotEqual(sessao, nova);
            Assert.True(EsperarRespostas(host, 1));
            Assert.Equal("segunda", Historico(host)[0].Item2);
        }
    }

    [Fact]
    public void Avaliar_EnviaOPatchDaMensagemDoAgente()
    {
        using (var host = IniciarNoSocket(out var cliente, out var sessao))
        {
            Perguntar(host, "avalie isto");
            Assert.True(EsperarRespostas(host, 1));
            // A separate provider with the same token reads the session's messages to get the
            // server id of the AGENT message being rated.
            var provider = new ChatProvider(StandIn.Url, new AIChatConfig { CustomerId = cliente });
            provider.AuthenticateAsync("token-chat", "dominioai").Wait();
            string id = null;
            Assert.True(ControlHost.Until(() =>
            {
                var agente = provider.GetSessionMessagesAsync(sessao).Result.FirstOrDefault(m => (string)m["sender"] == "AGENT");
                id = (string)agente?["id"];
                return id != null;
            }));
            host.Run(() => host.Control.SendFeedback(id, "like"));
            // StandIn logs the PATCH with the message id and the feedback value.
            Assert.True(StandIn.WaitForLog("PATCH /message/" + id + "/feedback like"));
        }
    }

    [Fact]
    public void CopiarETransferir_ChegamAoHostESemConteudoNadaDispara()
    {
        using (var host = new ControlHost())
        {
            var recebidos = new List<string>();
            host.Run(() =>
            {
                host.Control.OnCopyMessage += t => recebidos.Add("copiar:" + t);
                host.Control.OnTransferirDados += t => recebidos.Add("transferir:" + t);
                host.Control.CopyMessage("texto da resposta");
                host.Control.TransferirDados("dados da resposta");
                // Empty and null content must raise neither event, so only the first two calls
                // reach the list.
                host.Control.CopyMessage("");
                host.Control.TransferirDados(null);
            });
            Assert.Equal(new[] { "copiar:texto da resposta", "transferir:dados da resposta" }, recebidos);
        }
    }

    [Fact]
    public void HandlerQueFaltaNoHostCom_NaoAbreCaixaEOsSeguintesRecebem()
    {
        using (var host = new ControlHost())
        {
            var recebidos = new List<string>();
            host.Run(() =>
            {
                // The first handler throws a COMException with that HRESULT. No box whose title
                // contains "Handler" may open, and the second handler must still receive the text.
                host.Control.OnCopyMessage += t => throw new COMException("membro", unchecked((int)0x80020003));
                host.Control.OnCopyMessage += t => recebidos.Add(t);
            });
            // BeginInvoke queues the call on the control's thread without blocking this one, so
            // any box it might show cannot stall the test.
            host.Control.BeginInvoke(new Action(() => host.Control.CopyMessage("texto")));
            ControlHost.Until(() => recebidos.Count > 0, 3000);
            var caixas = host.Run(() => Application.OpenForms.Cast<Form>().Where(f => f.Text.Contains("Handler")).ToList());
            // Boxes found are closed before the asserts so a failure does not leave them open.
            host.Run(() => caixas.ForEach(f => f.Close()));
            Assert.Empty(caixas);
            Assert.Equal(new[] { "texto" }, recebidos);
        }
    }

    [Fact]
    public void RespostaDoAgenteEmTextoPuro_ViraAMensagem()
    {
        // Binding to port 0 obtains a free port. The listener then stops so HttpListener can take
        // that port.
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        var servidor = new HttpListener();
        servidor.Prefixes.Add(url + "/");
        servidor.Start();
        try
        {
            Task.Run(() =>
            {
                while (servidor.IsListening)
                {
                    var ctx = servidor.GetContext();
                    // /invoke answers plain text instead of JSON, and other paths get an empty
                    // object.
                    var corpo = Encoding.UTF8.GetBytes(ctx.Request.Url.AbsolutePath.EndsWith("/invoke") ? "Resposta em texto" : "{}");
                    ctx.Response.OutputStream.Write(corpo, 0, corpo.Length);
                    ctx.Response.Close();
                }
            });
            // SendMessageAsync must accept the non-JSON body and return it as the message with
            // Success true.
            var resposta = new ChatProvider(url).SendMessageAsync("pergunta", "agente", null, "cliente", "sessao-1").Result;
            Assert.True(resposta.Success, resposta.Message);
            Assert.Equal("Resposta em texto", resposta.Message);
        }
        finally
        {
            servidor.Close();
        }
    }

    [Fact]
    public void TentarDeNovoNoSelo_AbreASessaoEConectaOSocket()
    {
        // The page's pill puts retryConnection in #hiddenAction; the control then runs this.
        var cliente = "cliente-" + Guid.NewGuid().ToString("N");
        using (var host = new ControlHost())
        {
            host.Run(() => host.Control.SetConfig(new AIChatConfig
            {
                ApiBaseUrl = StandIn.Url,
                CustomerId = cliente,
                OnvioToken = "token-chat"
            }));
            // Only the config is set and InitializeConetion is not called, so the session and
            // socket subscription can come only from the retry.
            var retry = typeof(AIController).GetMethod("RetryConnectionFromPill", BindingFlags.NonPublic | BindingFlags.Instance);
            host.Run(() => retry.Invoke(host.Control, null));
            Assert.True(StandIn.WaitForLog("WS subscribe session=" + SessaoDoCliente(cliente, 1)));
        }
    }

    // ----- rules -----

    [Theory]
    [InlineData("a <b> & \"c\"", "<p>a &lt;b&gt; &amp; &quot;c&quot;</p>")]
    [InlineData("## Título\ntexto **forte** e `x<y`", "<h2>Título</h2><p>texto <strong>forte</strong> e <code>x&lt;y</code></p>")]
    [InlineData("- um\n- dois\n1. três", "<ul><li>um</li><li>dois</li></ul><ol><li>três</li></ol>")]
    [InlineData("| A | B |\n|---|:-:|\n| 1 | **2** |", "<table><thead><tr><th>A</th><th>B</th></tr></thead><tbody><tr><td>1</td><td><strong>2</strong></td></tr></tbody></table>")]
    [InlineData("antes\n```sql\nselect *\n  from <t>\n```\ndepois", "<p>antes</p><pre><code>select *\n  from &lt;t&gt;</code></pre><p>depois</p>")]
    [InlineData("linha 1\nlinha 2\n\nnovo", "<p>linha 1<br>linha 2</p><p>novo</p>")]
    public void RenderMarkdownToHtml_EscapaEMarcaOsBlocos(string texto, string html)
    {
        // Text is HTML-escaped. Headings, bold, inline code, lists, tables and fenced code get
        // their tags, and code inside a fence keeps its indentation. A single newline becomes
        // <br>, and a blank line starts a new paragraph.
        Assert.Equal(html, ChatUIHelper.RenderMarkdownToHtml(texto));
    }

    [Theory]
    [InlineData(null, "knowledge_base_query", null, "Consultando base de conhecimento")]
    [InlineData("Lendo o arquivo", "knowledge_base_query", null, "Lendo o arquivo")]
    [InlineData(null, "action_group_invocation", "Calculos", "Executando ação: Calculos")]
    [InlineData("Executando Calculos", "action_group_invocation", "calculos", "Executando Calculos")]
    [InlineData(null, "passo_desconhecido", null, null)]
    public void RotuloDoPasso_VemDoLabelOuDoStep(string label, string step, string grupo, string esperado)
    {
        // A Label wins over the step. knowledge_base_query defaults to "Consultando base de
        // conhecimento", and action_group_invocation becomes "Executando ação: " plus the group.
        // An unknown step with no label gives null.
        var metodo = typeof(AIController).GetMethod("BuildThinkingIndicatorText", BindingFlags.NonPublic | BindingFlags.Static);
        var e = new AgentResponseEventArgs { IsThinking = true, IsFinal = false, Label = label, Step = step, ActionGroupName = grupo };
        Assert.Equal(esperado, (string)metodo.Invoke(null, new object[] { e }));
    }

    [Theory]
    [InlineData(null, "r1")]
    [InlineData("pedaço", "r1")]
    [InlineData("pedaço", "R1")]
    [InlineData("pensando", "r1")]
    public void Cancelamento_DescartaSoAquelaResposta(string primeiroEvento, string idDoFinal)
    {
        using (var host = new ControlHost())
        {
            // Events are fed straight into HandleWebSocketAgentResponse as the socket would
            // deliver them. After CancelCurrentResponse, r1's later chunks and final are dropped,
            // including a final whose id differs only in case ("R1"), while r2 is shown.
            var receber = typeof(AIController).GetMethod("HandleWebSocketAgentResponse", BindingFlags.NonPublic | BindingFlags.Instance);
            Action<string, string, bool> evento = (id, texto, final) => receber.Invoke(host.Control, new object[]
            {
                null, new AgentResponseEventArgs { RequestId = id, Status = "success", Content = texto, IsFinal = final,
                    IsThinking = texto == "pensando", Step = "knowledge_base_query" }
            });
            host.Run(() =>
            {
                if (primeiroEvento != null)
                {
                    evento("r1", primeiroEvento, false);
                }
                host.Control.CancelCurrentResponse();
                evento("r1", "mais", false);
                evento(idDoFinal, "resposta cancelada", true);
                evento("r2", "resposta seguinte", true);
            });
            Assert.Equal(new[] { "resposta seguinte" }, Historico(host).Select(h => h.Item2));
        }
    }

    [Theory]
    [InlineData(typeof(ChatUIHelper), false)]
    [InlineData(typeof(ChatUIHelperConsultorias), false)]
    [InlineData(typeof(ChatUIHelperOrquestrador), false)]
    [InlineData(typeof(ChatUIHelperPlanejadorTributario), true)]
    [InlineData(typeof(ChatUIHelperDemonstrativoINSSEsocial), true)]
    [InlineData(typeof(ChatUIHelperVinculoContas), true)]
    public void MensagemInicial_SoNosModosComArquivoEComUmArquivo(Type tipo, bool comArquivo)
    {
        // Each helper type is created with its parameterless constructor. None has an initial
        // message without a file, and only the three file modes build one that names the file.
        var helper = (ChatUIHelper)Activator.CreateInstance(tipo);
        Assert.Null(helper.GetAutoInitialMessage(null, null));
        var mensagem = helper.GetAutoInitialMessage(null, "folha.pdf");
        Assert.Equal(comArquivo, mensagem != null && mensagem.Contains("folha.pdf"));
    }

    [Fact]
    public void SemDocumento_NadaQuebraEOHistoricoEGravado()
    {
        var helper = new ChatUIHelperRubricas();
        // The same calls run with no browser and with a new WebBrowser, and none may throw in
        // either case.
        foreach (var navegador in new[] { null, ControlHost.NaTela(() => new WebBrowser()) })
        {
            helper.InjectMessage(navegador, "user", "pergunta", false, true);
            helper.ShowTypingIndicator(navegador, "Pensando");
            helper.SetTypingIndicatorText(navegador, "Consultando");
            helper.UpdateStreamingMessage(navegador, "s1", "parcial", false);
            helper.HideTypingIndicator(navegador);
            helper.HideUploadStatusIndicator(navegador);
            helper.UpdateStreamingMessage(navegador, "s1", "resposta", true, 0.01, 3, 4);
            helper.InjectMessage(navegador, "assistant", "<p>cartão</p>", false, false);
            helper.ShowError(navegador, "erro");
            helper.ShowSendError(navegador, null);
            helper.ShowServerErrorAndClose(navegador, null, true, new ChatResponse { HttpStatusCode = 401 });
            helper.ShowWelcomeMessage(navegador);
            helper.InjectOperationResult(navegador, "assistant", true);
            ChatUIHelper.UpdateSubtitleInBrowser(navegador, "sub");
            ChatUIHelper.UpdatePlaceholderInBrowser(navegador, "ph");
        }
        // Only InjectMessage entries and final streaming updates are recorded, three per pass, so
        // the two passes give 6. Partial updates, indicators and errors add nothing.
        Assert.Equal(new[] { "user:pergunta", "assistant:resposta", "assistant:<p>cartão</p>" },
            helper.GetConversationHistory().Take(3).Select(h => h.Item1 + ":" + h.Item2));
        Assert.Equal(6, helper.GetConversationHistory().Count);
        helper.ClearConversationHistory();
        Assert.Empty(helper.GetConversationHistory());
    }

    [Theory]
    [InlineData("Token não configurado.", 401, "Token não configurado.")]
    [InlineData(null, 401, "Acesso não autorizado")]
    [InlineData(null, 429, "Limite de uso")]
    [InlineData(null, 503, "indisponível")]
    [InlineData(null, null, "Ocorreu um erro")]
    public void ErroDoServidor_MensagemDadaOuDoStatus(string mensagem, int? status, string esperado)
    {
        // A given message is used as is. Otherwise the status chooses the text: 401, 429 and 503
        // each have their own, and no status gives the generic one.
        Assert.Contains(esperado, ChatUIHelper.MensagemDeErroDoServidor(mensagem, status));
    }

    [Fact]
    public void RecursoDaPagina_OutroPrefixoAchaOMesmoArquivoEONomeQueFaltaFalha()
    {
        var assembly = typeof(AIController).Assembly;
        // A different leading namespace still finds the same embedded file. A name that is not
        // embedded throws FileNotFoundException.
        Assert.Equal(EmbeddedResourceReader.Read(assembly, "BelviLor.Resources.Chat.styles.chat.pdf.css"),
            EmbeddedResourceReader.Read(assembly, "Outro.Resources.Chat.styles.chat.pdf.css"));
        Assert.Throws<System.IO.FileNotFoundException>(() => EmbeddedResourceReader.Read(assembly, "BelviLor.Resources.Chat.styles.tema.css"));
    }

    [Theory]
    [InlineData(ChatUIStyle.Padrao)]
    [InlineData(ChatUIStyle.Formulas)]
    [InlineData(ChatUIStyle.PlanejadorTributario)]
    public void Pagina_TrazOsTextosDoModoEOsIdsDoControle(ChatUIStyle estilo)
    {
        // The personalization the control holds after SetMode / SetChatUIStyle.
        var config = new AIChatConfig
        {
            ChatUIStyle = estilo,
            User = "joao.silva",
            Personalization = new ChatPersonalization
            {
                Subtitle = ChatPersonalization.GetSubtitleForStyle(estilo),
                Placeholder = ChatPersonalization.GetPlaceholderForStyle(estilo),
                WelcomeLine2 = ChatPersonalization.GetWelcomeLine2ForStyle(estilo)
            }
        };
        // The page must carry the mode's placeholder, subtitle and second welcome line (empty when
        // null). It must also contain the element ids and window functions the control calls into.
        var html = ChatPageBuilder.Build(typeof(AIController).Assembly, config);
        Assert.Contains("placeholder=\"" + ChatPersonalization.GetPlaceholderForStyle(estilo) + "\"", html);
        Assert.Matches("id=\"triaSubtitle\"[^>]*>" + ChatPersonalization.GetSubtitleForStyle(estilo) + "</p>", html);
        Assert.Contains("data-welcome-line2=\"" + (ChatPersonalization.GetWelcomeLine2ForStyle(estilo) ?? "") + "\"", html);
        foreach (var id in new[] { "messagesArea", "chatInput", "sendButton", "attachButton", "connectionStatus",
            "hiddenTransferirDados", "hiddenAction", "hiddenFormulaContext" })
        {
            Assert.Contains("id=\"" + id + "\"", html);
        }
        foreach (var funcao in new[] { "updateFeedbackState", "setMessageApiId", "retryConnection", "showWelcome", "updateStreamingMessage" })
        {
            Assert.Contains("window." + funcao + " = function", html);
        }
    }
}
