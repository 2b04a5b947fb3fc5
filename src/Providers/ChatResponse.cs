namespace BelviLor.Providers
{
    /// <summary>
    /// Result of a send: the agent's reply on success, the server's status and codes on failure.
    /// </summary>
    public class ChatResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Error { get; set; }
        public string SessionId { get; set; }
        public string IdMensagem { get; set; }
        public string AgentMessageId { get; set; }
        public int HttpStatusCode { get; set; }
        public string ErrorCode { get; set; }
        public string RequestId { get; set; }
        public string Category { get; set; }
    }

    public class FeedbackResponse
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public int HttpStatusCode { get; set; }
    }

    public class SessionFileUploadResponse
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public string Message { get; set; }
        public string SessionId { get; set; }
        public string FileUrl { get; set; }
        public string FileId { get; set; }
    }

    /// <summary>
    /// Body of POST /agent/{id}/invoke; the names are the wire names.
    /// </summary>
    public class AgentResponse
    {
        public string content { get; set; }
        public string message_id { get; set; }
    }

    public class ErrorResponse
    {
        public string message { get; set; }
    }
}
