using System;

namespace BelviLor.UI
{
    /// <summary>
    /// Short ES5 snippets the control runs on the page through InvokeScript("eval").
    /// </summary>
    public static class ChatInputScripts
    {
        public static string GetAdjustMessagesAreaHeightScript() { throw new NotImplementedException(); }
        public static string GetClearInputAndSetPlaceholderScript(string placeholder) { throw new NotImplementedException(); }
        public static string GetClearInputDisableAndSetPlaceholderScript(string placeholder) { throw new NotImplementedException(); }
        public static string GetConfigureChatInputScript(bool isRubricas, bool attachEnabled, string placeholder, string initialText) { throw new NotImplementedException(); }
        public static string GetDisableChatInputConnectingScript() { throw new NotImplementedException(); }
        public static string GetDisableChatScript() { throw new NotImplementedException(); }
        public static string GetEnableChatScript() { throw new NotImplementedException(); }
        public static string GetEnableInputWithPlaceholderScript(string placeholder) { throw new NotImplementedException(); }
        public static string GetGetChatInputValueScript() { throw new NotImplementedException(); }
        public static string GetInitializationScript(string extraScript) { throw new NotImplementedException(); }
        public static string GetPopulateDefaultTextsScript() { throw new NotImplementedException(); }
        public static string GetResetChatAndShowWelcomeScript(string displayName) { throw new NotImplementedException(); }
        public static string GetRestoreMessageToInputScript(string message) { throw new NotImplementedException(); }
        public static string GetSetButtonStateDisabledScript(string placeholder) { throw new NotImplementedException(); }
        public static string GetSetChatInputEnabledOnlyScript(bool enabled) { throw new NotImplementedException(); }
        public static string GetSetConnectionStatusScript(string status, string text) { throw new NotImplementedException(); }
        public static string GetSetConnectionStatusVisibilityScript(bool visible) { throw new NotImplementedException(); }
        public static string GetSetInputEnabledWithPlaceholderScript(string placeholder) { throw new NotImplementedException(); }
        public static string GetSetSendButtonEnabledScript(bool enabled) { throw new NotImplementedException(); }
    }
}
