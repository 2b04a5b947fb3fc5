/*
 * Holds the id of the message being streamed, a separate id for the UI and the text gathered so
 * far; Clear empties the text and nulls both ids.
 */
namespace BelviLor {
    /// <summary>
    /// Gerencia o estado de streaming de mensagens
    /// </summary>
    public sealed class ChatStreamingState {
        public string CurrentStreamingId { get; set; }
        public string CurrentStreamingIdForUI { get; set; }
        public string AccumulatedContent { get; set; } = string.Empty;

        public void Clear() {
            this.CurrentStreamingId = null;
            this.AccumulatedContent = string.Empty;
            this.CurrentStreamingIdForUI = null;
        }
    }
}
