/*
 * Wraps a chat backend's HTTP API: AuthenticateAsync trades a partner hash for a JWT, and
 * ApplyAuthHeader then adds it as a Bearer header to the API calls that go through it, so
 * authentication must run first for those calls to carry credentials. SendMessageAsync runs up to
 * three requests in order: optional session creation, a message record, then the agent invoke,
 * which is retried once on 504. It reports every failure as a ChatResponse instead of throwing.
 * UploadSessionFileAsync reuses or creates a session, registers the file to obtain a presigned
 * URL, checks that the URL is an HTTPS S3 host, and PUTs the bytes there. Two HttpClient instances
 * share one handler and its proxy settings: one has a 30-second timeout for chat calls, and the
 * other has a 120-second timeout for session reads that throw on HTTP errors.
 */
using BelviLor.Core.Coleta;
using BelviLor.Core.Models;
using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelviLor.Core.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelviLor.Providers
{
    /// <summary>
    /// After construction, the only field that changes is _jwtToken. AuthenticateAsync writes it,
    /// and ApplyAuthHeader reads it on each request.
    /// </summary>
    public class ChatProvider
    {
        /// <summary>
        /// Used for authentication, sessions, messages, invoke, feedback and the storage PUT. Its
        /// 30-second Timeout is the figure quoted in SendMessageAsync's timeout message.
        /// </summary>
        private readonly HttpClient _httpClient;
        
        
        /// <summary>
        /// Used only by GetParaColetaAsync, with a 120-second timeout. It is built over the same
        /// handler with disposeHandler false, so disposing this client leaves that handler to
        /// _httpClient.
        /// </summary>
        private readonly HttpClient _httpClientColeta;
        /// <summary>
        /// Stored without a trailing slash; every appended path starts with '/', so URLs never get
        /// a double slash.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Null until AuthenticateAsync succeeds; while it is blank, ApplyAuthHeader adds no
        /// Authorization header.
        /// </summary>
        private string _jwtToken;
               
        /// <summary>
        /// Relative path appended to _baseUrl by AuthenticateAsync.
        /// </summary>
        private const string AUTH_PARTNER_TOKEN = "/auth/partner-token";
               
        public string JwtToken => _jwtToken;

        /// <summary>
        /// A null or blank baseUrl falls back to AIChatConfig.DefaultApiBaseUrl. A proxy is set
        /// only when config is given, UseProxy is true and ProxyHost is non-blank; otherwise the
        /// handler keeps its default proxy behaviour.
        /// </summary>
        public ChatProvider(string baseUrl = null, AIChatConfig config = null)
        {
            _baseUrl = (string.IsNullOrWhiteSpace(baseUrl) ? AIChatConfig.DefaultApiBaseUrl : baseUrl)
                .TrimEnd('/');
            
            var handler = new HttpClientHandler();
            if (config != null && config.UseProxy && !string.IsNullOrWhiteSpace(config.ProxyHost))
            {
                // A non-positive ProxyPort falls back to 8080, so a ProxyPort of 0 with host "px"
                // connects to px:8080.
                int port = config.ProxyPort > 0 ? config.ProxyPort : 8080;
                // BypassProxyOnLocal false sends local addresses through the proxy as well.
                var proxy = new WebProxy(config.ProxyHost.Trim(), port) { BypassProxyOnLocal = false };
                if (!string.IsNullOrEmpty(config.ProxyUser))
                {
                    // Credentials are attached only when a user name is present; a null password
                    // becomes an empty string.
                    proxy.Credentials = new NetworkCredential(config.ProxyUser, config.ProxyPassword ?? string.Empty);
                }
                handler.Proxy = proxy;
                handler.UseProxy = true;
            }
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            // Reusing the same handler gives both clients identical proxy settings.
            _httpClientColeta = new HttpClient(handler, disposeHandler: false)
            {
                Timeout = TimeSpan.FromSeconds(120)
            };
        }

        
        
        /// <summary>
        /// Reads a session's message list through the 120-second client. It throws
        /// HttpRequestException on a non-success status, and Json.NET throws if the body is not a
        /// JSON array. The id is escaped, so characters such as '/' stay inside the path segment.
        /// </summary>
        public async Task<JArray> GetSessionMessagesAsync(string sessionId)
        {
            string url = _baseUrl + "/message/session/" + Uri.EscapeDataString(sessionId);
            string json = await GetParaColetaAsync(url).ConfigureAwait(false);
            return JArray.Parse(json);
        }

        
        
        /// <summary>
        /// Same flow as GetSessionMessagesAsync, but it parses the body as a single JSON object.
        /// </summary>
        public async Task<JObject> GetSessionAsync(string sessionId)
        {
            string url = _baseUrl + "/session/" + Uri.EscapeDataString(sessionId);
            string json = await GetParaColetaAsync(url).ConfigureAwait(false);
            return JObject.Parse(json);
        }

        /// <summary>
        /// Unlike SendMessageAsync, this path reports errors by throwing. The exception text
        /// carries the numeric status and GetHttpStatusDescription's short text, not the response
        /// body; for example, a 404 gives "o proxy respondeu 404 (Recurso não encontrado no
        /// servidor.)".
        /// </summary>
        private async Task<string> GetParaColetaAsync(string url)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                ApplyAuthHeader(req);
                HttpResponseMessage resp = await _httpClientColeta.SendAsync(req).ConfigureAwait(false);
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    int status = (int)resp.StatusCode;
                    throw new HttpRequestException(string.Format("o proxy respondeu {0} ({1})", status, GetHttpStatusDescription(status)));
                }
                return body;
            }
        }

        
        
        
        
        /// <summary>
        /// Every outcome comes back as a ChatResponse: validation failures directly, non-success
        /// statuses through BuildErrorResponse tagged with the step name, and exceptions through
        /// the catch blocks at the end. SessionId in the result is filled only when this call
        /// created the session; a caller-supplied session yields null, which lets callers tell a
        /// new session from a reused one.
        /// </summary>
        public async Task<ChatResponse> SendMessageAsync(
        string message,
        string agentId = null,
        string[] historico = null,
        string customerId = null,
        string sessionId = null,
        string[] fileUrls = null,
        object userContext = null)
        {
            // customerId is required even when sessionId is supplied, although it is only sent as
            // x-customer-id when a session is created.
            if (string.IsNullOrWhiteSpace(customerId))
                return new ChatResponse
                {
                    Success = false,
                    Message = "CustomerId é obrigatório. Configure no controle.",
                    Error = "MissingCustomerId"
                };

            // A null agentId becomes empty, so it is rejected the same way as a blank one.
            var agentIdFinal = agentId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(agentIdFinal))
                return new ChatResponse
                {
                    Success = false,
                    Message = "AgentId é obrigatório.",
                    Error = "MissingAgentId"
                };

            // 1. Gerar ID local para a interação
            string idMensagem = Guid.NewGuid().ToString();
            // Records whether step 1 ran, which decides whether SessionId is echoed in the result.
            // idMensagem above is generated locally and returned as IdMensagem; it is not sent in
            // any request.
            bool sessionCriadaAqui = false;

            // One try spans all steps, so a timeout or connection error in any request ends in one
            // of the three handlers below.
            try
            {
                // Inline form of the POST /session that EnsureSessionAsync makes, with two
                // differences: failures return BuildErrorResponse(..., "CreateSession") instead of
                // throwing, and only the client's 30-second timeout applies.
                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    var corpoSessao = new
                    {
                        entity_id = agentIdFinal
                    };
                    var jsonSessao = JsonConvert.SerializeObject(corpoSessao);
                    var sessionContent = new StringContent(jsonSessao, Encoding.UTF8, "application/json");

                    using (var sessionRequest = new HttpRequestMessage(
                        HttpMethod.Post,
                        _baseUrl + "/session"))
                    {
                        sessionRequest.Content = sessionContent;
                        sessionRequest.Headers.TryAddWithoutValidation("x-customer-id", customerId);
                        sessionRequest.Headers.TryAddWithoutValidation("Content-Type", "application/json");
                        ApplyAuthHeader(sessionRequest);

                        HttpResponseMessage sessionResponse = await _httpClient.SendAsync(sessionRequest);
                        string sessionResponseText = await sessionResponse.Content.ReadAsStringAsync();

                        if (!sessionResponse.IsSuccessStatusCode)
                            return BuildErrorResponse(sessionResponse.StatusCode, sessionResponseText, "CreateSession");

                        // TryGetSessionId accepts id, Id or sessionId. A 2xx body with none of
                        // these, or a body that is not JSON, ends here with the raw body in Error.
                        sessionId = TryGetSessionId(sessionResponseText);
                        if (string.IsNullOrEmpty(sessionId))
                            return new ChatResponse
                            {
                                Success = false,
                                Message = "Resposta da API não contém id da sessão.",
                                Error = sessionResponseText
                            };
                    }
                    // Set only after a usable id has been parsed.
                    sessionCriadaAqui = true;
                }

                // 2. Criar mensagem na sessão
                var messageRequest = new
                {
                    id = sessionId,
                    sender = "CLIENT",
                    content = message,
                    status = "PENDING"
                };
                // The message record carries the session id under "id", sender CLIENT and status
                // PENDING. Unlike session creation, it sends no x-customer-id header.
                var messageJson = JsonConvert.SerializeObject(messageRequest);
                var messageContent = new StringContent(messageJson, Encoding.UTF8, "application/json");

                using (var createMessageRequest = new HttpRequestMessage(
                    HttpMethod.Post,
                    _baseUrl + "/message"))
                {
                    createMessageRequest.Content = messageContent;
                    ApplyAuthHeader(createMessageRequest);

                    HttpResponseMessage messageResponse = await _httpClient.SendAsync(createMessageRequest);
                    string messageResponseText = await messageResponse.Content.ReadAsStringAsync();

                    // If this fails after step 1 created a session, the error response does not
                    // include that new session id.
                    if (!messageResponse.IsSuccessStatusCode)
                        return BuildErrorResponse(messageResponse.StatusCode, messageResponseText, "CreateMessage");
                }

                // 3. Invocar agente na sessão (POST /agent/{session_id}/invoke com prompt e files)
                var invokeUrl = _baseUrl + "/agent/" + sessionId + "/invoke";
                // The invoke body always has "prompt"; "files" and "userContext" are added only
                // when present.
                var invokeBodyObj = new JObject
                {
                    ["prompt"] = message
                };

                // Arquivos (cada link: s3://bucket/arquivo-uuid.ext)
                if (fileUrls != null && fileUrls.Length > 0)
                {
                    // Blank entries are dropped and the rest are trimmed. If none remain, no
                    // "files" key is sent; for example, [" ", null] yields a body with only the
                    // prompt.
                    var filesArray = new JArray();
                    foreach (var url in fileUrls)
                    {
                        if (!string.IsNullOrWhiteSpace(url))
                            filesArray.Add(url.Trim());
                    }
                    if (filesArray.Count > 0)
                        invokeBodyObj["files"] = filesArray;
                }

                // UserContext
                if (userContext != null)
                {
                    // JToken.FromObject uses default Json.NET serialization, so anonymous objects
                    // and POCOs become nested JSON. Its exceptions reach the generic catch.
                    invokeBodyObj["userContext"] = JToken.FromObject(userContext);
                }
                
                // Serialized once, so both attempts send identical text.
                string invokeBodyStr = JsonConvert.SerializeObject(invokeBodyObj, Formatting.None);

                // Declared outside the loop so the successful response stays visible after break.
                HttpResponseMessage invokeResponse = null;
                string invokeResponseText = null;

                // At most two attempts. A 504 on attempt 1 waits 3 s and retries; any other
                // non-success status, or a 504 on attempt 2, returns BuildErrorResponse(...,
                // "InvokeAgent"). A new HttpRequestMessage and content are built each time because
                // HttpClient refuses to send the same request object twice.
                for (int tentativa = 1; tentativa <= 2; tentativa++)
                {
                    using (var invokeRequest = new HttpRequestMessage(HttpMethod.Post, invokeUrl))
                    {
                        invokeRequest.Content = new StringContent(invokeBodyStr, Encoding.UTF8, "application/json");
                        ApplyAuthHeader(invokeRequest);

                        invokeResponse = await _httpClient.SendAsync(invokeRequest);
                        invokeResponseText = await invokeResponse.Content.ReadAsStringAsync();

                        if (invokeResponse.IsSuccessStatusCode)
                            break;

                        // Retry uma vez em 504 Gateway Timeout
                        if (invokeResponse.StatusCode == HttpStatusCode.GatewayTimeout && tentativa < 2)
                        {
                            // Worst case for this step: up to 30 s before the first 504, then 3 s
                            // of delay, then up to 30 s more, about 63 s in total.
                            await Task.Delay(3000);
                            continue;
                        }

                        return BuildErrorResponse(invokeResponse.StatusCode, invokeResponseText, "InvokeAgent");
                    }
                }

                // 4. Deserializar resposta do agente (content + id_mensagem)
                AgentResponse agentResponse = null;
                // Deserialization errors are ignored so a 2xx body that is not JSON still yields
                // success, with the raw text as the message.
                try
                {
                    agentResponse = JsonConvert.DeserializeObject<AgentResponse>(invokeResponseText);
                }
                catch (JsonException) { }
                // content is trimmed. When it is absent, the whole raw body becomes Message; for
                // example, {"result":"x"} is shown verbatim.
                var invokeResult = agentResponse?.content?.Trim();
                if (invokeResult == null)
                    invokeResult = invokeResponseText;

                // ID da resposta do agente. Aliases: message_id, messageId, id.
                var agentMessageId = agentResponse?.message_id;
                // Falls back to parsing the body generically and checks message_id, messageId and
                // id in that order; a parse failure leaves it null.
                if (string.IsNullOrEmpty(agentMessageId))
                {
                    try
                    {
                        var obj = JObject.Parse(invokeResponseText);
                        agentMessageId = DataTransformer.GetString(obj, "message_id") ?? DataTransformer.GetString(obj, "messageId") ?? DataTransformer.GetString(obj, "id");
                    }
                    catch { }
                }

                return new ChatResponse
                {
                    Success = true,
                    Message = invokeResult,
                    IdMensagem = idMensagem,
                    SessionId = sessionCriadaAqui ? sessionId : null,
                    AgentMessageId = agentMessageId
                };
            }
            catch (TaskCanceledException)
            {
                // HttpClient raises TaskCanceledException when its Timeout elapses. The text
                // quotes the 30 s setting and the base URL, for example "...demorou mais de
                // 30s...".
                return new ChatResponse
                {
                    Success = false,
                    Message = $"Timeout: A requisição demorou mais de {_httpClient.Timeout.TotalSeconds}s. Verifique se o serviço está rodando em {_baseUrl}",
                    Error = "Timeout"
                };
            }
            catch (HttpRequestException httpEx)
            {
                // Connection-level failures such as DNS errors or refused connections, plus
                // HttpRequestException from any step.
                return new ChatResponse
                {
                    Success = false,
                    Message = $"Erro de conexão: {httpEx.Message}. Verifique se o serviço está rodando em {_baseUrl}",
                    Error = httpEx.ToString()
                };
            }
            catch (Exception ex)
            {
                // Anything else, such as a JToken.FromObject failure on userContext, is reported
                // with ex.Message, and the full exception text goes into Error.
                return new ChatResponse
                {
                    Success = false,
                    Message = $"Erro ao enviar mensagem: {ex.Message}",
                    Error = ex.ToString()
                };
            }
        }
        
        /// <summary>
        /// Autentica o partner e obtém o JWT. Envia o hash em JSON: {"partner_hash": "..."}
        /// </summary>
        public async Task<string> AuthenticateAsync(string solbenorToken, string partnerHash)
        {
            // The caller's token is sent under the "UDSLongToken" scheme rather than Bearer, and
            // ApplyAuthHeader is not used, so any earlier JWT is not sent here. On success the
            // "token" field replaces _jwtToken and is returned.
            var authEndpoint = _baseUrl + AUTH_PARTNER_TOKEN;
            var requestBody = new { partner_hash = partnerHash };

            using (var request = new HttpRequestMessage(HttpMethod.Post, authEndpoint))
            {
                request.Headers.TryAddWithoutValidation("Authorization", "UDSLongToken " + solbenorToken);
                request.Content = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json");

                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();

                // Throws instead of returning an error object, and the text holds only the status
                // and its short description; for example, a 401 gives "partner-token respondeu 401
                // (Autenticação expirada ou inválida.)".
                if (!response.IsSuccessStatusCode)
                {
                    var statusCode = (int)response.StatusCode;
                    var errorMsg = TryGetErrorMessage(content);
                    var customMessage = GetHttpStatusDescription(statusCode);
                    throw new HttpRequestException(string.Format("partner-token respondeu {0} ({1})", statusCode, customMessage));
                }

                // A 2xx body that is not a JSON object makes JObject.Parse throw, and _jwtToken
                // keeps its previous value.
                var jObj = JObject.Parse(content);
                _jwtToken = DataTransformer.GetString(jObj, "token");
                return _jwtToken;
            }
        }

        /// <summary>
        /// Each call site passes a fresh request, so the header is added once per request. With no
        /// token, requests go out without Authorization.
        /// </summary>
        private void ApplyAuthHeader(HttpRequestMessage request)
        {
            if (!string.IsNullOrWhiteSpace(_jwtToken))
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _jwtToken);
        }

        /// <summary>
        /// Cria uma sessão.
        /// POST /session
        /// </summary>
        public async Task<string> CreateSessionAsync(string customerId, string agentId)
        {
            // A null agentId becomes empty, which makes EnsureSessionAsync return null without any
            // request; a blank customerId does the same.
            return await EnsureSessionAsync(customerId, agentId ?? string.Empty, null);
        }

        /// <summary>
        /// Returns sessionId unchanged when it is non-blank, returns null when customerId or
        /// agentId is blank, and otherwise POSTs /session. A non-success status throws
        /// HttpRequestException whose message is only GetHttpStatusDescription's text, such as
        /// "Acesso negado." for 403.
        /// </summary>
        private async Task<string> EnsureSessionAsync(string customerId, string agentId, string sessionId)
        {
            if (!string.IsNullOrWhiteSpace(sessionId)) return sessionId;
            if (string.IsNullOrWhiteSpace(customerId) || string.IsNullOrWhiteSpace(agentId)) return null;

            var sessionPayload = new { entity_id = agentId };
            var json = JsonConvert.SerializeObject(sessionPayload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            using (var sessionRequest = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/session"))
            {
                sessionRequest.Content = content;
                sessionRequest.Headers.TryAddWithoutValidation("x-customer-id", customerId);
                sessionRequest.Headers.TryAddWithoutValidation("Content-Type", "application/json");
                ApplyAuthHeader(sessionRequest);

                // The 20-second token cancels before the client's 30-second Timeout, and the
                // cancellation reaches the caller as an OperationCanceledException.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    HttpResponseMessage sessionResponse = await _httpClient.SendAsync(sessionRequest, cts.Token);
                    string sessionResponseText = await sessionResponse.Content.ReadAsStringAsync();

                    if (!sessionResponse.IsSuccessStatusCode)
                    {
                        TryGetErrorMessage(sessionResponseText);
                        throw new HttpRequestException(GetHttpStatusDescription((int)sessionResponse.StatusCode));
                    }

                    // Can return null when a 2xx body lacks id, Id and sessionId.
                    return TryGetSessionId(sessionResponseText);
                }
            }
        }

        /// <summary>
        /// Faz o upload de um arquivo para a sessão (2 passos).
        /// 1) POST /session-file {session_id, file_name, type_file} → id e presigned_url
        /// 2) PUT no presigned_url
        /// </summary>
        public async Task<SessionFileUploadResponse> UploadSessionFileAsync(
            byte[] fileBytes,
            string fileName,
            string typeFile,
            string customerId,
            string sessionId = null,
            string agentId = null)
        {
            // Everything, including EnsureSessionAsync exceptions and JSON parse failures, is
            // caught at the end and turned into Success false with ex.Message.
            try
            {
                // An empty or null byte array is rejected before any network call.
                if (fileBytes == null || fileBytes.Length == 0)
                    return new SessionFileUploadResponse { Success = false, Error = "Arquivo vazio." };
                if (string.IsNullOrWhiteSpace(customerId))
                    return new SessionFileUploadResponse { Success = false, Error = "CustomerId é obrigatório." };

                // Garantir sessão (reusar ou criar em POST /session)
                var agentIdParaSessao = agentId ?? string.Empty;
                // A blank agentId is replaced by whatever ChatPersonalization returns for
                // ChatUIStyle.Padrao, so a session can still be created.
                if (string.IsNullOrWhiteSpace(agentIdParaSessao))
                    agentIdParaSessao = ChatPersonalization.GetAgentIdForStyle(
                        ChatUIStyle.Padrao, null);
                
                // Reuses the given sessionId when it is non-blank; otherwise it creates one.
                sessionId = await EnsureSessionAsync(customerId, agentIdParaSessao, sessionId);
                if (string.IsNullOrWhiteSpace(sessionId))
                    return new SessionFileUploadResponse { Success = false, Error = "Não foi possível obter ou criar a sessão." };

                // Passo 1: POST /session-file com session_id, file_name, type_file (type_file = Content-Type do arquivo, ex.: text/plain, application/pdf)
                var postBody = new
                {
                    session_id = sessionId,
                    file_name = fileName,
                    type_file = typeFile ?? "text/plain"
                };
                // A null typeFile defaults to text/plain, the same default used for the PUT's
                // Content-Type, so the registered type matches the uploaded type.
                var postContent = new StringContent(JsonConvert.SerializeObject(postBody), Encoding.UTF8, "application/json");

                using (var postRequest = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/session-file"))
                {
                    postRequest.Content = postContent;
                    postRequest.Headers.TryAddWithoutValidation("x-customer-id", customerId);
                    postRequest.Headers.TryAddWithoutValidation("Content-Type", "application/json");
                    ApplyAuthHeader(postRequest);

                    HttpResponseMessage postResponse = await _httpClient.SendAsync(postRequest);
                    string postResponseText = await postResponse.Content.ReadAsStringAsync();

                    if (!postResponse.IsSuccessStatusCode)
                    {
                        // A 403, or a body mentioning segurança, security or forbidden, gives the
                        // fixed security message. Otherwise the message shows the status and the
                        // extracted text; for example, 400 with {"message":"bad"} gives "Erro ao
                        // registrar arquivo (400): bad".
                        bool isForbidden = postResponse.StatusCode == HttpStatusCode.Forbidden || ResponseIndicaFalhaSeguranca(postResponseText);
                        string msgErro = isForbidden
                            ? ErroMensagens.ArquivoFalhaSeguranca
                            : $"Erro ao registrar arquivo ({(int)postResponse.StatusCode}): {TryGetErrorMessage(postResponseText)}";
                        return new SessionFileUploadResponse { Success = false, Error = postResponseText, Message = msgErro };
                    }

                    // A 2xx body that is not JSON throws here and lands in the outer catch.
                    JObject jobj = JObject.Parse(postResponseText);
                    string presignedUrl = DataTransformer.GetString(jobj, "presigned_url");
                    if (string.IsNullOrWhiteSpace(presignedUrl))
                        return new SessionFileUploadResponse { Success = false, Error = "Resposta sem presigned_url." };

                    // Identificador do arquivo para o invoke: id ou file_id, senão file_url/s3_uri
                    string fileIdForInvoke = DataTransformer.GetString(jobj, "id") ?? DataTransformer.GetString(jobj, "file_id");
                    if (string.IsNullOrWhiteSpace(fileIdForInvoke))
                    {
                        string urlFallback = DataTransformer.GetString(jobj, "file_url") ?? DataTransformer.GetString(jobj, "s3_uri");
                        if (string.IsNullOrWhiteSpace(urlFallback))
                            urlFallback = TryPresignedUrlToS3Uri(presignedUrl) ?? presignedUrl;
                        fileIdForInvoke = urlFallback;
                    }

                    // A rejected URL stops the upload here, after the file record was already
                    // registered in step 1.
                    var uploadUrl = GetValidatedUploadUrl(presignedUrl);
                    if (uploadUrl == null)
                        return new SessionFileUploadResponse { Success = false, Error = "URL de upload inválida.", Message = "A URL retornada pelo servidor não é permitida para upload." };

                    // Passo 2: PUT no presigned_url (URL validada: HTTPS em host S3 de amazonaws.com)
                    using (var putContent = new ByteArrayContent(fileBytes))
                    {
                        // Remove ensures exactly one Content-Type value, which is then set to
                        // typeFile or text/plain.
                        putContent.Headers.Remove("Content-Type");
                        putContent.Headers.TryAddWithoutValidation("Content-Type", typeFile ?? "text/plain");

                        // The PUT goes without ApplyAuthHeader, so no Bearer token is sent to
                        // storage; the presigned query string carries the S3 authorization.
                        HttpResponseMessage putResponse = await _httpClient.PutAsync(uploadUrl, putContent);
                        if (!putResponse.IsSuccessStatusCode)
                        {
                            string errBody = await putResponse.Content.ReadAsStringAsync();
                            bool isForbidden = putResponse.StatusCode == HttpStatusCode.Forbidden || ResponseIndicaFalhaSeguranca(errBody);
                            string msgErro = isForbidden
                                ? ErroMensagens.ArquivoFalhaSeguranca
                                : $"Erro ao enviar arquivo ao armazenamento ({(int)putResponse.StatusCode}).";
                            return new SessionFileUploadResponse { Success = false, Error = errBody, Message = msgErro };
                        }

                        // Unlike FileUrl, FileId has no URL fallback and is null when the record
                        // had neither id nor file_id.
                        string fileIdFromResponse = DataTransformer.GetString(jobj, "id") ?? DataTransformer.GetString(jobj, "file_id");

                        // Coleta QA: registrar o arquivo original
                        try
                        {
                            // Runs only after a successful PUT, keyed by the session id that was
                            // actually used.
                            ColetaGoldenSessoes.RegistrarOriginal(sessionId, fileName, fileBytes);
                        }
                        catch (Exception)
                        {
                            // Coleta nao deve interromper o fluxo de upload
                        }

                        // SessionId is returned even when the caller supplied it, unlike
                        // SendMessageAsync.
                        return new SessionFileUploadResponse
                        {
                            Success = true,
                            SessionId = sessionId,
                            FileUrl = fileIdForInvoke,
                            FileId = fileIdFromResponse
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Error gets the full exception text with its stack trace; Message gets the short
                // text.
                return new SessionFileUploadResponse { Success = false, Error = ex.ToString(), Message = ex.Message };
            }
        }

        /// <summary>
        /// Valida a URL de upload (presigned_url da API).
        /// Apenas URLs HTTPS para hosts S3 (evita SSRF).
        /// </summary>
        private static string GetValidatedUploadUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || !uri.IsAbsoluteUri)
                return null;
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return null;
            string host = uri.Host ?? string.Empty;
            if (host.Length == 0) return null;
            if (System.Net.IPAddress.TryParse(host, out _))
                return null;
            string hostLower = host.ToLowerInvariant();
            // The leading dot is required, so a host such as "xamazonaws.com" does not match.
            if (!hostLower.EndsWith(".amazonaws.com", StringComparison.Ordinal))
                return null;
            if (!hostLower.StartsWith("s3.", StringComparison.Ordinal) && hostLower.IndexOf(".s3.", StringComparison.Ordinal) < 0)
                return null;
            // Returns the parsed AbsoluteUri rather than the input string, so the PUT uses Uri's
            // normalized form.
            return uri.AbsoluteUri;
        }

        /// <summary>
        /// Converte URL pré-assinada (https://bucket.s3.region.amazonaws.com/key) em s3://bucket/key.
        /// </summary>
        private static string TryPresignedUrlToS3Uri(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            if (url.TrimStart().StartsWith("s3://", StringComparison.OrdinalIgnoreCase))
                return url.Trim();
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || !uri.IsAbsoluteUri)
                return null;
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return null;
            var hostOriginal = uri.Host ?? string.Empty;
            var hostLower = hostOriginal.ToLowerInvariant();
            // The bucket is the host text before the first ".s3.", in its original casing. A
            // path-style host such as s3.us-east-1.amazonaws.com has no ".s3.", so idx is -1 and
            // the result is null.
            int idx = hostLower.IndexOf(".s3.", StringComparison.Ordinal);
            if (idx <= 0 || !hostLower.EndsWith(".amazonaws.com", StringComparison.Ordinal)) return null;
            var bucket = hostOriginal.Substring(0, idx);
            var path = uri.AbsolutePath ?? "/";
            // A path of "/" has no object key, so there is nothing to convert.
            if (path.Length <= 1) return null;
            // The query string is dropped, and AbsolutePath keeps percent-escapes; /a%20b.pdf
            // becomes the key a%20b.pdf.
            var key = path.TrimStart('/');
            return "s3://" + bucket + "/" + key;
        }

        /// <summary>Retorna uma mensagem curta e clara para o status HTTP (para exibir ao usuário).</summary>
        internal static string GetHttpStatusDescription(int statusCode)
        {
            // Eight statuses have fixed texts; any other status falls to the default, so 418 gives
            // "Erro inesperado (código 418).".
            switch (statusCode)
            {
                case 400: return "Dados da requisição inválidos.";
                case 401: return "Autenticação expirada ou inválida.";
                case 403: return "Acesso negado.";
                case 404: return "Recurso não encontrado no servidor.";
                case 500: return "Erro interno do servidor.";
                case 502: return "Serviço de IA temporariamente inacessível.";
                case 503: return "Serviço temporariamente indisponível.";
                case 504: return "O servidor não respondeu a tempo.";
                default: return $"Erro inesperado (código {statusCode}).";
            }
        }

        /// <summary>
        /// Indica se a resposta do servidor informa falha de segurança no arquivo
        /// (texto contendo "segurança", "security" ou "forbidden").
        /// </summary>
        private static bool ResponseIndicaFalhaSeguranca(string responseText)
        {
            // Case-insensitive substring search over the whole body, so "Forbidden" anywhere in an
            // error payload counts.
            if (string.IsNullOrWhiteSpace(responseText)) return false;
            var text = responseText.Trim();
            return text.IndexOf("segurança", StringComparison.OrdinalIgnoreCase) >= 0
                   || text.IndexOf("security", StringComparison.OrdinalIgnoreCase) >= 0
                   || text.IndexOf("forbidden", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the "message" field when it is non-empty. Otherwise it returns the input
        /// unchanged, which covers null or blank input, bodies that are not JSON, and JSON without
        /// a message.
        /// </summary>
        private static string TryGetErrorMessage(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return json;
            try
            {
                var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(json);
                return !string.IsNullOrEmpty(errorResponse?.message) ? errorResponse.message : json;
            }
            catch { }
            return json;
        }

        /// <summary>
        /// Tries id, Id and sessionId in that order. Blank input, invalid JSON or a non-object such
        /// as an array all give null.
        /// </summary>
        private static string TryGetSessionId(string sessionResponseText)
        {
            if (string.IsNullOrWhiteSpace(sessionResponseText)) return null;
            try
            {
                var sessionObj = JObject.Parse(sessionResponseText);
                return DataTransformer.GetString(sessionObj, "id") ?? DataTransformer.GetString(sessionObj, "Id") ?? DataTransformer.GetString(sessionObj, "sessionId");
            }
            catch { return null; }
        }

        
        
        
        
        /// <summary>
        /// Sends PATCH /message/{messageId}/feedback with "feedback" and, when non-blank, a trimmed
        /// "reason". A 2xx response ignores the body. Other statuses return the extracted message
        /// plus the numeric status, and exceptions return only ex.Message.
        /// </summary>
        public async Task<FeedbackResponse> SendFeedbackAsync(string messageId, string feedback, string reason = null)
        {
            if (string.IsNullOrWhiteSpace(messageId))
                return new FeedbackResponse { Success = false, Error = "ID da mensagem não disponível." };

            try
            {
                var bodyObj = new JObject { ["feedback"] = feedback };
                if (!string.IsNullOrWhiteSpace(reason))
                    bodyObj["reason"] = reason.Trim();
                var content = JsonConvert.SerializeObject(bodyObj);
                var endpoint = _baseUrl + "/message/" + messageId + "/feedback";

                using (var request = new HttpRequestMessage(new HttpMethod("PATCH"), endpoint))
                {
                    request.Content = new StringContent(content, Encoding.UTF8, "application/json");
                    ApplyAuthHeader(request);

                    HttpResponseMessage response = await _httpClient.SendAsync(request);
                    string result = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                        return new FeedbackResponse { Success = true };

                    return new FeedbackResponse
                    {
                        Success = false,
                        Error = TryGetErrorMessage(result),
                        HttpStatusCode = (int)response.StatusCode
                    };
                }
            }
            catch (Exception ex)
            {
                return new FeedbackResponse { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Detecta quota_exceeded no corpo de um HTTP 429 e lê retryAfterSeconds, quando presente.
        /// </summary>
        internal static bool TentarLerQuotaExcedida(string responseText, out int? segundosParaLiberar)
        {
            // The out value is reset first, so it is null on every false return.
            segundosParaLiberar = null;
            if (string.IsNullOrWhiteSpace(responseText)) return false;

            try
            {
                JObject rootJson = JObject.Parse(responseText);
                JToken error = rootJson["error"];

                // && binds tighter than ||, giving two alternatives: error is the string
                // "quota_exceeded", or error is an object whose type or code is "quota_exceeded".
                bool declaraQuotaExcedida =
                    error is JValue valor && valor.Type == JTokenType.String && (string)valor == "quota_exceeded" ||
                    error is JToken obj && obj.Type == JTokenType.Object &&
                        ((string)obj["type"] == "quota_exceeded" || (string)obj["code"] == "quota_exceeded");

                if (!declaraQuotaExcedida) return false;

                JToken retry = rootJson["retryAfterSeconds"];
                // Only a positive JSON integer is used.
                // {"error":"quota_exceeded","retryAfterSeconds":30} gives true and 30, while a
                // value of 0, "30" or 1.5 still gives true with null.
                if (retry is JValue retryValor && retryValor.Type == JTokenType.Integer && (int)retryValor > 0)
                {
                    segundosParaLiberar = (int)retryValor;
                }
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        private static ChatResponse BuildErrorResponse(HttpStatusCode statusCode, string responseText, string step)
        {   
            // Message starts as the short status description, and Error always carries the raw
            // body.
            var customMessage = GetHttpStatusDescription((int)statusCode);
            string responseError = responseText; // Padrão: o texto bruto se não for JSON
            string codeParsed = null;
            string requestId = null;
            string errorCat = null;
            
            // Tenta extrair o 'message' do JSON de erro da API
            try
            {
                // code, request_id and category are read only when the body is a JSON object;
                // otherwise they stay null.
                JObject errorObj = JObject.Parse(responseText);
                responseError = DataTransformer.GetString(errorObj, "message") ?? responseError;
                codeParsed = DataTransformer.GetString(errorObj, "code");
                requestId = DataTransformer.GetString(errorObj, "request_id");
                errorCat = DataTransformer.GetString(errorObj, "category");
            }
            catch
            {
                // Se não for JSON, tenta a outra deserialização por segurança (fallback)
                try 
                {
                    var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(responseText);
                    if (!string.IsNullOrEmpty(errorResponse?.message))
                    {
                        responseError = errorResponse.message;
                    }
                }
                catch {}
            }

            // Quota excedida (429 com error=quota_exceeded e retryAfterSeconds): mensagem consolidada e código sintético.
            if (statusCode == (HttpStatusCode)429 &&
                TentarLerQuotaExcedida(responseText, out int? retryAfterSeconds))
            {
                // A 429 with the quota marker replaces any code read from the body and swaps the
                // description for the ErroMensagens text built from the retry seconds, which may
                // be null.
                codeParsed = "QuotaExceeded";
                customMessage = ErroMensagens.IaLimiteDeConsumo(retryAfterSeconds);
            }

            // Synthetic codes apply only when neither the body nor the quota check supplied one.
            // For example, a 504 with a plain-text body gives TimeoutError, while 403 and 503 get
            // no code and ErrorCode stays null.
            if (string.IsNullOrWhiteSpace(codeParsed))
            {
                int st = (int)statusCode;
                if (st == 400) codeParsed = "InvalidPayload";
                else if (st == 401) codeParsed = "Unauthorized";
                else if (st == 429) codeParsed = "RateLimitExceeded";
                else if (st == 500) codeParsed = "IAProcessingError";
                else if (st == 502) codeParsed = "BadGateway";
                else if (st == 504) codeParsed = "TimeoutError";
            }

            return new ChatResponse
            {
                Success = false,
                Message = customMessage,
                Error = responseText,
                HttpStatusCode = (int)statusCode,
                ErrorCode = codeParsed,
                RequestId = requestId,
                Category = errorCat
            };
        }
    }
}
