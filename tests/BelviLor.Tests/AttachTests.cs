/*
 * Covers file attachment across chat modes. Files are written to a temp folder and passed to
 * AIController.AttachFromPath, joined with "|" when there are several. The tests then wait for the
 * upload log, the scan result or the assistant reply that names the files. SessaoDoCliente ties a
 * host to the session StandIn logged for its customer and waits for the socket. RespostaCom
 * searches the helper's conversation history. The last tests call ChatAttachmentHandler and
 * AutoAttachSender directly for JSON extraction, the per-mode attach switch, and the hand-off of
 * pending replies and scan results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BelviLor;
using BelviLor.AutoAttach;
using BelviLor.Core.Utils;
using BelviLor.Providers;
using BelviLor.UI;
using Xunit;

public class AttachTests
{
    /// <summary>
    /// Standard antivirus test text. Uploading it is expected to produce scan=THREATS_FOUND in the
    /// storage log.
    /// </summary>
    private const string Eicar = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    private static ControlHost NovoHost(int modo, string cliente, Action<AIController> mais = null)
    {
        return new ControlHost(c =>
        {
            c.SetMode(modo);
            c.SetApiBaseUrl(StandIn.Url);
            c.SetOnvioToken("token-anexo");
            c.SetCustomerId(cliente);
            // The extra delegate runs after the common settings, so a test can add handlers or
            // attach files before start.
            mais?.Invoke(c);
        });
    }

    private static string Arquivo(string nome, string conteudo)
    {
        // Every file goes into one shared attach-tests folder and is overwritten on each run. The
        // file name is what the assertions look for.
        var pasta = Path.Combine(Path.GetTempPath(), "attach-tests");
        Directory.CreateDirectory(pasta);
        var caminho = Path.Combine(pasta, nome);
        File.WriteAllText(caminho, conteudo);
        return caminho;
    }

    /// <summary>The session the control opened for this customer, once its socket subscribed.</summary>
    private static string SessaoDoCliente(ControlHost host, string cliente)
    {
        Assert.True(StandIn.WaitForLog("customer=" + cliente));
        // The first log line for this customer gives the session, taken as the run of non-space
        // characters after "session=".
        var linha = StandIn.Log.First(l => l.Contains("customer=" + cliente));
        var sessao = Regex.Match(linha, "session=(\\S+)").Groups[1].Value;
        host.EsperarConectado(sessao);
        return sessao;
    }

    private static bool RespostaCom(ControlHost host, string trecho)
    {
        // The helper is reached through IChatAttachmentContext. History entries are (role, text)
        // pairs, and only assistant text is searched.
        var helper = ((IChatAttachmentContext)host.Control).ChatUIHelper;
        return host.Run(() => helper.GetConversationHistory()
            .Any(m => m.Item1 == "assistant" && m.Item2.Contains(trecho)));
    }

    [Fact]
    public void ArquivoLimpoAnexadoVaiComAProximaPergunta()
    {
        using (var host = NovoHost(0, "cli-anexo-limpo"))
        {
            host.Run(() => host.Control.InitializeConetion());
            SessaoDoCliente(host, "cli-anexo-limpo");
            var dois = Arquivo("anexo-receitas.txt", "receitas") + "|" + Arquivo("anexo-folha.txt", "folha");
            var caminho = Arquivo("anexo-limpo.txt", "saldo de 2025");

            // Several files, then one: each question carries only the files of the last attach.
            host.Run(() => host.Control.AttachFromPath(dois));
            // Upload lines end with the file name and a space, and the wait is on the second file
            // of the pair.
            Assert.True(StandIn.WaitForLog("/anexo-folha.txt "));
            // The scan result follows the upload by about 200 ms.
            System.Threading.Thread.Sleep(1000);
            host.Run(() => host.Control.SendMessageFromScript("O que dizem os anexos?"));
            // The reply must list both names in the order they were attached.
            Assert.True(ControlHost.Until(() => RespostaCom(host, "Arquivos: anexo-receitas.txt, anexo-folha.txt")));

            host.Run(() => host.Control.AttachFromPath(caminho));
            Assert.True(StandIn.WaitForLog("/anexo-limpo.txt "));
            System.Threading.Thread.Sleep(1000);
            host.Run(() => host.Control.SendMessageFromScript("O que diz o anexo?"));

            Assert.True(ControlHost.Until(() => RespostaCom(host, "Arquivos: anexo-limpo.txt")));
        }
    }

    [Fact]
    public void ArquivoComAmeacaRecusado()
    {
        using (var host = NovoHost(0, "cli-anexo-ameaca"))
        {
            host.Run(() => host.Control.InitializeConetion());
            var sessao = SessaoDoCliente(host, "cli-anexo-ameaca");

            host.Run(() => host.Control.AttachFromPath(Arquivo("ameaca.txt", Eicar)));

            // The refusal appears as a message box titled "Anexar arquivo". It is closed on the
            // host thread so the test can finish.
            var caixa = host.Esperar(f => f.Text == "Anexar arquivo");
            Assert.Contains(ErroMensagens.ArquivoFalhaSeguranca, host.Run(() => ControlHost.TextoDaMensagem(caixa)));
            host.Run(() => caixa.Close());
            // The storage PUT under this session's prefix must record the threat status from the
            // scan.
            Assert.Contains(StandIn.Log, l => l.Contains("PUT storage " + sessao + "/") && l.Contains("scan=THREATS_FOUND"));
        }
    }

    [Fact]
    public void PlanejadorEnviaOArquivoComAMensagemInicialEDesenhaAResposta()
    {
        var caminho = Arquivo("plano.json", "{\"receita\": 100}");
        // Mode 5 takes the file before start and sends it with the initial message, so no question
        // is typed. The reply is given 30000 ms.
        using (var host = NovoHost(5, "cli-anexo-planejador", c => c.AttachFromPath(caminho)))
        {
            host.Run(() => host.Control.InitializeConetion());

            Assert.True(ControlHost.Until(() => RespostaCom(host, "Arquivos: plano.json"), 30000));
        }
    }

    [Fact]
    public void DoisArquivosChegamAoHostEmOrdemETerminamEmOnApply()
    {
        var resultados = new List<string>();
        var etapas = new List<string>();
        bool aplicado = false;
        var caminhos = Arquivo("primeiro.json", "{\"a\":1}") + "|" + Arquivo("segundo.json", "{\"b\":2}");
        using (var host = NovoHost(7, "cli-anexo-dois", c =>
        {
            // Notices with an "etapa" key are only collected. Each other payload is a per-file
            // result, which is answered with validated:true. Two results are expected, in file
            // order, before OnApply fires.
            c.OnValidateContent += json =>
            {
                if (json.Contains("\"etapa\""))
                {
                    etapas.Add(json);
                    return;
                }
                resultados.Add(json);
                c.NotifyValidationResult("{\"validated\":true}");
            };
            c.OnApply += () => aplicado = true;
            c.AttachFromPath(caminhos);
        }))
        {
            host.Run(() => host.Control.InitializeConetion());

            Assert.True(ControlHost.Until(() => aplicado, 60000));
            Assert.Equal(2, resultados.Count);
            Assert.Contains("primeiro.json", resultados[0]);
            Assert.Contains("segundo.json", resultados[1]);
            Assert.NotEmpty(etapas);
        }
    }

    [Fact]
    public void DashboardSobeOsArquivosDoHostAntesDeEnviarAPergunta()
    {
        var caminho = Arquivo("painel.json", "{\"vendas\": 10}");
        using (var host = NovoHost(9, "cli-anexo-dashboard",
            c => c.OnValidateContent += pergunta => c.NotifyValidationResult(caminho)))
        {
            host.Run(() => host.Control.InitializeConetion());
            SessaoDoCliente(host, "cli-anexo-dashboard");
            var c = host.Control;

            var contexto = (IChatAttachmentContext)c;
            // Drives the dashboard path directly. The helper validates through c.ValidateContent
            // and sends through SendMessageFromScript, and the reply must name painel.json.
            host.Run(() => contexto.ChatUIHelper.TryHandleDashboardUserMessage(contexto.WebBrowser, "Quanto vendemos?", null, null, c.ValidateContent, c.SendMessageFromScript));

            Assert.True(ControlHost.Until(() => RespostaCom(host, "Arquivos: painel.json"), 30000));
        }
    }

    [Theory]
    [InlineData("Pronto:\n```json\n{\"a\": 1}\n```", false, "{\"a\":1}")]
    [InlineData("Resultado {\"b\": [1, 2]} fim", false, "{\"b\":[1,2]}")]
    [InlineData("sem json", false, "{\"conteudo\":\"sem json\"}")]
    [InlineData("falha simulada", true, "{\"erro\":\"falha simulada\"}")]
    public void JsonTiradoDaRespostaDoAgente(string resposta, bool erro, string esperado)
    {
        // JSON is taken from a fenced block or from braces inside the text and rewritten
        // compactly. Text without JSON is wrapped as conteudo, and with the error flag it is
        // wrapped as erro.
        Assert.Equal(esperado, new ChatAttachmentHandler(null, null).GetParsedJsonFromAgentResponse(resposta, erro));
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(2, false)]
    [InlineData(4, true)]
    [InlineData(5, true)]
    [InlineData(7, true)]
    [InlineData(8, true)]
    [InlineData(9, true)]
    public void AnexoDesligadoNosModosEmQueOHostDaOsArquivos(int modo, bool desligado)
    {
        // Only the mode matters here. The handler gets the control and null, and modes 0 and 2
        // keep attach while the other listed modes disable it.
        using (var host = new ControlHost(c => c.SetMode(modo)))
        {
            Assert.Equal(desligado, host.Run(() => new ChatAttachmentHandler(host.Control, null).IsAttachDisabledForCurrentMode()));
        }
    }

    [Fact]
    public void RespostaPendenteEVerificacaoEntreguesAQuemEspera()
    {
        // Uses the providers without a control: authenticate, open a session for a fixed customer
        // and agent, then connect the socket with that token.
        var provider = new ChatProvider(StandIn.Url);
        var token = provider.AuthenticateAsync("token-anexo", "dominioai").Result;
        var sessao = provider.CreateSessionAsync("cli-anexo-pendente", "agente-padrao").Result;
        using (var socket = new WebSocketProvider(WebSocketProvider.DeriveWebSocketUrl(StandIn.Url), null))
        {
            socket.ConnectAsync(token).Wait();
            // The sender receives the socket, a null value and the session through delegates
            // rather than as values.
            var sender = new AutoAttachSender(provider, () => socket, () => null, () => sessao);
            var resposta = new ChatResponse { Success = true, Message = "entregue" };

            // With nothing pending the call returns false. Once SendAsync is waiting, the same
            // response completes it and comes back as the identical object.
            Assert.False(sender.TryCompletePendingResponse(resposta));
            var envio = sender.SendAsync("oi", null);
            Assert.True(sender.TryCompletePendingResponse(resposta));
            Assert.Same(resposta, envio.Result);

            // A scan result delivered before anyone waits is still found by WaitForFileScanAsync
            // for that id. An id never reported returns null after the 100 ms wait.
            sender.NotifyFileScanResult(new FileScanResultEventArgs { FileId = "f1", ScanStatus = "THREATS_FOUND" });
            Assert.True(sender.WaitForFileScanAsync("f1", 1000).Result.IsThreat);
            Assert.Null(sender.WaitForFileScanAsync("f2", 100).Result);
        }
    }
}
