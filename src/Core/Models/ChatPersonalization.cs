/*
 * Maps each ChatUIStyle to the header, input and welcome texts and the agent id a chat uses, and
 * answers which mode-specific attach flows apply. Each lookup is a static switch on the style,
 * with a fallback for styles it does not list. The instance part only holds the texts, and Clone
 * lets AIChatConfig.Clone give its copy a personalization of its own.
 */
namespace BelviLor.Core.Models
{
    /// <summary>
    /// Texts of the chat header, input and welcome, and the per-mode rules (one switch each).
    /// </summary>
    public class ChatPersonalization
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Placeholder { get; set; }
        public string WelcomeLine2 { get; set; }
        public string IconSvg { get; set; }

        /// <summary>
        /// MemberwiseClone is enough here because every property shown is a string, which cannot be
        /// changed in place, so edits to the source after cloning do not reach the copy.
        /// </summary>
        public ChatPersonalization Clone()
        {
            return (ChatPersonalization)MemberwiseClone();
        }

        public static string GetSubtitleForStyle(ChatUIStyle style)
        {
            switch (style)
            {
                case ChatUIStyle.Rubricas: return "Cadastro de rubricas";
                case ChatUIStyle.Formulas: return "Fórmulas";
                case ChatUIStyle.Consultorias: return "Consultorias";
                case ChatUIStyle.AnalisadorRelatorios: return "Analisador de relatórios";
                case ChatUIStyle.PlanejadorTributario: return "Planejador tributário";
                case ChatUIStyle.Orquestrador: return "Orquestrador";
                case ChatUIStyle.DemonstrativoINSSEsocial: return "Demonstrativo INSS eSocial";
                case ChatUIStyle.VinculoContas: return "Vínculo de contas";
                case ChatUIStyle.Dashboard: return "Dashboard";
                // Padrao and any style not listed get an empty subtitle rather than null.
                default: return string.Empty;
            }
        }

        public static string GetPlaceholderForStyle(ChatUIStyle style)
        {
            switch (style)
            {
                case ChatUIStyle.Rubricas: return "Descreva a rubrica que deseja cadastrar";
                case ChatUIStyle.Formulas: return "Descreva a fórmula que deseja criar ou alterar";
                case ChatUIStyle.PlanejadorTributario: return "Pergunte sobre o planejamento tributário";
                case ChatUIStyle.DemonstrativoINSSEsocial: return "Pergunte sobre o demonstrativo";
                case ChatUIStyle.Dashboard: return "Pergunte sobre o dashboard";
                // Consultorias, AnalisadorRelatorios, Orquestrador, VinculoContas, Padrao and any
                // other style not listed share this generic prompt.
                default: return "Pergunte ao Assistente Domínio IA";
            }
        }

        /// <summary>
        /// Null when the mode has no second welcome line of its own.
        /// </summary>
        public static string GetWelcomeLine2ForStyle(ChatUIStyle style)
        {
            switch (style)
            {
                case ChatUIStyle.Rubricas: return "Descreva a rubrica e eu monto o cadastro com você.";
                case ChatUIStyle.Formulas: return "Descreva a fórmula e eu escrevo para você.";
                case ChatUIStyle.Consultorias: return "Tire suas dúvidas com a consultoria.";
                case ChatUIStyle.Dashboard: return "Pergunte sobre os dados do dashboard.";
                case ChatUIStyle.Padrao: return "Como posso ajudar?";
                default: return null;
            }
        }

        /// <summary>
        /// AIChatConfig.EffectiveAgentId reads this, and ChatAttachmentHandler passes that id when
        /// it creates sessions and uploads files. The id depends only on the style.
        /// </summary>
        public static string GetAgentIdForStyle(ChatUIStyle style, string submode = null)
        {
            switch (style)
            {
                case ChatUIStyle.Rubricas: return "agente-rubricas";
                case ChatUIStyle.Formulas: return "agente-formulas";
                case ChatUIStyle.Consultorias: return "agente-consultorias";
                case ChatUIStyle.AnalisadorRelatorios: return "agente-analisador-relatorios";
                case ChatUIStyle.PlanejadorTributario: return "agente-planejador-tributario";
                case ChatUIStyle.Orquestrador: return "agente-orquestrador";
                case ChatUIStyle.DemonstrativoINSSEsocial: return "agente-demonstrativo-inss";
                case ChatUIStyle.VinculoContas: return "agente-vinculo-contas";
                case ChatUIStyle.Dashboard: return "agente-dashboard";
                // Padrao and any style not listed fall back to the default agent.
                default: return "agente-padrao";
            }
        }

        public static string GetAnalyticsPbModeDisplayName(ChatUIStyle style)
        {
            // Padrao and unlisted styles give an empty name, as GetSubtitleForStyle does for them.
            return style == ChatUIStyle.AnalisadorRelatorios ? "Analisador de relatórios" : GetSubtitleForStyle(style);
        }

        public static bool IsStyleWithAnexarQuestionarResponderAutomatico(ChatUIStyle style)
        {
            // ChatAttachmentHandler counts this mode as automatic: it hides the attach button and
            // sends the files through AutoAttachMultiFileRunner.
            return style == ChatUIStyle.DemonstrativoINSSEsocial;
        }

        public static bool IsStyleWithAnalyticsPbHost(ChatUIStyle style)
        {
            // In this mode ChatAttachmentHandler sends only the first path to
            // AnalyticsPbHost.AbrirArquivo and uploads nothing to the chat session.
            return style == ChatUIStyle.AnalisadorRelatorios;
        }

        public static bool IsStyleComVinculoHeadless(ChatUIStyle style)
        {
            // VinculoContas goes through the same AutoAttachMultiFileRunner path as the INSS
            // demonstrativo mode.
            return style == ChatUIStyle.VinculoContas;
        }

        public static bool IsStyleWithInitialMessageFlow(ChatUIStyle style)
        {
            return style == ChatUIStyle.PlanejadorTributario;
        }

        /// <summary>
        /// With auto attach, AnexarNoChatAsync uploads the files and then sends the mode's initial
        /// message silently with their URLs.
        /// </summary>
        public static bool IsStyleWithAutoAttach(ChatUIStyle style)
        {
            return style == ChatUIStyle.PlanejadorTributario;
        }

        /// <summary>
        /// The modes that show the upload status hide it when the agent's reply completes.
        /// </summary>
        public static bool HideUploadStatusWhenAgentResponseCompletes(ChatUIStyle style)
        {
            // RunUploadStatusPhasesAsync steps its phases only for these two modes and returns at
            // once for every other style.
            return style == ChatUIStyle.PlanejadorTributario || style == ChatUIStyle.DemonstrativoINSSEsocial;
        }
    }
}
