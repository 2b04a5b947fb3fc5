using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using BelviLor.Core;
using BelviLor.Core.Coleta;
using BelviLor.Core.Vinculos;
using BelviLor.UI;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

public class ColetaTests
{
    private const string Chave = @"SOFTWARE\Domínio Sistemas Ltda.\DominioAtendimento\SolbenorAI";

    // ---- rules ---------------------------------------------------------------------------

    [Fact]
    public void Turnos_PareiamPerguntasERespostasEContamAsSobras()
    {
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

        Assert.Equal(new[] { "p1|r1|q1|a1", "p4|r4|q4|a4" },
            m.Turnos.Select(t => t.Pergunta + "|" + t.Resposta + "|" + t.IdPergunta + "|" + t.IdResposta));
        Assert.Equal(2.5, m.Turnos[0].TempoS);
        Assert.Equal(2, m.PerguntasSemResposta);
        Assert.Equal(1, m.RespostasNaoProcessadas);
        Assert.Equal(1, m.RespostasSemPergunta);
    }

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
        var longo = ColetaGoldenCaso.NomeSeguro(new string('x', 200) + ".pdf");
        var nomes = ColetaGoldenCaso.NomesUnicos(new[] { "a.txt", "A.txt", "a.txt", longo, longo });

        Assert.Equal(new[] { "a.txt", "A (2).txt", "a (3).txt" }, nomes.Take(3));
        Assert.EndsWith(" (2).pdf", nomes[4]);
        Assert.All(nomes, n => Assert.True(ColetaGoldenStore.NomeDeAnexoValido(n), n));
        Assert.Equal(150, nomes[3].Length);
    }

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
        var primeira = ColetaGoldenSessoes.PastaDaSessao("Alia Vínculos!", sessao, new DateTime(2026, 1, 2, 3, 4, 5));
        var depois = ColetaGoldenSessoes.PastaDaSessao("Alia Vínculos!", sessao, DateTime.Now);
        var outra = ColetaGoldenSessoes.PastaDaSessao("Alia Vínculos!", Guid.NewGuid().ToString(), new DateTime(2026, 1, 2, 3, 4, 5));

        Assert.StartsWith("20260102-030405_alia-v-nculos_", primeira);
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
        var arquivo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelviLor", "coleta-golden.log");
        var marca = "teste-" + Guid.NewGuid().ToString("N");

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
        var vinculo = new ColetaGoldenVinculo(planos, new[] { contas, Path.Combine(raiz, "sumiu.toon") });
        var diagnostico = new VinculacaoDiagnostico { Grupo = "G1", Lotes = 2, LotesComFalha = 1 };
        diagnostico.Descartes.Add("conta 9 sem plano");
        vinculo.RegistrarLote(contas, "{\"vinculos\":[]}", diagnostico, 1.5);
        vinculo.RegistrarLote(contas, "{\"vinculos\":[1]}", null, null);

        var pasta = vinculo.Gravar(new ColetaGoldenStore(Path.Combine(raiz, "golden")), "sessao-v",
            new JObject { ["input_tokens"] = 7 }, "1.2.3", DateTime.Now);

        var caso = JObject.Parse(File.ReadAllText(Path.Combine(pasta, "caso.json")));
        Assert.Equal(1, (int)caso["formato"]);
        Assert.Equal(ColetaGoldenVinculo.Solucao, (string)caso["solucao"]);
        Assert.Equal(2, caso["turnos"].Count());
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

    // ---- helpers -------------------------------------------------------------------------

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
        using (var chave = raiz.CreateSubKey(Chave))
        {
            var antes = chave.GetValue(nome);
            try
            {
                if (valor == null) { chave.DeleteValue(nome, false); } else { chave.SetValue(nome, valor); }
                acao();
            }
            finally
            {
                if (antes == null) { chave.DeleteValue(nome, false); } else { chave.SetValue(nome, antes); }
            }
        }
    }
}
