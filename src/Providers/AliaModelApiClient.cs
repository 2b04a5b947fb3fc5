using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelviLor.Providers
{
    /// <summary>Mesagens do formato OpenAI-v1 (role/content), como a Model API serverless espera.</summary>
    public sealed class ModelApiMessage
    {
        [JsonProperty("role")] public string Role { get; set; }
        [JsonProperty("content")] public string Content { get; set; }

        public static ModelApiMessage System(string content) { return new ModelApiMessage { Role = "system", Content = content }; }
        public static ModelApiMessage User(string content) { return new ModelApiMessage { Role = "user", Content = content }; }
    }

    /// <summary>Falha ao falar com a Model API. QuotaExcedida marca o 429 de orçamento/uso.</summary>
    public sealed class ModelApiException : Exception
    {
        public ModelApiException(string message, HttpStatusCode? status = null, string body = null, bool quotaExcedida = false, int? retryAfterSegundos = null)
            : base(message)
        {
            Status = status;
            Body = body;
            QuotaExcedida = quotaExcedida;
            RetryAfterSegundos = retryAfterSegundos;
        }

        public HttpStatusCode? Status { get; }
        public string Body { get; }
        public bool QuotaExcedida { get; }
        public int? RetryAfterSegundos { get; }
    }

    /// <summary>
    /// Cliente .NET 4.7.2 para a Model API do produto Alia.
    /// Contrato OpenAI-compatible: POST {upstream}/chat/completions com messages + json_schema.
    /// </summary>
    public sealed class AliaModelApiClient : IDisposable
    {
        public const string DefaultUpstreamUrl = "https://model-api.example/v1";
        public const string DefaultModel = "claude-sonnet-4-6";

        /// <summary>
        /// Identificador que vai para a Model API quando a chamada passa pelo proxy do produto.
        /// </summary>
        public const string ModeloDoProxy = "claude-sonnet-5";

        public const int DefaultMaxTokens = 32768;

        private readonly string _upstreamUrl;
        private readonly string _token;
        private readonly HttpClient _http;
        private bool _disposed;
        private readonly ProxyDoProduto _proxy;

        // Ativa quando o proxy atribui custo por sessão. Cria uma sessão no backend uma vez e reusa o id
        // em todas as chamadas do mesmo cliente. Se o backend não suportar sessão, cai para o modo sem
        // sessão — nunca quebra a conversa por causa disso.
        private Task<string> _sessao;
        private volatile bool _sessaoRejeitada;
        private readonly object _sessaoLock = new object();

        // Garante TLS 1.2 ao conversar com a Model API ou com o proxy do produto.
        static AliaModelApiClient()
        {
            // The flag is OR-ed in, so protocols already enabled stay on. It runs once per
            // AppDomain, before any instance exists.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { /* ignora */ }
        }

        public string Model { get; set; } = DefaultModel;
        public int MaxTokens { get; set; } = DefaultMaxTokens;

        public AliaModelApiClient(
            string upstreamUrl = null,
            string token = null,
            TimeSpan? timeout = null,
            ProxyDoProduto proxy = null,
            HttpMessageHandler handler = null)
        {
            _proxy = proxy;

            // Com proxy, o modelo e a base vêm do proxy do produto.
            if (proxy != null) Model = ModeloDoProxy;

            // With a proxy, the upstream URL always comes from proxy.ChatUrl, and upstreamUrl is
            // ignored. Without one, a trailing slash is trimmed so that "/chat/completions" joins
            // cleanly.
            _upstreamUrl = proxy != null
                ? proxy.ChatUrl
                : (string.IsNullOrWhiteSpace(upstreamUrl) ? DefaultUpstreamUrl : upstreamUrl.TrimEnd('/'));
            _token = token ?? string.Empty;

            // The default timeout is 10 minutes; it also bounds session creation, which shares
            // this HttpClient.
            _http = new HttpClient(handler ?? new HttpClientHandler()) { Timeout = timeout ?? TimeSpan.FromMinutes(10) };
        }

        /// <summary>
        /// Chat completions estruturado: força <c>response_format</c> json_schema (strict) e devolve o
        /// objeto já parseado segundo o schema informado. Lança ModelApiException em erro ou resposta vazia.
        /// </summary>
        public async Task<JObject> CompleteStructuredAsync(IList<ModelApiMessage> messages, string schemaName, object jsonSchema, CancellationToken cancellationToken = default)
        {
            if (messages == null || messages.Count == 0) throw new ArgumentException("messages obrigatório", nameof(messages));
            if (jsonSchema == null) throw new ArgumentNullException(nameof(jsonSchema));

            var payload = new JObject
            {
                ["model"] = Model,
                ["messages"] = JArray.FromObject(messages),
                ["max_tokens"] = MaxTokens,
                ["stream"] = false,
                ["response_format"] = new JObject
                {
                    ["type"] = "json_schema",
                    ["json_schema"] = new JObject
                    {
                        ["name"] = SanitizeSchemaName(schemaName),
                        ["strict"] = true,
                        ["schema"] = JToken.FromObject(jsonSchema)
                    }
                }
            };

            var content = await PostAsync(payload, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(content))
                throw new ModelApiException("A Model API devolveu conteúdo vazio na resposta estruturada.");
            try { return JObject.Parse(content); }
            catch (JsonException e)
            {
                // Keeps at most 500 characters of the bad reply in the exception body, with an
                // ellipsis appended when cut.
                var trecho = content.Length > 500 ? content.Substring(0, 500) + "…" : content;
                throw new ModelApiException("A Model API devolveu um JSON inválido apesar do response_format estruturado: " + e.Message, body: trecho);
            }
        }

        private static string SanitizeSchemaName(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return "response";
            var sb = new StringBuilder(nome.Length);
            // Any character other than a letter, digit, '_' or '-' becomes '_'. For example, "my
            // schema!" becomes "my_schema_".
            foreach (var c in nome) sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            var s = sb.ToString();
            // Names are capped at 64 characters.
            if (s.Length > 64) s = s.Substring(0, 64);
            return s.Length == 0 ? "response" : s;
        }

        private async Task<string> PostAsync(JObject payload, CancellationToken cancellationToken)
        {
            var url = _upstreamUrl + "/chat/completions";
            var json = JsonConvert.SerializeObject(payload, Formatting.None);

            using (var req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                // Com proxy: Bearer do usuario logado + x-customer-id (e x-session-id quando ha sessao viva).
                // Sem proxy: Bearer estatico.
                string sessao = null;
                if (_proxy != null)
                {
                    // The session is resolved before the headers are applied, because
                    // AplicarHeadersAsync only adds x-session-id when it receives a non-empty id.
                    sessao = await GarantirSessaoAsync().ConfigureAwait(false);
                    await _proxy.AplicarHeadersAsync(req, sessao).ConfigureAwait(false);
                }
                else if (!string.IsNullOrEmpty(_token))
                {
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _token);
                }

                HttpResponseMessage res;
                try
                {
                    res = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new ModelApiException($"Tempo esgotado ao chamar a Model API ({_http.Timeout.TotalMinutes:0} min).");
                }
                catch (HttpRequestException e)
                {
                    throw new ModelApiException("Falha de rede ao chamar a Model API: " + e.Message);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                using (res)
                {
                    var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!res.IsSuccessStatusCode)
                    {
                        var snippet = body != null && body.Length > 500 ? body.Substring(0, 500) + "…" : body;

                        // Sessão rejeitada: desativa a sessão e refaz a mesma chamada SEM x-session-id.
                        if (!string.IsNullOrEmpty(sessao) && ((int)res.StatusCode == 400 || (int)res.StatusCode == 403 || (int)res.StatusCode == 404))
                        {
                            _sessaoRejeitada = true;
                            // The payload is reused as is; PostAsync only serializes it, so the
                            // retried body is identical.
                            return await PostAsync(payload, cancellationToken).ConfigureAwait(false);
                        }

                        // A 429 without "quota_exceeded" in the body is not treated as a quota
                        // error and falls through to the generic exception below.
                        if (res.StatusCode == (HttpStatusCode)429 && IndicaQuotaExcedida(body))
                        {
                            int? retry = null;
                            var delta = res.Headers.RetryAfter?.Delta;
                            // Only a positive Retry-After delta is kept, rounded up to whole
                            // seconds. For example, 1.2 s becomes 2 and 0 s leaves retry null.
                            if (delta.HasValue && delta.Value.TotalSeconds > 0)
                                retry = (int)Math.Ceiling(delta.Value.TotalSeconds);
                            throw new ModelApiException(BelviLor.Core.Utils.ErroMensagens.IaLimiteDeConsumo(retry),
                                res.StatusCode, snippet, quotaExcedida: true, retryAfterSegundos: retry);
                        }
                        throw new ModelApiException(
                            $"Model API devolveu {(int)res.StatusCode} {res.StatusCode}.",
                            res.StatusCode, body: snippet);
                    }
                    return ExtractContent(body);
                }
            }
        }

        // id da sessão da conversa no proxy (null sem proxy ou se o backend não suportar sessão).
        // Exposto para o log/diagnóstico.
        public string SessionId { get; private set; }

        private bool UsaSessao => _proxy != null && _proxy.AtribuiCusto;

        // Uma sessão por cliente: o 1º PostAsync cria, os seguintes reusam a mesma Task.
        private Task<string> GarantirSessaoAsync()
        {
            if (!UsaSessao || _sessaoRejeitada) return Task.FromResult<string>(null);
            lock (_sessaoLock)
            {
                // The lock makes concurrent first calls share one CriarSessaoAsync task. A null
                // result is cached too, so creation is never retried for this client.
                return _sessao ?? (_sessao = CriarSessaoAsync());
            }
        }

        private async Task<string> CriarSessaoAsync()
        {
            // CancellationToken.None is used because the task is shared across calls; one caller's
            // cancellation must not kill the session for the others.
            var id = await _proxy.CriarSessaoAsync(_http, Model, CancellationToken.None).ConfigureAwait(false);
            SessionId = id;   // exposto para log/diagnóstico
            return id;
        }

        // Identifica um body de 429 como estouro de orçamento (quota_exceeded).
        internal static bool IndicaQuotaExcedida(string body)
        {
            if (string.IsNullOrEmpty(body)) return false;
            return body.IndexOf("quota_exceeded", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Extrai o conteúdo da resposta no formato OpenAI: choices[0].message.content.
        internal static string ExtractContent(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            JObject root;
            try { root = JObject.Parse(body); }
            catch (JsonException e) { throw new ModelApiException("Resposta da Model API não é JSON: " + e.Message, body: Amostra(body)); }

            // An error.message inside a 2xx body is still raised as a failure.
            var erroMsg = (string)root.SelectToken("error.message");
            if (!string.IsNullOrWhiteSpace(erroMsg))
                throw new ModelApiException("Model API: " + erroMsg, body: Amostra(body));

            // Only the first choice is read. A missing token yields null, which
            // CompleteStructuredAsync turns into an "empty content" error.
            var tok = root.SelectToken("choices[0].message.content");
            if (tok == null) return null;
            if (tok.Type == JTokenType.String) return (string)tok;
            // Array content is concatenated: string items are appended as they are, and object
            // items contribute their "text" field.
            if (tok is JArray blocks)
            {
                var sb = new StringBuilder();
                foreach (var b in blocks)
                {
                    if (b.Type == JTokenType.String) sb.Append((string)b);
                    else { var t = (string)b["text"]; if (!string.IsNullOrEmpty(t)) sb.Append(t); }
                }
                return sb.ToString();
            }
            return tok.ToString();
        }

        private static string Amostra(string body)
        {
            if (body == null) return null;
            return body.Length <= 500 ? body : body.Substring(0, 500) + "…";
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _http.Dispose(); } catch { /* best effort */ }
        }
    }
}
