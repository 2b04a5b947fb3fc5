/*
 * Builds short JavaScript strings that change the chat page's input, send and attach buttons,
 * messages area and connection pill; nothing runs here, and the caller evaluates each returned
 * string in the page. Most scripts are self-invoking functions that look up elements by id and
 * skip any that are missing, so they are harmless on a page without them. EstadoDaEntrada is the
 * shared builder behind the enable and disable variants, which differ only in the flags they pass.
 * GetInitializationScript returns a whole script element rather than an expression to evaluate.
 */
using System;

namespace BelviLor.UI
{
    /// <summary>
    /// Short ES5 snippets the control runs on the page through InvokeScript("eval").
    /// </summary>
    public static class ChatInputScripts
    {
        /// <summary>Input and send button enabled or not, with the placeholder when one is given.</summary>
        private static string EstadoDaEntrada(bool habilitar, string placeholder, bool limpar, bool comBotao, bool comAnexo)
        {
            // The same habilitar flag drives the disabled state of the input and, when their flags
            // allow, of the send and attach buttons. A null placeholder leaves the current one in
            // place. For example, (false, "Conectando...", false, true, false) disables the input
            // and send button and sets that placeholder, leaving the value and the attach button
            // as they are.
            return "(function(){var i=document.getElementById('chatInput'),b=document.getElementById('sendButton'),a=document.getElementById('attachButton');" +
                "if(i){" + (limpar ? "i.value='';" : "") + "i.disabled=" + (habilitar ? "false" : "true") + ";" +
                (placeholder != null ? "i.setAttribute('placeholder'," + ChatUIHelper.LiteralJs(placeholder) + ");" : "") + "}" +
                (comBotao ? "if(b)b.disabled=" + (habilitar ? "false" : "true") + ";" : "") +
                (comAnexo ? "if(a)a.disabled=" + (habilitar ? "false" : "true") + ";" : "") + "})();";
        }

        /// <summary>The messages area takes the height left by the header and the input area.</summary>
        public static string GetAdjustMessagesAreaHeightScript()
        {
            // The height falls back to body.clientHeight when documentElement reports 0. With a
            // 700px window, an 80px header and a 120px input area, r is 500 and the area becomes
            // 500px; at 60px or less the height is left unchanged.
            return "(function(){var m=document.getElementById('messagesArea');if(!m)return;" +
                "var h=document.documentElement.clientHeight||document.body.clientHeight;" +
                "var c=document.querySelector('.tria-header'),e=document.querySelector('.chat-input-area');" +
                "var r=h-(c?c.offsetHeight:0)-(e?e.offsetHeight:0);if(r>60){m.style.height=r+'px';}})();";
        }

        public static string GetClearInputAndSetPlaceholderScript(string placeholder)
        {
            return "(function(){var i=document.getElementById('chatInput');if(i){i.value='';i.setAttribute('placeholder'," +
                ChatUIHelper.LiteralJs(placeholder ?? string.Empty) + ");}})();";
        }

        public static string GetClearInputDisableAndSetPlaceholderScript(string placeholder)
        {
            // A null placeholder becomes empty, so the placeholder is always overwritten, unlike
            // GetSetButtonStateDisabledScript, where null keeps the current one.
            return EstadoDaEntrada(false, placeholder ?? string.Empty, true, true, false);
        }

        /// <summary>The attach button shown or hidden; the placeholder and initial text when given.</summary>
        public static string GetConfigureChatInputScript(bool isRubricas, bool attachEnabled, string placeholder, string initialText)
        {
            // Setting display to '' restores the stylesheet's display for the attach button. The
            // body attribute is always written as "1" or "0". A null placeholder or initialText
            // leaves the input's current value untouched.
            return "(function(){var i=document.getElementById('chatInput'),a=document.getElementById('attachButton');" +
                "if(a){a.style.display=" + (attachEnabled ? "''" : "'none'") + ";}" +
                "if(document.body){document.body.setAttribute('data-modo-rubricas','" + (isRubricas ? "1" : "0") + "');}" +
                "if(i){" + (placeholder != null ? "i.setAttribute('placeholder'," + ChatUIHelper.LiteralJs(placeholder) + ");" : "") +
                (initialText != null ? "i.value=" + ChatUIHelper.LiteralJs(initialText) + ";" : "") + "}})();";
        }

        public static string GetDisableChatInputConnectingScript()
        {
            // The send button is disabled while the attach button keeps its state.
            return EstadoDaEntrada(false, "Conectando...", false, true, false);
        }

        public static string GetDisableChatScript()
        {
            // Unlike the connecting variant, this also disables the attach button.
            return EstadoDaEntrada(false, null, false, true, true);
        }

        public static string GetEnableChatScript()
        {
            return EstadoDaEntrada(true, null, false, true, true);
        }

        public static string GetEnableInputWithPlaceholderScript(string placeholder)
        {
            return EstadoDaEntrada(true, placeholder ?? string.Empty, false, true, false);
        }

        /// <summary>Returns the input's text (eval gives back the value).</summary>
        public static string GetGetChatInputValueScript()
        {
            // eval yields the function's return value, and a missing input or value gives ""
            // rather than null.
            return "(function(){var i=document.getElementById('chatInput');return i?String(i.value||''):'';})();";
        }

        /// <summary>A script element that runs extraScript, then sets up the input: Enter sends, Shift+Enter breaks the line.</summary>
        public static string GetInitializationScript(string extraScript)
        {
            // extraScript runs first inside the same script element. Enter without Shift cancels
            // the newline, using returnValue where preventDefault is absent, and clicks send only
            // when both the button and the input are enabled. The disabled states set by the other
            // scripts therefore also block keyboard sending. attachEvent covers browsers without
            // addEventListener.
            return "<script>\n" + (extraScript ?? string.Empty) + "\n" +
                "(function(){var i=document.getElementById('chatInput');if(!i)return;\n" +
                "var tecla=function(e){e=e||window.event;if((e.keyCode||e.which)===13&&!e.shiftKey){" +
                "if(e.preventDefault){e.preventDefault();}else{e.returnValue=false;}" +
                "var b=document.getElementById('sendButton');if(b&&!b.disabled&&!i.disabled){b.click();}return false;}};\n" +
                "if(i.addEventListener){i.addEventListener('keydown',tecla,false);}else{i.attachEvent('onkeydown',tecla);}})();\n" +
                "</script>";
        }

        /// <summary>Subtitle visible only with text, pill text from its state.</summary>
        public static string GetPopulateDefaultTextsScript()
        {
            // This is a bare statement with no wrapper, and it does nothing when the page does not
            // define populateDefaultTexts.
            return "if(window.populateDefaultTexts)window.populateDefaultTexts();";
        }

        /// <summary>Empties the conversation, shows the welcome for that user and frees the input.</summary>
        public static string GetResetChatAndShowWelcomeScript(string displayName)
        {
            // The welcome name is stored on the body before showWelcome is called, so it is
            // already in place when that function runs.
            return "(function(){var m=document.getElementById('messagesArea');if(m){m.innerHTML='';}" +
                "if(document.body){document.body.setAttribute('data-welcome-user'," + ChatUIHelper.LiteralJs(displayName ?? string.Empty) + ");}" +
                "if(window.showWelcome){window.showWelcome();}" +
                "var i=document.getElementById('chatInput');if(i){i.value='';}})();";
        }

        /// <summary>Puts the question back in the input, enabled.</summary>
        public static string GetRestoreMessageToInputScript(string message)
        {
            // The send button is enabled even when the input is missing. A focus call that throws
            // is swallowed so the rest of the restore still takes effect.
            return "(function(){var i=document.getElementById('chatInput'),b=document.getElementById('sendButton');" +
                "if(b){b.disabled=false;}if(!i)return;i.disabled=false;i.value=" + ChatUIHelper.LiteralJs(message ?? string.Empty) +
                ";try{i.focus();}catch(e){}})();";
        }

        public static string GetSetButtonStateDisabledScript(string placeholder)
        {
            return EstadoDaEntrada(false, placeholder, false, true, false);
        }

        public static string GetSetChatInputEnabledOnlyScript(bool enabled)
        {
            // Only the input is touched; the send and attach buttons keep their states.
            return EstadoDaEntrada(enabled, null, false, false, false);
        }

        /// <summary>The pill's state class (connected, connecting, disconnected) and text.</summary>
        public static string GetSetConnectionStatusScript(string status, string text)
        {
            // status is appended after "connection-status ", giving for example "connection-status
            // connecting". A null status falls back to "disconnected".
            return "(function(){var p=document.getElementById('connectionStatus'),t=document.getElementById('connectionStatusText');" +
                "if(p){p.className='connection-status '+" + ChatUIHelper.LiteralJs(status ?? "disconnected") + ";}" +
                "if(t){t.innerText=" + ChatUIHelper.LiteralJs(text ?? string.Empty) + ";}})();";
        }

        public static string GetSetConnectionStatusVisibilityScript(bool visible)
        {
            return "(function(){var p=document.getElementById('connectionStatus');if(p){p.style.display=" + (visible ? "''" : "'none'") + ";}})();";
        }

        public static string GetSetInputEnabledWithPlaceholderScript(string placeholder)
        {
            // Unlike GetEnableInputWithPlaceholderScript, a null placeholder here keeps the
            // current one, and the send button is not touched.
            return EstadoDaEntrada(true, placeholder, false, false, false);
        }

        public static string GetSetSendButtonEnabledScript(bool enabled)
        {
            return "(function(){var b=document.getElementById('sendButton');if(b){b.disabled=" + (enabled ? "false" : "true") + ";}})();";
        }
    }
}
