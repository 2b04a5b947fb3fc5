/*
 * Exercises the formula and rubric chat helpers, and the control in modes 2 and 1. Formula text is
 * normalized before it reaches the host for validation. Answers that hold a fenced formula or
 * rubric JSON gain a substitution button or a confirmation card. The host's validation results
 * decide whether OnApply fires. Tests that need the control go through ControlHost and poll with
 * ControlHost.Until. The other tests call the helpers' static or public members directly.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BelviLor.UI;
using Newtonsoft.Json.Linq;
using Xunit;

public class FormulasRubricasTests
{
    /// <summary>
    /// The normalized rubric JSON the tests expect byte for byte, including its Base64 form, so key
    /// order and the absence of spaces matter.
    /// </summary>
    private const string Rubrica = "{\"codigo\":101,\"descricao\":\"Hora extra 50%\"}";

    /// <summary>
    /// Wraps BuildFinalMessageHtml in a public method so a final assistant message can be rendered
    /// for a given id without a browser.
    /// </summary>
    private sealed class Formulas : ChatUIHelperFormulas
    {
        public string Final(string id, string content) { return BuildFinalMessageHtml(id, content); }
    }

    private sealed class Rubricas : ChatUIHelperRubricas
    {
        public string Final(string id, string content) { return BuildFinalMessageHtml(id, content); }
    }

    [Fact]
    public void Formulas_AFormulaVaiAoHostEAplicaSoQuandoValidada()
    {
        // Both handlers only record calls, so the asserts can see what reached the host and how
        // often apply ran.
        var validadas = new List<string>();
        int aplicadas = 0;
        using (var host = new ControlHost(c =>
        {
            // Mode 2 is the mode in which this test expects formula validation to reach
            // OnValidateContent.
            c.SetMode(2);
            c.OnValidateContent += validadas.Add;
            c.OnApply += () => aplicadas++;
        }))
        {
            // The fenced text with trailing spaces is normalized first, so the handler receives
            // "BASE * 3" with the fences and padding removed.
            host.Run(() => host.Control.ValidateContent(ChatUIHelperFormulas.NormalizeFormulaTextForHost("```\nBASE * 3  \n```")));
            Assert.Equal(new[] { "BASE * 3" }, validadas);

            // A false result comes first to show that it does not apply; only the later true
            // result leads to OnApply.
            host.Control.NotifyValidationResult("{\"validated\":false}");
            host.Control.NotifyValidationResult("{\"validated\":true}");
            Assert.True(ControlHost.Until(() => aplicadas > 0));
            // After the operation result, the pause leaves time for any second apply, and the
            // count must still be 1.
            host.Control.NotifyOperationResult(true);
            Thread.Sleep(300);
            Assert.Equal(1, aplicadas);
        }
    }

    [Fact]
    public void Formulas_APrimeiraMensagemCitaAFormulaEditada()
    {
        var helper = new ChatUIHelperFormulas();
        // The field name and current formula are given, so the opening message must name the field
        // and carry the formula in a block that normalizes back to it.
        helper.SetEditContext("Salário", "BASE * 2");

        var mensagem = helper.GetAutoInitialMessage(null, null);

        Assert.Contains("Salário", mensagem);
        Assert.Equal("BASE * 2", ChatUIHelperFormulas.NormalizeFormulaTextForHost(mensagem));
    }

    [Fact]
    public void Formulas_RespostaComFormulaGanhaOBotaoSubstituir()
    {
        var helper = new Formulas();

        // In the rendered html, the > is escaped to &gt; and each quote appears as a backslash
        // followed by &quot;, which is what the next asserts look for.
        var html = helper.Final("f1", "Sugestão:\n```\nSE BASE > 0 ENTAO \"ok\"\n```");

        Assert.Contains("confirmFormulaSubstitution", html);
        Assert.Contains("SE BASE &gt; 0 ENTAO \\&quot;ok\\&quot;", html);
        Assert.DoesNotContain("confirmFormulaSubstitution", helper.Final("f2", "Sem fórmula aqui."));
    }

    /// <summary>
    /// A fence counts only when it is closed and holds non-blank text. A language tag after the
    /// opening fence, or an inline fence on one line, still counts.
    /// </summary>
    [Theory]
    [InlineData("Use:\n```\nA + B\n```", true)]
    [InlineData("```formula\nSE X ENTAO 1\n```", true)]
    [InlineData("Inline ```A * 2``` também", true)]
    [InlineData("```\n   \n```", false)]
    [InlineData("``` aberto e nunca fechado", false)]
    [InlineData("Sem bloco nenhum", false)]
    public void Formulas_UmBlocoCercadoComTextoEAFormula(string resposta, bool temFormula)
    {
        Assert.Equal(temFormula, ChatStyleFormulas.HasActualFormulaContent(resposta));
    }

    /// <summary>
    /// Rows show that blank edge lines and trailing spaces go, a non-breaking space becomes a
    /// space, a zero-width space is removed, lines rejoin with CRLF, only the last of several
    /// blocks is kept, and null gives "".
    /// </summary>
    [Theory]
    [InlineData("```\n\nA + B  \r\n\n```", "A + B")]
    [InlineData("SE X\u00A0> 0\nENTAO\u200B 1\r\n", "SE X > 0\r\nENTAO 1")]
    [InlineData("antes ```\nA\n``` depois ```\nB\n```", "B")]
    [InlineData(null, "")]
    public void Formulas_NormalizacaoParaOHost(string texto, string esperado)
    {
        Assert.Equal(esperado, ChatUIHelperFormulas.NormalizeFormulaTextForHost(texto));
    }

    [Fact]
    public void Rubricas_ValidadaSemSemelhantesAplicaETravaAteOResultado()
    {
        int aplicadas = 0;
        using (var host = new ControlHost(c =>
        {
            c.SetMode(1);
            c.OnApply += () => aplicadas++;
        }))
        {
            // The first validated result lists one similar rubric (quantidade 1) and must not
            // apply. The second, with quantidade 0, is the one that applies.
            host.Control.NotifyValidationResult("{\"validated\":true,\"quantidade\":1,\"rubricas\":[" + Rubrica + "]}");
            host.Control.NotifyValidationResult("{\"validated\":true,\"quantidade\":0,\"rubricas\":[]}");
            Assert.True(ControlHost.Until(() => aplicadas > 0));
            host.Control.NotifyOperationResult(true);
            Thread.Sleep(300);
            Assert.Equal(1, aplicadas);
        }
    }

    [Fact]
    public void Rubricas_RespostaComRubricaGanhaOCartaoDeConfirmacao()
    {
        var helper = new Rubricas();
        var resposta = "Proposta:\n```json\n{ \"codigo\": 101, \"descricao\": \"Hora extra 50%\" }\n```";

        // The pending rubric is registered under the same id "r1" that Final renders next; the id
        // "r2" at the end gets no card.
        helper.SetPendingRubricaFromStreaming(resposta, "r1", RubricaResponseParser.ExtractAndBuildNormalizedJson(resposta));
        var html = helper.Final("r1", resposta);

        // The card carries the normalized rubric JSON as UTF-8 Base64 after the RUBRICA_BLOCK:
        // marker.
        Assert.Contains("RUBRICA_BLOCK:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Rubrica)), html);
        Assert.Contains("Podemos seguir?", html);
        Assert.Contains("confirmRubricaValidate", html);
        Assert.DoesNotContain("RUBRICA_BLOCK", helper.Final("r2", "Outra resposta."));
    }

    [Fact]
    public void Rubricas_ListaDeSemelhantesVemDoResultadoDoHost()
    {
        var helper = new ChatUIHelperRubricas();
        // A validated result with two rubrics is kept by the helper, and
        // GetLastRubricasSimilaresJson returns it for rendering.
        helper.TryHandleRubricaValidationResult(ControlHost.NaTela(() => new WebBrowser()), JObject.Parse(
            "{\"validated\":true,\"quantidade\":2,\"rubricas\":[" + Rubrica + ",{\"codigo\":102,\"descricao\":\"Adicional <noturno>\"}]}"));

        var html = ChatUIHelperRubricas.BuildAssistantContentForListarRubricas(ChatStyleRubricas.RenderRubricasList(helper.GetLastRubricasSimilaresJson()));

        // Each similar rubric is listed as "code - description", with angle brackets in the
        // description HTML-escaped.
        Assert.Contains("<li>101 - Hora extra 50%</li>", html);
        Assert.Contains("<li>102 - Adicional &lt;noturno&gt;</li>", html);
        Assert.Contains("confirmRubricaApply", html);
    }

    /// <summary>
    /// A fenced JSON block is found, and so is JSON inside plain text. A non-JSON block is skipped
    /// in favour of the next one. An empty object or an unclosed brace gives null, and
    /// ContentHasRubrica must agree in each row.
    /// </summary>
    [Theory]
    [InlineData("Proposta:\n```json\n{ \"codigo\": 101,\n \"descricao\": \"Hora extra 50%\" }\n```", Rubrica)]
    [InlineData("Você perguntou: {\"codigo\": 101, \"descricao\": \"Hora extra 50%\"}", Rubrica)]
    [InlineData("```\nnão é JSON\n```\n```\n" + Rubrica + "\n```", Rubrica)]
    [InlineData("```json\n{}\n```", null)]
    [InlineData("Nenhuma rubrica { aqui", null)]
    public void Rubricas_JsonDaRubricaExtraidoDaResposta(string resposta, string esperado)
    {
        Assert.Equal(esperado, RubricaResponseParser.ExtractAndBuildNormalizedJson(resposta));
        Assert.Equal(esperado != null, new ChatUIHelperRubricas().ContentHasRubrica(resposta));
    }

    /// <summary>
    /// Columns are rubric mode, host result, then the expected Handled, SetFormulaWarning and
    /// CallApply. An unvalidated result warns, quantidade 0 applies, a list of similar rubrics
    /// neither warns nor applies, and the formulas helper handles nothing.
    /// </summary>
    [Theory]
    [InlineData(true, "{\"validated\":false,\"rubricas\":[]}", true, true, false)]
    [InlineData(true, "{\"validated\":true,\"quantidade\":0}", true, false, true)]
    [InlineData(true, "{\"validated\":true,\"quantidade\":2,\"rubricas\":[" + Rubrica + "]}", true, false, false)]
    [InlineData(false, "{\"validated\":true,\"quantidade\":0}", false, false, false)]
    public void Rubricas_RamosDoResultadoDaValidacao(bool modoRubricas, string resultado, bool tratado, bool aviso, bool aplicar)
    {
        // Declared as the base ChatUIHelper so the same call runs on both helpers.
        ChatUIHelper helper = modoRubricas ? new ChatUIHelperRubricas() : (ChatUIHelper)new ChatUIHelperFormulas();

        var r = helper.TryHandleRubricaValidationResult(ControlHost.NaTela(() => new WebBrowser()), JObject.Parse(resultado));

        Assert.Equal((tratado, aviso, aplicar), (r.Handled, r.SetFormulaWarning, r.CallApply));
        // The pending-registration flag must follow CallApply in every row.
        Assert.Equal(aplicar, helper.GetRubricaCadastroPendente());
    }

    [Fact]
    public void AnalisadorRelatorios_SubmodoZeroEORelatorioGeral()
    {
        // Submode 0 maps to "GERAL".
        Assert.Equal("GERAL", ChatUIHelperAnalisadorRelatorios.SubmodeFromInt(0));
    }
}
