/*
 * Tests the golden-collection code from two sides: pure rules (pairing proxy messages into turns,
 * picking the marked turn, file and folder naming, summary masking) and end-to-end jobs that drive
 * the ActiveX control through ControlHost against the StandIn proxy. The job tests set registry
 * values with ComRegistro, which restores them afterwards, then read the written caso.json,
 * trace.json and anexos back from disk. Several tests share on-disk state: the collection log
 * under LocalApplicationData, and registry values under Chave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using BelviLor.Core;
using BelviLor.Core.Coleta;
using BelviLor.Core.Models;
using BelviLor.Core.Vinculos;
using BelviLor.UI;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

public class ColetaTests
{
    /// <summary>
    /// Subkey opened under both LocalMachine and CurrentUser; every registry value these tests
    /// change is set and restored under it.
    /// </summary>
    private const string Chave = @"SOFTWARE\Domínio Sistemas Ltda.\DominioAtendimento\SolbenorAI";

    // ---- rules ---------------------------------------------------------------------------

    [Fact]
    public void Turnos_PareiamPerguntasERespostasEContamAsSobras()
    {
        // Timeline built for the expected counts: a0 comes before any question, q2 is PENDING and
        // is followed by another question, a3 has ERROR status, and q5 is PENDING at the end.
        var mensagens = new JArray(
            Msg("a0", "AGENT", "COMPLETED", "orfa", "2026-01-01T10:00:00Z"),
            Msg("q1", "CLIENT", "COMPLETED", "p1", "2026-01-01T10:00:01Z"),
            Msg("a1", "AGENT", "COMPLETED", "r1", "2026-01-01T10:00:03.5Z"),
            Msg("q2", "CLIENT", "PENDING", "p2", "2026-01-01T10:00:04Z"),
            Msg("q3", "CLIENT", "COMPLETED", "p3", "2026-01-01T10:00:05Z"),
            Msg("a3", "AGENT", "ERROR", "falhou", "2026-01-01T10:00:06Z"),
            Msg("q4", "CLIENT", "COMPLETED", "p4", "2026-01-01T10:00:07Z"),
            Msg("a4", "AGENT", "COMPLETED", "r4", "2026-01-01T10:00:08Z"),
            Msg("q5", "CLIENT", "PENDING", "p5", "2026-01-01T10:00:09Z"));

        var m = ColetaGoldenCaso.TurnosDasMensagensDoProxy(mensagens);

        // Only q1/a1 and q4/a4 form turns; the pair holding the ERROR answer a3 is not kept as a
        // turn.
        Assert.Equal(new[] { "p1|r1|q1|a1", "p4|r4|q4|a4" },
            m.Turnos.Select(t => t.Pergunta + "|" + t.Resposta + "|" + t.IdPergunta + "|" + t.IdResposta));
        // TempoS is answer time minus question time: 10:00:03.5 minus 10:00:01 gives 2.5 seconds.
        Assert.Equal(2.5, m.Turnos[0].TempoS);
        // Two questions left without an answer, the ERROR answer counted as unprocessed, and a0
        // counted as an answer without a question.
        Assert.Equal(2, m.PerguntasSemResposta);
        Assert.Equal(1, m.RespostasNaoProcessadas);
        Assert.Equal(1, m.RespostasSemPergunta);
    }

    /// <summary>
    /// A matching answer id gives that turn's index; an unknown or null id falls back to the last
    /// turn (index 1) and reports usouUltima.
    /// </summary>
    [Theory]
    [InlineData("a1", 0, false)]
    [InlineData("outra", 1, true)]
    [InlineData(null, 1, true)]
    public void Marcado_EhOTurnoDaRespostaClicadaOuOUltimo(string id, int esperado, bool ultima)
    {
        var turnos = new List<TurnoColetado>
        {
            new TurnoColetado { IdResposta = "a1" },
            new TurnoColetado { IdResposta = "a2" },
        };

        Assert.Equal(esperado, ColetaGoldenCaso.IndiceDoMarcado(turnos, id, out bool usouUltima));
        Assert.Equal(ultima, usouUltima);
    }

    /// <summary>
    /// Each of ':', '/', '?' and '*' becomes '_'; a name of only dots and spaces becomes "arquivo";
    /// a trailing dot and space are trimmed.
    /// </summary>
    [Theory]
    [InlineData("rel:1/2?*.txt", "rel_1_2__.txt")]
    [InlineData("  ..  ", "arquivo")]
    [InlineData("nota. ", "nota")]
    public void NomeSeguro_TiraOQueOWindowsRecusa(string nome, string esperado)
    {
        Assert.Equal(esperado, ColetaGoldenCaso.NomeSeguro(nome));
    }

    [Fact]
    public void Nomes_LongosEncurtamERepetidosGanhamNumero()
    {
        // NomeSeguro already cuts the 204-character name down; NomesUnicos keeps it at 150
        // characters, which the assertion below checks.
        var longo = ColetaGoldenCaso.NomeSeguro(new string('x', 200) + ".pdf");
        // Duplicates are found ignoring case: "A.txt" clashes with "a.txt" and becomes "A
        // (2).txt", keeping its own casing, and the third becomes "a (3).txt".
        var nomes = ColetaGoldenCaso.NomesUnicos(new[] { "a.txt", "A.txt", "a.txt", longo, longo });

        Assert.Equal(new[] { "a.txt", "A (2).txt", "a (3).txt" }, nomes.Take(3));
        Assert.EndsWith(" (2).pdf", nomes[4]);
        // Every produced name, including the suffixed long one, must pass the store's own
        // attachment-name check.
        Assert.All(nomes, n => Assert.True(ColetaGoldenStore.NomeDeAnexoValido(n), n));
        Assert.Equal(150, nomes[3].Length);
    }

    /// <summary>
    /// A CPF is masked whether formatted or given as 11 bare digits, while a 12-digit number is
    /// left alone; an e-mail is masked but the sentence's final dot stays; text over the limit is
    /// cut and gets "...".
    /// </summary>
    [Theory]
    [InlineData("cpf 123.456.789-09, ok", 100, "cpf ***.***.***-**, ok")]
    [InlineData("cpf 12345678909", 100, "cpf ***.***.***-**")]
    [InlineData("conta 123456789012", 100, "conta 123456789012")]
    [InlineData("fale com joao.silva@ex.com.br.", 100, "fale com ***@***.")]
    [InlineData("abcdef", 3, "abc...")]
    public void Resumo_MascaraCpfEEmailECorta(string texto, int limite, string esperado)
    {
        Assert.Equal(esperado, ColetaGoldenCaso.TextoParaResumo(texto, limite));
    }

    [Fact]
    public void PastaDaSessao_EstavelPorSessaoEAceitaPeloArmazem()
    {
        var sessao = Guid.NewGuid().ToString();
        // The name starts with the first call's timestamp (yyyyMMdd-HHmmss) and then a slug of the
        // label: "Rede Fácil!" becomes "rede-f-cil", with the accented letter replaced by '-' and
        // the trailing '!' dropped.
        var primeira = ColetaGoldenSessoes.PastaDaSessao("Rede Fácil!", sessao, new DateTime(2026, 1, 2, 3, 4, 5));
        // A later call with the same session must return the first folder, so the timestamp is not
        // taken from the new time.
        var depois = ColetaGoldenSessoes.PastaDaSessao("Rede Fácil!", sessao, DateTime.Now);
        var outra = ColetaGoldenSessoes.PastaDaSessao("Rede Fácil!", Guid.NewGuid().ToString(), new DateTime(2026, 1, 2, 3, 4, 5));

        Assert.StartsWith("20260102-030405_rede-f-cil_", primeira);
        Assert.True(ColetaGoldenStore.NomeDePastaValido(primeira), primeira);
        Assert.Equal(primeira, depois);
        Assert.NotEqual(primeira, outra);
    }

    // ---- jobs ----------------------------------------------------------------------------

    [Theory]
    [InlineData(null, true)]
    [InlineData("0", false)]
    public void Log_GravaSalvoComLogAIZero(string logAI, bool grava)
    {
        // The collection log lives in a fixed per-user file shared by all runs, so each case
        // searches it for its own unique marker rather than checking that the file exists.
        var arquivo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelviLor", "coleta-golden.log");
        var marca = "teste-" + Guid.NewGuid().ToString("N");

        // With logAI absent the entry is written; with logAI "0" it is not.
        ComRegistro(Registry.LocalMachine, "logAI", logAI, () => ColetaGoldenLog.Registrar(marca));

        Assert.Equal(grava, File.Exists(arquivo) && File.ReadAllText(arquivo).Contains(marca));
    }

    [Fact]
    public void Vinculo_GravaOCasoComTurnosDiagnosticosEArquivos()
    {
        var raiz = PastaTemporaria();
        var planos = Path.Combine(raiz, "planos.toon");
        var contas = Path.Combine(raiz, "contas.toon");
        File.WriteAllText(planos, "planos");
        File.WriteAllText(contas, "contas");
        // sumiu.toon is never created, so it must show up under anexos_omitidos and not be copied.
        var vinculo = new ColetaGoldenVinculo(planos, new[] { contas, Path.Combine(raiz, "sumiu.toon") });
        var diagnostico = new VinculacaoDiagnostico { Grupo = "G1", Lotes = 2, LotesComFalha = 1 };
        diagnostico.Descartes.Add("conta 9 sem plano");
        // Two batches for the same file make two turns; the second has no diagnostic and no time,
        // so its diagnostico is written as null.
        vinculo.RegistrarLote(contas, "{\"vinculos\":[]}", diagnostico, 1.5);
        vinculo.RegistrarLote(contas, "{\"vinculos\":[1]}", null, null);

        // The trailing arguments are session id, session metrics, a version string and a
        // timestamp; the metrics object is written as metricas_sessao.
        var pasta = vinculo.Gravar(new ColetaGoldenStore(Path.Combine(raiz, "golden")), "sessao-v",
            new JObject { ["input_tokens"] = 7 }, "1.2.3", DateTime.Now);

        var caso = JObject.Parse(File.ReadAllText(Path.Combine(pasta, "caso.json")));
        Assert.Equal(1, (int)caso["formato"]);
        Assert.Equal(ColetaGoldenVinculo.Solucao, (string)caso["solucao"]);
        Assert.Equal(2, caso["turnos"].Count());
        // The question text for a batch is derived from the batch file and the plan file, so the
        // test compares against the same helper.
        Assert.Equal(ColetaGoldenVinculo.PerguntaDoLote(contas, planos), (string)caso["turnos"][0]["pergunta"]);
        Assert.Equal("{\"vinculos\":[]}", (string)caso["turnos"][0]["resposta"]);
        Assert.Equal(1, (int)caso["turnos"][0]["diagnostico"]["lotes_com_falha"]);
        Assert.Equal("conta 9 sem plano", (string)caso["turnos"][0]["diagnostico"]["descartes"][0]);
        Assert.Null(caso["turnos"][1]["diagnostico"]);
        Assert.Equal(new[] { "planos.toon", "contas.toon" }, caso["anexos"].Values<string>());
        Assert.Equal(new[] { "sumiu.toon" }, caso["anexos_omitidos"].Values<string>());
        Assert.Equal(7, (int)caso["metricas_sessao"]["input_tokens"]);
        Assert.Equal("contas", File.ReadAllText(Path.Combine(pasta, "anexos", "contas.toon")));
    }

    [Fact]
    public void SalvarNoGolden_GravaCasoAnexosETraceEAtualizaAMesmaPasta()
    {
        var raiz = PastaTemporaria();
        // Collection is switched on in LocalMachine, and the saved-folder value is removed from
        // CurrentUser so that the folder typed in the form is the one that gets stored.
        ComRegistro(Registry.LocalMachine, "coletaGoldenAI", "1", () =>
        ComRegistro(Registry.CurrentUser, "coletaGoldenPastaAI", null, () =>
        {
            using (var host = Iniciar(0, out string sessao))
            {
                // The CPF in this first question must come out masked in caso.json.
                Perguntar(sessao, "meu cpf é 123.456.789-09");
                var clicada = Perguntar(sessao, "segunda pergunta");
                var ultima = Perguntar(sessao, "terceira pergunta");
                // The original is registered under a name containing '?', which the store writes
                // as "nota_.txt" while caso.json keeps the name as given.
                ColetaGoldenSessoes.RegistrarOriginal(sessao, "nota?.txt", Encoding.UTF8.GetBytes("conteudo"));

                // Saving from the second answer marks turn 1; the form opens asynchronously and
                // Salvar waits for it.
                host.Run(() => host.Control.SalvarNoGolden(clicada));
                Salvar(host, "Boa", raiz);
                // The folder name is recomputed from the session, which gives the same name as at
                // save time, as the PastaDaSessao test shows.
                var arquivo = Path.Combine(raiz, ColetaGoldenSessoes.PastaDaSessao("alia-chat", sessao, DateTime.Now), "caso.json");
                Assert.True(ControlHost.Until(() => File.Exists(arquivo)));
                var caso = JObject.Parse(File.ReadAllText(arquivo));
                Assert.Equal(1, (int)caso["formato"]);
                Assert.Equal(sessao, (string)caso["sessao"]);
                Assert.Equal(1, (int)caso["turno_marcado"]);
                Assert.Equal("boa", (string)caso["avaliacao"]);
                Assert.Equal(3, caso["turnos"].Count());
                Assert.Equal("meu cpf é ***.***.***-**", (string)caso["turnos"][0]["pergunta"]);
                Assert.Equal(new[] { "nota?.txt" }, caso["anexos"].Values<string>());
                var pasta = Path.GetDirectoryName(arquivo);
                Assert.Equal("conteudo", File.ReadAllText(Path.Combine(pasta, "anexos", "nota_.txt")));
                var trace = JObject.Parse(File.ReadAllText(Path.Combine(pasta, "trace.json")));
                // Each CLIENT and AGENT message in the trace carries the index of the turn it
                // belongs to, two per turn.
                Assert.Equal(new int?[] { 0, 0, 1, 1, 2, 2 }, trace["mensagens"].Select(m => (int?)m["turno"]));
                // After the save, the folder chosen in the form becomes the resolved collection
                // folder.
                Assert.Equal(raiz, DominioAIEnvironment.ResolvePastaColetaGolden());

                // Second save in the same conversation: the same folder, now the last answer marked.
                host.Run(() => host.Control.SalvarNoGolden(ultima));
                // Passing null leaves the folder box as it is, so the save must land in the same
                // folder.
                Salvar(host, "Ruim", null);
                // Polled because the rewrite happens in the background after Salvar returns.
                Assert.True(ControlHost.Until(() => (string)JObject.Parse(File.ReadAllText(arquivo))["avaliacao"] == "ruim"));
                Assert.Equal(2, (int)JObject.Parse(File.ReadAllText(arquivo))["turno_marcado"]);
                Assert.Single(Directory.GetDirectories(raiz));
            }
        }));
    }

    /// <summary>
    /// Mode 8 is outside collection; a "#falha" question leaves no completed answer; an empty
    /// question instead switches to a config that never exchanged the token, so the proxy answers
    /// 401.
    /// </summary>
    [Theory]
    [InlineData(8, null, "Este modo do chat não entra na coleta do golden.")]
    [InlineData(0, "#falha", "Não há nenhuma resposta concluída nesta conversa para salvar.")]
    [InlineData(0, "", "Não foi possível ler a conversa no proxy: o proxy respondeu 401")]
    public void SalvarNoGolden_AvisaENaoAbreOForm(int modo, string pergunta, string aviso)
    {
        ComRegistro(Registry.LocalMachine, "coletaGoldenAI", "1", () =>
        {
            using (var host = Iniciar(modo, out string sessao))
            {
                if (!string.IsNullOrEmpty(pergunta))
                {
                    Perguntar(sessao, pergunta);
                }
                else if (pergunta != null)
                {
                    // A new provider that never exchanged the token: the proxy refuses the read.
                    host.Run(() => host.Control.SetConfig(new AIChatConfig { ApiBaseUrl = StandIn.Url, CustomerId = "c" }));
                }

                host.Run(() => host.Control.SalvarNoGolden("qualquer"));
                // The warning is a message box sharing the form's title, so the form type is
                // excluded to tell them apart.
                var mensagem = host.Esperar(f => f.Text == "Salvar no golden" && !(f is ColetaGoldenForm));
                var texto = host.Run(() => ControlHost.TextoDaMensagem(mensagem));
                host.Run(() => mensagem.Close());

                Assert.StartsWith(aviso, texto);
                // Waits a full second to make sure the collection form never opens after the
                // warning.
                Assert.False(ControlHost.Until(() => host.Run(() => Application.OpenForms.OfType<ColetaGoldenForm>().Any()), 1000));
            }
        });
    }

    [Fact]
    public void ClearSession_EsqueceOsOriginaisDaSessao()
    {
        using (var host = Iniciar(0, out string sessao))
        {
            ColetaGoldenSessoes.RegistrarOriginal(sessao, "a.txt", new byte[] { 1 });

            // ClearSession must drop the originals registered for the session.
            host.Run(() => host.Control.ClearSession());

            Assert.Empty(ColetaGoldenSessoes.OriginaisRegistrados(sessao));
        }
    }

    // ---- helpers -------------------------------------------------------------------------

    /// <summary>Starts the control in a mode against the stand-in; in a chat mode waits for its session.</summary>
    private static ControlHost Iniciar(int modo, out string sessao)
    {
        var cliente = "coleta-" + Guid.NewGuid().ToString("N");
        var host = new ControlHost(c =>
        {
            c.SetApiBaseUrl(StandIn.Url);
            c.SetCustomerId(cliente);
            c.SetOnvioToken("token-coleta");
            c.SetMode(modo);
        });
        host.Run(() => host.Control.InitializeConetion());
        sessao = null;
        // Only mode 0 opens a chat session; in the other modes sessao stays null.
        if (modo == 0)
        {
            Assert.True(StandIn.WaitForLog("customer=" + cliente));
            // The session id is the fourth space-separated field of the log line, with its
            // "session=" prefix removed.
            sessao = StandIn.Log.First(l => l.EndsWith("customer=" + cliente)).Split(' ')[3].Substring("session=".Length);
        }
        return host;
    }

    /// <summary>One question and answer held by the stand-in; returns the AGENT message id (null on failure).</summary>
    private static string Perguntar(string sessao, string pergunta)
    {
        using (var http = new HttpClient())
        {
            // Each call exchanges a long-lived token for a bearer token, as the control does,
            // before posting the message.
            var token = (string)Post(http, "/auth/partner-token", new JObject { ["partner_hash"] = "h" }, "UDSLongToken t")["token"];
            // The CLIENT message is posted as PENDING and then the agent is invoked on the same
            // prompt, which gives one question and answer pair.
            Post(http, "/message", new JObject { ["id"] = sessao, ["sender"] = "CLIENT", ["content"] = pergunta, ["status"] = "PENDING" }, "Bearer " + token);
            return (string)Post(http, "/agent/" + sessao + "/invoke", new JObject { ["prompt"] = pergunta, ["files"] = new JArray() }, "Bearer " + token)["message_id"];
        }
    }

    private static JObject Post(HttpClient http, string caminho, JObject corpo, string autorizacao)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, StandIn.Url + caminho)
        {
            Content = new StringContent(corpo.ToString(), Encoding.UTF8, "application/json"),
        };
        // TryAddWithoutValidation puts the custom "UDSLongToken" scheme into the header without
        // HttpClient parsing its format.
        req.Headers.TryAddWithoutValidation("Authorization", autorizacao);
        // Blocks on .Result; the test thread is not the UI thread, so this cannot deadlock the
        // form.
        return JObject.Parse(http.SendAsync(req).Result.Content.ReadAsStringAsync().Result);
    }

    /// <summary>Answers the open collection form as a user: rating, folder (when given), Save; then closes it.</summary>
    private static void Salvar(ControlHost host, string avaliacao, string pasta)
    {
        var form = host.Esperar(f => f is ColetaGoldenForm);
        host.Run(() =>
        {
            Controles(form).OfType<RadioButton>().First(r => r.Text == avaliacao).Checked = true;
            if (pasta != null)
            {
                // The folder box is read-only, so its text is set directly instead of being typed.
                Controles(form).OfType<TextBox>().First(t => t.ReadOnly && !t.Multiline).Text = pasta;
            }
            Controles(form).OfType<Button>().First(b => b.Text == "Salvar").PerformClick();
        });
        // An enabled "Fechar" button is taken as the sign that the save finished.
        Assert.True(ControlHost.Until(() => host.Run(() => Controles(form).OfType<Button>().Any(b => b.Text == "Fechar" && b.Enabled))));
        host.Run(() => form.Close());
        Assert.True(ControlHost.Until(() => host.Run(() => !Application.OpenForms.OfType<ColetaGoldenForm>().Any())));
    }

    private static IEnumerable<Control> Controles(Control raiz)
    {
        // Walks depth-first, yielding each parent before its children, so controls inside panels
        // and group boxes are found too.
        foreach (Control c in raiz.Controls)
        {
            yield return c;
            foreach (var filho in Controles(c)) { yield return filho; }
        }
    }



    private static JObject Msg(string id, string remetente, string status, string texto, string quando)
    {
        return new JObject
        {
            ["id"] = id, ["session_id"] = "s1", ["sender"] = remetente, ["status"] = status,
            ["content"] = texto, ["created_at"] = DateTime.Parse(quando).ToUniversalTime(),
        };
    }

    private static string PastaTemporaria()
    {
        var pasta = Path.Combine(Path.GetTempPath(), "coleta-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        return pasta;
    }

    /// <summary>Runs with a registry value set (null: removed), then puts the old one back.</summary>
    private static void ComRegistro(RegistryKey raiz, string nome, string valor, Action acao)
    {
        object antes;
        // CreateSubKey also opens the key when it already exists; a missing value reads as null,
        // and putting null back removes it.
        using (var chave = raiz.CreateSubKey(Chave))
        {
            antes = chave.GetValue(nome);
        }
        try
        {
            Gravar(raiz, nome, valor);
            acao();
        }
        finally
        {
            // Runs in finally so that a failing assertion still restores the machine's previous
            // value.
            Gravar(raiz, nome, antes);
        }
    }

    private static void Gravar(RegistryKey raiz, string nome, object valor)
    {
        using (var chave = raiz.CreateSubKey(Chave))
        {
            // DeleteValue with false does not throw when the value is already absent.
            if (valor == null) { chave.DeleteValue(nome, false); } else { chave.SetValue(nome, valor); }
        }
    }
}
