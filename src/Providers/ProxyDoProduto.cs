using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelviLor.Providers
{
    /// <summary>
    /// Proxy do produto: quando ativo, os chats do painel vão para o backend do produto em vez
    /// da Model API interna, que passa a atribuir o consumo das conversas.
    /// O backend recebe Authorization: Bearer do usuario logado + x-customer-id (quando houver)
    /// + o corpo OpenAI intacto, e devolve a mesma resposta que a Model API.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public sealed class ProxyDoProduto
    {
        private readonly string _token;
        private readonly Func<Task<string>> _tokenProvider;
        private readonly string _customerId;

        public ProxyDoProduto(string raizUrl, string token, Func<Task<string>> tokenProvider, string customerId)
        {
            RaizUrl = raizUrl;
            _token = token ?? string.Empty;
            _tokenProvider = tokenProvider;
            _customerId = customerId ?? string.Empty;
        }

        /// <summary>Origem do proxy, sem o sufixo /v1 (que ChatUrl acrescenta).</summary>
        public string RaizUrl { get; }

        public string ChatUrl
        {
            get { return RaizUrl + "/v1"; }
        }

        /// <summary>True quando há customerId para o proxy atribuir o custo — pré-requisito da sessão.</summary>
        public bool AtribuiCusto
        {
            get { return !string.IsNullOrWhiteSpace(_customerId); }
        }

        // Aceita a URL no formato da Model API (".../v1") ou na raiz do proxy e normaliza.
        public static string RaizSemV1(string url)
        {
            var u = (url ?? string.Empty).Trim().TrimEnd('/');
            if (u.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
                u = u.Substring(0, u.Length - "/v1".Length);
            return u;
        }

        public async Task<string> ObterBearerAsync()
        {
            // A fixed token takes precedence over the provider. A provider that throws yields
            // null, and the request then goes without Authorization.
            if (!string.IsNullOrEmpty(_token)) return _token;
            if (_tokenProvider == null) return null;
            try { return await _tokenProvider().ConfigureAwait(false); }
            catch { return null; }
        }

        // Bearer do usuario logado, x-customer-id quando houver e x-session-id que liga a chamada à
        // sessão da conversa.
        public async Task AplicarHeadersAsync(HttpRequestMessage req, string sessionId = null)
        {
            var bearer = await ObterBearerAsync().ConfigureAwait(false);
            if (!string.IsNullOrEmpty(bearer)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
            if (!string.IsNullOrEmpty(_customerId)) req.Headers.TryAddWithoutValidation("x-customer-id", _customerId);
            // The id is trimmed before it is sent; a blank id adds no header.
            if (!string.IsNullOrWhiteSpace(sessionId)) req.Headers.TryAddWithoutValidation("x-session-id", sessionId.Trim());
        }

        /// <summary>
        /// POST {raiz}/session — abre a sessão da conversa e retorna o id. Só roda quando o proxy
        /// atribui custo (<c>AtribuiCusto</c>). Qualquer falha retorna null.
        /// </summary>
        public async Task<string> CriarSessaoAsync(HttpClient http, string model, CancellationToken cancellationToken)
        {
            // Without a customer id there is no cost attribution, so no session is ever opened.
            if (!AtribuiCusto) return null;
            try
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // This bounds session creation to 30 s no matter how long the shared
                    // HttpClient timeout is, so a slow backend cannot stall the first chat call
                    // for long.
                    cts.CancelAfter(TimeSpan.FromSeconds(30));
                    using (var req = new HttpRequestMessage(HttpMethod.Post, RaizUrl + "/session"))
                    {
                        var corpo = new JObject
                        {
                            ["model"] = model
                        };
                        req.Content = new StringContent(JsonConvert.SerializeObject(corpo), Encoding.UTF8, "application/json");
                        // No session id is passed here, since the session is still being created.
                        await AplicarHeadersAsync(req).ConfigureAwait(false);
                        using (var res = await http.SendAsync(req, cts.Token).ConfigureAwait(false))
                        {
                            var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (!res.IsSuccessStatusCode) return null;
                            // Invalid JSON or a non-string "id" throws and is caught below,
                            // returning null like every other failure.
                            var id = (string)JObject.Parse(body)["id"];
                            return string.IsNullOrWhiteSpace(id) ? null : id;
                        }
                    }
                }
            }
            catch { return null; }
        }

        public static HttpClientHandler CriarHandler(BelviLor.Core.Models.AIChatConfig config)
        {
            var handler = new HttpClientHandler();
            if (config == null || !config.UseProxy || string.IsNullOrWhiteSpace(config.ProxyHost)) return handler;

            // A port of zero or less falls back to 8080.
            var port = config.ProxyPort > 0 ? config.ProxyPort : 8080;
            // BypassProxyOnLocal is false, so local addresses also go through the proxy.
            var proxy = new WebProxy(config.ProxyHost.Trim(), port) { BypassProxyOnLocal = false };
            // Credentials are only set when a user is given; a null password becomes an empty
            // string.
            if (!string.IsNullOrEmpty(config.ProxyUser))
                proxy.Credentials = new NetworkCredential(config.ProxyUser, config.ProxyPassword ?? string.Empty);

            handler.Proxy = proxy;
            handler.UseProxy = true;
            return handler;
        }

        private static string Amostra(string body)
        {
            if (body == null) return null;
            return body.Length <= 500 ? body : body.Substring(0, 500) + "…";
        }
    }
}
