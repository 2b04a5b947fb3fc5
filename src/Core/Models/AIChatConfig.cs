using BelviLor.Core;

namespace BelviLor.Core.Models
{
    /// <summary>
    /// Settings of one control. The host fills a pending copy through the COM setters and the
    /// control works on a clone of it.
    /// </summary>
    public class AIChatConfig
    {
        public static string DefaultApiBaseUrl
        {
            get { return DominioAIEnvironment.ResolveApiBaseUrl(); }
        }

        public ChatUIStyle ChatUIStyle { get; set; } = ChatUIStyle.Padrao;
        public ChatPersonalization Personalization { get; set; }
        public string Submode { get; set; }
        public string OnvioToken { get; set; }
        public string CustomerId { get; set; }
        public string User { get; set; }
        public string ApiBaseUrl { get; set; }
        public bool UseProxy { get; set; }
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPassword { get; set; }
        public string AutoAttachFilePath { get; set; }
        public bool ShowConnectionStatusPill { get; set; } = DominioAIEnvironment.ResolveShowConnectionStatusPill();

        public string EffectiveAgentId
        {
            get { return ChatPersonalization.GetAgentIdForStyle(ChatUIStyle, Submode); }
        }

        /// <summary>
        /// Copies every value and the personalization, so later changes to the source do not
        /// reach the copy.
        /// </summary>
        public AIChatConfig Clone()
        {
            var copia = (AIChatConfig)MemberwiseClone();
            copia.Personalization = Personalization?.Clone();
            return copia;
        }
    }
}
