/*
 * Tests PDF export end to end. Perguntar starts a mode 0 control against the StandIn server, waits
 * for its session to be subscribed, sends a question and reads the drawn answer from the helper's
 * history. A save is then started on the UI thread with BeginInvoke, ResponderDialogo fills in or
 * cancels the save form, and TextoDoArquivo waits for the complete file and reads its text through
 * TextoDoPdf. The remaining tests call ChatReportPdfExporter and PdfReportGenerator directly for
 * the empty, cancelled and wrapping cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BelviLor;
using BelviLor.Core.Utils;
using BelviLor.UI;
using Xunit;

public class PdfTests
{
    /// <summary>
    /// The save dialog is found among the open forms by this exact title.
    /// </summary>
    private const string TituloDoDialogo = "Salvar como PDF";

    /// <summary>Mode 0 against the stand-in: asks the question and gives the answer as the chat drew it.</summary>
    private static ControlHost Perguntar(string pergunta, out string resposta)
    {
        // A unique customer id lets the test pick its own session line out of the server log that
        // all tests share.
        var cliente = "cliente-" + Guid.NewGuid().ToString("N");
        var host = new ControlHost(c =>
        {
            c.SetApiBaseUrl(StandIn.Url);
            c.SetCustomerId(cliente);
            c.SetOnvioToken("token-pdf");
            c.SetUser("joao.silva");
            c.SetMode(0);
        });
        host.Run(() => host.Control.InitializeConetion());
        // A user types once the chat is open: the session is subscribed on the socket.
        Assert.True(StandIn.WaitForLog("customer=" + cliente));
        // The session line reads "POST /session 200 session=<id> customer=<cliente>", so word 3 is
        // "session=<id>".
        var sessao = StandIn.Log.Last(l => l.EndsWith("customer=" + cliente)).Split(' ')[3];
        host.EsperarConectado(sessao.Substring("session=".Length));
        host.Run(() => host.Control.SendMessageFromScript(pergunta));
        // The control keeps its helper private; its history shows when the answer has been drawn.
        var helper = (ChatUIHelper)typeof(AIController).GetField("_chatUIHelper", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Control);
        Assert.True(ControlHost.Until(() => host.Run(() => helper.GetConversationHistory().Any(m => m.Item1 == "assistant"))));
        // Runs of whitespace are collapsed to one space so the answer can be compared with the PDF
        // text, which TextoDoPdf collapses the same way.
        resposta = Regex.Replace(host.Run(() => helper.GetConversationHistory().Last().Item2), @"\s+", " ").Trim();
        return host;
    }

    /// <summary>
    /// Answers the save dialog as a user would (Mono draws it as a form): types the path and
    /// saves, or cancels when the path is null.
    /// </summary>
    private static void ResponderDialogo(ControlHost host, string caminho)
    {
        Form dialogo = null;
        // The form is searched for on the UI thread through host.Run, and Until retries until it
        // appears.
        Assert.True(ControlHost.Until(() => (dialogo = host.Run(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == TituloDoDialogo))) != null));
        host.Run(() =>
        {
            if (caminho == null)
            {
                ((Button)dialogo.CancelButton).PerformClick();
                return;
            }
            // The path goes into the combo box whose text ends in ".pdf", the file-name field,
            // before the accept button is clicked.
            dialogo.Controls.OfType<ComboBox>().First(c => c.Text.EndsWith(".pdf")).Text = caminho;
            ((Button)dialogo.AcceptButton).PerformClick();
        });
    }

    /// <summary>The text of the PDF once the file is completely written.</summary>
    private static string TextoDoArquivo(string caminho)
    {
        byte[] pdf = null;
        // Polls until the file exists and, after trailing whitespace, ends in "%%EOF", so a
        // half-written file is never parsed.
        Assert.True(ControlHost.Until(() => File.Exists(caminho) && Encoding.ASCII.GetString(pdf = File.ReadAllBytes(caminho)).TrimEnd().EndsWith("%%EOF")));
        // Deleted before the header check, so a failing assert does not leave the file in the temp
        // folder.
        File.Delete(caminho);
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(pdf));
        return TextoDoPdf(pdf);
    }

    private static string NovoCaminho()
    {
        return Path.Combine(Path.GetTempPath(), "pdf-" + Guid.NewGuid().ToString("N") + ".pdf");
    }

    [Fact]
    public void Salvar_conversa_digitado_no_chat_grava_a_conversa_inteira()
    {
        // A random suffix makes the question unique, so it cannot match text from another run.
        var pergunta = "Qual o prazo da DCTF " + Guid.NewGuid().ToString("N").Substring(0, 6) + "?";
        using (var host = Perguntar(pergunta, out string resposta))
        {
            var caminho = NovoCaminho();
            // The page calls the control on the UI thread; the dialog keeps that call open.
            host.Control.BeginInvoke(new Action(() => host.Control.SendMessageFromScript("Salvar conversa")));
            ResponderDialogo(host, caminho);
            var texto = TextoDoArquivo(caminho);
            // The conversation export must hold both the question and the answer.
            Assert.Contains(pergunta, texto);
            Assert.Contains(resposta, texto);
        }
    }

    [Fact]
    public void Pdf_da_resposta_grava_so_a_ultima_resposta()
    {
        var pergunta = "Como calcular o FGTS " + Guid.NewGuid().ToString("N").Substring(0, 6) + "?";
        using (var host = Perguntar(pergunta, out string resposta))
        {
            var caminho = NovoCaminho();
            // Without a document the page's saveDiagnosticoPdf action cannot arrive; its handler is called instead.
            var salvar = typeof(AIController).GetMethod("SaveSingleMessagePdf", BindingFlags.NonPublic | BindingFlags.Instance);
            host.Control.BeginInvoke(new Action(() => salvar.Invoke(host.Control, null)));
            ResponderDialogo(host, caminho);
            // The single-answer export must hold the answer alone, without the question.
            Assert.Equal(resposta, TextoDoArquivo(caminho).Trim());
        }
    }

    [Fact]
    public void Dialogo_cancelado_nao_grava_nem_da_erro()
    {
        using (var host = new ControlHost())
        {
            var helper = new ChatUIHelper();
            // One user message gives the conversation export something to save, so the dialog does
            // open.
            helper.InjectMessage(null, "user", "pergunta", false, true);
            (bool, string)? resultado = null;
            // resultado stays null until the export returns, and the export returns only after the
            // dialog has been answered.
            host.Control.BeginInvoke(new Action(() => resultado = ChatReportPdfExporter.TryExportLastReportToPdf(helper, null, typeof(ChatUIHelper).Assembly)));
            ResponderDialogo(host, null);
            Assert.True(ControlHost.Until(() => resultado != null));
            // Cancelling gives (false, null): nothing saved and no error text.
            Assert.Equal((false, (string)null), resultado.Value);
        }
    }

    /// <summary>With nothing to save, both exports give the error text and open no dialog.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Nada_para_salvar_da_o_erro(bool soUmaResposta)
    {
        var helper = new ChatUIHelper();
        if (soUmaResposta)
        {
            // A question not yet answered: there is no assistant answer to save.
            helper.InjectMessage(null, "user", "pergunta sem resposta", false, true);
        }
        // The single-message export gets one unanswered question; the conversation export gets an
        // empty helper. Both must fail with a message.
        var (ok, erro) = soUmaResposta
            ? ChatReportPdfExporter.TryExportSingleMessageToPdf(helper, null, typeof(ChatUIHelper).Assembly)
            : ChatReportPdfExporter.TryExportLastReportToPdf(helper, null, typeof(ChatUIHelper).Assembly);
        Assert.False(ok);
        Assert.False(string.IsNullOrEmpty(erro));
    }

    [Theory]
    [InlineData(true, "<body class=\"pdf-export\" ", "<div class=\"message-content\" style=\"border:none;border-radius:0;box-shadow:none;\"><p>x</p></div></div></body></html>")]
    [InlineData(false, "<body class=\"pdf-export pdf-conversation\" ", "sans-serif;\"><p>x</p></body></html>")]
    public void WrapHtmlForPdf_uma_resposta_ou_a_conversa(bool unica, string corpo, string fim)
    {
        // With true, the content is wrapped in a borderless message-content div; with false, the
        // body also gets the pdf-conversation class and no div.
        var html = PdfReportGenerator.WrapHtmlForPdf("<p>x</p>", ".css-do-chat{}", unica);
        Assert.Contains("<style>\n.css-do-chat{}\n", html);
        Assert.Contains(corpo, html);
        Assert.EndsWith(fim, html);
    }

    /// <summary>
    /// The text of a PDF written by wkhtmltopdf: the glyph codes of each Tj read through the
    /// ToUnicode map of the font set by the last Tf.
    /// </summary>
    private static string TextoDoPdf(byte[] pdf)
    {
        // Latin-1 maps each byte to exactly one char, so stream text can be turned back into the
        // very same bytes for inflating.
        var latin1 = Encoding.GetEncoding(28591);
        var objetos = new Dictionary<string, string>();
        // Each "N 0 obj … endobj" body is indexed by N; the lazy match stops at the first endobj.
        foreach (Match m in Regex.Matches(latin1.GetString(pdf), @"(\d+) 0 obj(.*?)endobj", RegexOptions.Singleline))
        {
            var corpo = m.Groups[2].Value;
            var s = Regex.Match(corpo, @"stream\r?\n(.*)endstream", RegexOptions.Singleline);
            if (s.Success && corpo.Contains("/FlateDecode"))
            {
                // DeflateStream reads raw deflate data, so the two-byte zlib header at the start
                // of the stream is skipped.
                using (var z = new DeflateStream(new MemoryStream(latin1.GetBytes(s.Groups[1].Value), 2, s.Groups[1].Length - 2), CompressionMode.Decompress))
                using (var r = new StreamReader(z, latin1))
                {
                    // The dictionary text before "stream" is kept and the inflated content
                    // replaces the stream, so the later regexes can see text operators and CMaps.
                    corpo = corpo.Substring(0, s.Index) + r.ReadToEnd();
                }
            }
            objetos[m.Groups[1].Value] = corpo;
        }
        var mapas = new Dictionary<string, Dictionary<int, string>>();
        // Each font reference such as "/F1 7 0 R" ties a font name to object 7, whose ToUnicode
        // CMap becomes that name's glyph map; a later reference with the same name replaces the
        // map.
        foreach (Match f in Regex.Matches(string.Concat(objetos.Values), @"/(F\d+) (\d+) 0 R"))
        {
            var mapa = mapas[f.Groups[1].Value] = new Dictionary<int, string>();
            var tu = Regex.Match(objetos[f.Groups[2].Value], @"/ToUnicode (\d+) 0 R");
            // Matches bfrange lines in both forms, "<lo> <hi> <start>" and "<lo> <hi> [<a> <b>
            // …]". A font without ToUnicode gets an empty map.
            foreach (Match r in Regex.Matches(tu.Success ? objetos[tu.Groups[1].Value] : "", @"<(\w+)> <(\w+)> (?:\[([^\]]*)\]|<(\w+)>)"))
            {
                int de = Convert.ToInt32(r.Groups[1].Value, 16), ate = Convert.ToInt32(r.Groups[2].Value, 16);
                var lista = Regex.Matches(r.Groups[3].Value, @"<(\w+)>").Cast<Match>().Select(x => x.Groups[1].Value).ToList();
                for (int c = de; c <= ate; c++)
                {
                    // For example, "<0003> <0005> <0041>" maps 3→A, 4→B and 5→C; in the array form
                    // each code takes its own entry. Each target is read as a single UTF-16 unit.
                    mapa[c] = ((char)(lista.Count > 0 ? Convert.ToInt32(lista[c - de], 16) : Convert.ToInt32(r.Groups[4].Value, 16) + c - de)).ToString();
                }
            }
        }
        var texto = new StringBuilder();
        Dictionary<int, string> atual = null;
        // A Tf operator selects the current font map, and a Tj hex string is decoded with it.
        foreach (Match t in Regex.Matches(string.Concat(objetos.Values), @"/(F\d+) [\d.]+ Tf|<(\w+)> Tj"))
        {
            if (t.Groups[1].Success)
            {
                mapas.TryGetValue(t.Groups[1].Value, out atual);
                continue;
            }
            // Glyph codes are two bytes, so every four hex digits make one code: "<00030004>"
            // gives codes 3 and 4. An unmapped code, or no current font, gives "?".
            for (int i = 0; i + 4 <= t.Groups[2].Length; i += 4)
            {
                string ch;
                texto.Append(atual != null && atual.TryGetValue(Convert.ToInt32(t.Groups[2].Value.Substring(i, 4), 16), out ch) ? ch : "?");
            }
        }
        return Regex.Replace(texto.ToString(), @"\s+", " ");
    }
}
