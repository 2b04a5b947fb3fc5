namespace BelviLor.UI
{
    /// <summary>
    /// Fonte de verdade centralizada dos tokens de cor do ChatUI.
    /// Provê strings hex globais para consumo direto,
    /// eliminando cada estilo duplicado de literais mágicos.
    /// </summary>
    public static class ChatTheme
    {
        // Laranja principal action CTA da marca
        public const string ColorPrimary = "#D64000";
        /// <summary>
        /// Values are CSS hex strings injected into the chat HTML, so the short forms like "#666"
        /// are valid.
        /// </summary>
        public const string ColorSuccess = "#387C2B";
        public const string ColorError = "#DC0A0A";
        public const string ColorWarning = "#FEA601";

        // Táticos e Analíticos
        public const string ColorAccentBlue = "#5B7FA3";

        // Tipografia
        public const string ColorTextPrimary = "#1F1F1F";
        /// <summary>
        /// Secondary is lighter than muted (#666 vs #333), despite the names.
        /// </summary>
        public const string ColorTextSecondary = "#666";
        public const string ColorTextMuted = "#333";

        // Borders e Backgrounds
        public const string ColorBorder = "#F2F2F2";
        public const string ColorBorderLight = "#E0E0E0";
        public const string ColorBgWhite = "#FFF";
        public const string ColorBgSubtle = "#F9FAFC";

        // Superfícies de Suporte (Cabeçalhos Suaves de Cards)
        public const string SurfacePrimarySubtle = "#FFF6F2";
        public const string SurfaceSuccessSubtle = "#EEF8EC";
        public const string SurfaceErrorSubtle = "#FEE7E7";
        public const string SurfaceWarningSubtle = "#FFF6E6";
    }
}
