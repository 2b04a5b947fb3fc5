using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BelviLor.UI
{
    public partial class ChatUIHelper
    {
        /// <summary>
        /// Copies the formula of the last assistant reply that has one, normalized for the host;
        /// null when no reply has a formula. A clipboard failure is ignored.
        /// </summary>
        public string CopyLastFormulaToClipboard(WebBrowser webBrowser)
        {
            var historico = GetConversationHistory();
            for (int i = historico.Count - 1; i >= 0; i--)
            {
                if (historico[i].Item1 != "assistant")
                {
                    continue;
                }
                var bruta = ChatStyleFormulas.ExtrairFormula(historico[i].Item2);
                if (bruta == null)
                {
                    continue;
                }
                var formula = ChatUIHelperFormulas.NormalizeFormulaTextForHost(bruta);
                try
                {
                    Clipboard.SetText(formula);
                }
                catch
                {
                }
                return formula;
            }
            return null;
        }
    }

    public class ChatUIHelperFormulas : ChatUIHelper
    {
        private string _titulo;
        private string _conteudo;

        /// <summary>The formula the host is editing; the mode's automatic first message quotes it.</summary>
        public void SetEditContext(string titulo, string conteudo)
        {
            _titulo = titulo;
            _conteudo = conteudo;
        }

        /// <summary>With an edit context, asks the agent about that formula, quoted in a fenced block.</summary>
        public override string GetAutoInitialMessage(string submode, string arquivo)
        {
            if (string.IsNullOrWhiteSpace(_conteudo))
            {
                return base.GetAutoInitialMessage(submode, arquivo);
            }
            var nome = string.IsNullOrWhiteSpace(_titulo) ? "" : " \"" + _titulo.Trim() + "\"";
            return "Estou editando a fórmula" + nome + ". O conteúdo atual é:\n```\n" + _conteudo.Trim() +
                "\n```\nExplique o que ela faz e aguarde o que devo alterar.";
        }

        /// <summary>A reply with a formula gets the "Substituir" button, which hands that formula to the control.</summary>
        protected override string BuildFinalMessageHtml(string streamingId, string content)
        {
            var html = base.BuildFinalMessageHtml(streamingId, content);
            var formula = ChatStyleFormulas.ExtrairFormula(content);
            if (formula == null)
            {
                return html;
            }
            return html + "<div class=\"formula-container\">" + BotaoDeAcao("Substituir", "confirmFormulaSubstitution", formula) + "</div>";
        }

        /// <summary>
        /// The formula as the host takes it: the inside of a fenced block when there is one, no
        /// non-breaking or zero-width spaces, CRLF line ends, no trailing spaces, no blank lines
        /// around it.
        /// </summary>
        public static string NormalizeFormulaTextForHost(string formula)
        {
            if (string.IsNullOrEmpty(formula))
            {
                return string.Empty;
            }
            var texto = (ChatStyleFormulas.ExtrairFormula(formula) ?? formula).Replace('\u00A0', ' ').Replace("\u200B", "");
            var linhas = Regex.Split(texto, "\r\n|\r|\n").Select(l => l.TrimEnd());
            return string.Join("\r\n", linhas).Trim('\r', '\n');
        }
    }

    public static class ChatStyleFormulas
    {
        /// <summary>A fenced block; an optional language tag on the opening line is left out.</summary>
        internal static readonly Regex BlocoCercado = new Regex("```(?:[\\w+#.-]*[ \\t]*\\r?\\n)?(.*?)```", RegexOptions.Singleline);

        /// <summary>A fenced block with text in the reply is the formula.</summary>
        public static bool HasActualFormulaContent(string content)
        {
            return ExtrairFormula(content) != null;
        }

        /// <summary>The text of the last non-blank fenced block, or null.</summary>
        internal static string ExtrairFormula(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return null;
            }
            string formula = null;
            foreach (Match m in BlocoCercado.Matches(content))
            {
                if (!string.IsNullOrWhiteSpace(m.Groups[1].Value))
                {
                    formula = m.Groups[1].Value;
                }
            }
            return formula;
        }
    }
}
