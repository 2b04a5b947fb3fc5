using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelviLor.UI
{
    public partial class ChatUIHelper
    {
        private string _rubricaStreamingId;
        private string _rubricaJson;
        private bool _rubricaValidada;
        private string _rubricasSimilaresJson;

        private static readonly string[] Confirmacoes =
        {
            "sim", "s", "ok", "yes", "pode", "pode seguir", "podemos", "podemos seguir", "sim pode",
            "sim pode seguir", "sim podemos", "sim podemos seguir", "confirmo", "pode cadastrar", "sim pode cadastrar"
        };

        public bool ContentHasRubrica(string content)
        {
            return RubricaResponseParser.ExtractAndBuildNormalizedJson(content) != null;
        }

        /// <summary>Keeps the rubric of the reply being finished, so its bubble gets the confirmation card.</summary>
        public void SetPendingRubricaFromStreaming(string content, string streamingId, string rubricaJson)
        {
            _rubricaStreamingId = streamingId;
            _rubricaJson = rubricaJson;
            _rubricaValidada = false;
            _rubricasSimilaresJson = null;
        }

        /// <summary>
        /// The user's "yes" to the last card: before validation it sends the rubric to the host,
        /// after it applies. Anything else, or no page, goes the normal way.
        /// </summary>
        public bool TryHandleRubricaUserMessage(WebBrowser webBrowser, string message, string lastAssistantHasRubricaQuestScript,
            string lastRubricaBlockHtmlScript, string placeholder, string clearInputScript, Action apply,
            Action<string> validateContent, Action disableChat, Action<string> sendMessage)
        {
            if (webBrowser?.Document == null || !EhConfirmacao(message) ||
                RodarScript(webBrowser, lastAssistantHasRubricaQuestScript) != "true")
            {
                return false;
            }

            if (_rubricaValidada)
            {
                InjectMessage(webBrowser, "user", message, false, true);
                disableChat?.Invoke();
                ShowTypingIndicator(webBrowser, "Pensando");
                apply?.Invoke();
                SetRubricaCadastroPendente(true);
                return true;
            }

            // The card's hidden marker holds the rubric in Base64; the helper's own copy is the fallback.
            var json = _rubricaJson;
            var bloco = Regex.Match(RodarScript(webBrowser, lastRubricaBlockHtmlScript) ?? "", "RUBRICA_BLOCK:([A-Za-z0-9+/=]+)");
            if (bloco.Success)
            {
                try
                {
                    json = Encoding.UTF8.GetString(Convert.FromBase64String(bloco.Groups[1].Value));
                }
                catch (FormatException)
                {
                }
            }
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }
            InjectMessage(webBrowser, "user", message, false, true);
            ShowTypingIndicator(webBrowser, "Pensando");
            validateContent?.Invoke(json);
            return true;
        }

        /// <summary>
        /// The host's answer to a rubric (Rubricas helper only): refused shows why and frees the
        /// chat; valid with similar rubrics shows the card to apply or list them; valid without
        /// them asks the control to apply, the chat locked until NotifyOperationResult.
        /// </summary>
        public (bool Handled, bool SetFormulaWarning, bool CallApply) TryHandleRubricaValidationResult(WebBrowser webBrowser, JObject result)
        {
            if (!(this is ChatUIHelperRubricas) || result == null)
            {
                return (false, false, false);
            }

            var rubricas = result["rubricas"] as JArray;
            _rubricasSimilaresJson = rubricas != null && rubricas.Count > 0 ? rubricas.ToString(Formatting.None) : null;
            if (!((bool?)result["validated"] ?? true))
            {
                _rubricaValidada = false;
                var motivo = (string)result["mensagem"] ?? (string)result["message"] ?? "A rubrica não passou na validação.";
                InjectMessage(webBrowser, "assistant", motivo, false, true);
                HabilitarChat(webBrowser);
                return (true, true, false);
            }

            _rubricaValidada = true;
            int quantidade = (int?)result["quantidade"] ?? rubricas?.Count ?? 0;
            if (quantidade <= 0)
            {
                SetRubricaCadastroPendente(true);
                return (true, false, true);
            }

            var cartao = "<div class=\"formula-container rubrica-validada\"><p>A rubrica é válida, mas já existem " + quantidade +
                " rubrica(s) semelhante(s) cadastrada(s).</p><p class=\"alert-quest\">Podemos seguir com o cadastro?</p>" +
                BotaoDeAcao("Cadastrar", "confirmRubricaApply", null) + BotaoDeAcao("Ver semelhantes", "confirmRubricaListSimilar", null) + "</div>";
            InjectMessage(webBrowser, "assistant", cartao, false, false);
            HabilitarChat(webBrowser);
            return (true, false, false);
        }

        /// <summary>The "rubricas" array of the host's last result (JSON), or null when it had none.</summary>
        public string GetLastRubricasSimilaresJson()
        {
            return _rubricasSimilaresJson;
        }

        /// <summary>The confirmation card of the pending rubric, for its own bubble only; empty otherwise.</summary>
        protected string BuildRubricaCardHtml(string streamingId)
        {
            if (string.IsNullOrEmpty(_rubricaJson) || streamingId != _rubricaStreamingId)
            {
                return string.Empty;
            }
            var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(_rubricaJson));
            return "<div class=\"formula-container rubrica-card\"><span style=\"display:none\">RUBRICA_BLOCK:" + base64 +
                "</span><p class=\"alert-quest\">Podemos seguir?</p>" + BotaoDeAcao("Sim, validar", "confirmRubricaValidate", base64) + "</div>";
        }

        /// <summary>
        /// A button that puts its payload in #hiddenFormulaContext (when given) and its action in
        /// #hiddenAction, where the control picks them up.
        /// </summary>
        internal static string BotaoDeAcao(string texto, string acao, string contexto)
        {
            var script = "var c=document.getElementById('hiddenFormulaContext'),a=document.getElementById('hiddenAction');";
            if (contexto != null)
            {
                script += "if(c){c.value=" + JsonConvert.ToString(contexto, '"', StringEscapeHandling.EscapeNonAscii) + ";}";
            }
            script += "if(a){a.value='" + acao + "';}return false;";
            return "<button type=\"button\" class=\"formula-action\" onclick=\"" + WebUtility.HtmlEncode(script) + "\">" + WebUtility.HtmlEncode(texto) + "</button>";
        }

        private static bool EhConfirmacao(string message)
        {
            var texto = Regex.Replace(Regex.Replace((message ?? "").ToLowerInvariant(), "[^\\w\\s]", " "), "\\s+", " ").Trim();
            return Confirmacoes.Contains(texto);
        }

        private static string RodarScript(WebBrowser webBrowser, string script)
        {
            try
            {
                return webBrowser?.Document?.InvokeScript("eval", new object[] { script }) as string;
            }
            catch
            {
                return null;
            }
        }

        private static void HabilitarChat(WebBrowser webBrowser)
        {
            if (webBrowser?.Document != null)
            {
                RodarScript(webBrowser, ChatInputScripts.GetEnableChatScript());
            }
        }
    }

    public class ChatUIHelperRubricas : ChatUIHelper
    {
        /// <summary>The similar rubrics' list, with the question and the button to register anyway.</summary>
        public static string BuildAssistantContentForListarRubricas(string listaHtml)
        {
            return "<div class=\"formula-container rubricas-semelhantes\"><p>Rubricas semelhantes já cadastradas:</p>" + listaHtml +
                "<p class=\"alert-quest\">Podemos seguir com o cadastro?</p>" + BotaoDeAcao("Cadastrar", "confirmRubricaApply", null) + "</div>";
        }

        /// <summary>A reply with a rubric gets the confirmation card under its text.</summary>
        protected override string BuildFinalMessageHtml(string streamingId, string content)
        {
            return base.BuildFinalMessageHtml(streamingId, content) + BuildRubricaCardHtml(streamingId);
        }
    }

    public static class ChatStyleRubricas
    {
        /// <summary>
        /// One item per rubric: the values of an object joined by " - " (e.g. "101 - Hora extra"),
        /// or the value itself.
        /// </summary>
        public static string RenderRubricasList(string rubricasJson)
        {
            JArray rubricas;
            try
            {
                rubricas = JToken.Parse(rubricasJson ?? "") as JArray;
            }
            catch (JsonException)
            {
                rubricas = null;
            }
            if (rubricas == null || rubricas.Count == 0)
            {
                return "<p>Nenhuma rubrica semelhante.</p>";
            }

            var html = new StringBuilder("<ul class=\"rubricas-lista\">");
            foreach (var rubrica in rubricas)
            {
                var texto = rubrica is JObject obj
                    ? string.Join(" - ", obj.Properties().Where(p => p.Value is JValue).Select(p => p.Value.ToString()))
                    : rubrica.ToString();
                html.Append("<li>").Append(WebUtility.HtmlEncode(texto)).Append("</li>");
            }
            return html.Append("</ul>").ToString();
        }
    }

    public static class RubricaResponseParser
    {
        /// <summary>
        /// The rubric in a reply: the first fenced block holding a JSON object, else the text from
        /// the first '{' to the last '}'; returned compact. Null when there is no non-empty object.
        /// </summary>
        public static string ExtractAndBuildNormalizedJson(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }
            foreach (Match m in ChatStyleFormulas.BlocoCercado.Matches(content))
            {
                var json = ObjetoCompacto(m.Groups[1].Value);
                if (json != null)
                {
                    return json;
                }
            }
            int inicio = content.IndexOf('{');
            int fim = content.LastIndexOf('}');
            return inicio >= 0 && fim > inicio ? ObjetoCompacto(content.Substring(inicio, fim - inicio + 1)) : null;
        }

        private static string ObjetoCompacto(string texto)
        {
            try
            {
                var obj = JToken.Parse(texto) as JObject;
                return obj != null && obj.HasValues ? obj.ToString(Formatting.None) : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
