// Stand-in for the product's proxy API, which can't be had here: auth, sessions, messages, the
// agent (computed from the prompt, see Agente.cs), the WebSocket, files with the storage PUT and
// the Model API, all in memory. One line per handled request on stdout.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

// Keeps all state in memory in one Estado object: sessions, files, messages, issued tokens and the
// sockets subscribed to each session. A client first trades a UDSLongToken header for a JWT at
// /auth/partner-token. Every other route, except analytics and requests to the storage host, then
// checks that the Bearer string is one of the tokens issued. A file is registered through
// /session-file, whose URL points at the storage host; the PUT there stores the bytes and, 200 ms
// later, pushes a file_scan_result to each socket that subscribed to that session. Socket
// agent_request and HTTP invoke both end in Concluir, which records the CLIENT and AGENT messages
// and adds word counts to the session.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// The addresses are bound below (the --urls ones plus the storage), so Kestrel's notice that it
// overrides --urls is left out.
builder.Logging.AddFilter("Microsoft.AspNetCore.Server.Kestrel", LogLevel.Error);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
var storageHost = builder.Configuration["storage-host"];
var storageCert = builder.Configuration["storage-cert"];
bool comStorage = !string.IsNullOrEmpty(storageHost) && !string.IsNullOrEmpty(storageCert);
// Another stand-in (a test run beside this one) may hold 443: it then hands this server's PUTs
// over, by the port in the upload URL.
bool escuta443 = comStorage && PortaLivre(443);
int portaHttp = new Uri(urls.Split(';')[0]).Port;
builder.WebHost.ConfigureKestrel(k =>
{
    foreach (var u in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
    {
        var uri = new Uri(u);
        if (IPAddress.TryParse(uri.Host, out var ip))
            k.Listen(ip, uri.Port);
        else
            k.ListenLocalhost(uri.Port);
    }
    if (escuta443)
    {
        var cert = X509CertificateLoader.LoadPkcs12FromFile(storageCert, null);
        k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert));
    }
});
var app = builder.Build();
var estado = new Estado { StorageHost = storageHost ?? "belvilor-standin.s3.sa-east-1.amazonaws.com" };

// One line per request: "METHOD PATH STATUS" plus what the handler added, or the handler's own line.
app.Use(async (ctx, next) =>
{
    await next();
    if (ctx.Items["linha"] is string linha)
        Estado.Log(linha);
    else
        Estado.Log(ctx.Request.Method + " " + ctx.Request.Path + " " + ctx.Response.StatusCode + ctx.Items["extra"]);
});

var analytics = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "wwwroot", "analytics");
if (Directory.Exists(analytics))
    app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(analytics)), RequestPath = "/analytics" });

// Everything but the token exchange, the analytics page and the storage PUT needs a Bearer this
// stand-in issued.
app.Use(async (ctx, next) =>
{
    bool livre = ctx.Request.Path == "/auth/partner-token" || ctx.Request.Path.StartsWithSegments("/analytics")
        || (comStorage && ctx.Request.Host.Host == storageHost);
    if (!livre && estado.Portador(ctx) == null)
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { message = "Token ausente ou inválido." });
        return;
    }
    await next();
});
app.UseWebSockets();

app.MapPost("/auth/partner-token", async (HttpContext ctx) =>
{
    var auth = ctx.Request.Headers.Authorization.ToString().Trim();
    var longo = auth.StartsWith("UDSLongToken ", StringComparison.Ordinal) ? auth.Substring(13).Trim() : "";
    var corpo = await Estado.Ler(ctx);
    if (longo.Length == 0)
        return Results.Json(new { message = "UDSLongToken ausente." }, statusCode: 401);
    return Results.Json(new { token = estado.EmitirJwt(Estado.Texto(corpo, "partner_hash")) });
});

app.MapPost("/session", async (HttpContext ctx) =>
{
    var corpo = await Estado.Ler(ctx);
    string cliente = ctx.Request.Headers["x-customer-id"].ToString();
    var modelo = Estado.Texto(corpo, "model");
    var entidade = Estado.Texto(corpo, "entity_id");
    if (modelo == null && string.IsNullOrWhiteSpace(entidade))
        return Results.Json(new { message = "entity_id ou model obrigatório." }, statusCode: 400);
    if (modelo == null && string.IsNullOrWhiteSpace(cliente))
        return Results.Json(new { message = "x-customer-id obrigatório." }, statusCode: 400);
    var s = new Sessao { Id = Guid.NewGuid().ToString(), EntityId = entidade, CustomerId = cliente, Model = modelo, CreatedAt = DateTime.UtcNow };
    estado.Sessoes[s.Id] = s;
    ctx.Items["extra"] = " session=" + s.Id + (modelo != null ? " model=" + modelo : " entity=" + entidade) + " customer=" + cliente;
    if (modelo != null)
        return Results.Json(new { id = s.Id });
    return Results.Json(new { id = s.Id, entity_id = s.EntityId, customer_id = s.CustomerId });
});

app.MapGet("/session/{id}", (string id) =>
{
    if (!estado.Sessoes.TryGetValue(id, out var s))
        return Results.Json(new { message = "Sessão não encontrada." }, statusCode: 404);
    return Results.Json(new
    {
        id = s.Id,
        entity_id = s.EntityId,
        customer_id = s.CustomerId,
        created_at = Estado.Iso(s.CreatedAt),
        metrics = new { input_tokens = s.InputTokens, output_tokens = s.OutputTokens, messages = estado.DaSessao(id).Length }
    });
});

app.MapPost("/message", async (HttpContext ctx) =>
{
    var corpo = await Estado.Ler(ctx);
    var sid = Estado.Texto(corpo, "id");
    if (sid == null || !estado.Sessoes.ContainsKey(sid))
        return Results.Json(new { message = "Sessão não encontrada." }, statusCode: 404);
    var m = estado.NovaMensagem(sid, Estado.Texto(corpo, "sender") ?? "CLIENT", Estado.Texto(corpo, "content") ?? "", Estado.Texto(corpo, "status") ?? "PENDING", null);
    return Results.Json(new { id = m.Id });
});

app.MapGet("/message/session/{id}", (string id) =>
{
    if (!estado.Sessoes.ContainsKey(id))
        return Results.Json(new { message = "Sessão não encontrada." }, statusCode: 404);
    return Results.Json(estado.DaSessao(id).Select(m => new
    {
        id = m.Id,
        session_id = m.SessionId,
        sender = m.Sender,
        content = m.Content,
        status = m.Status,
        request_id = m.RequestId,
        created_at = Estado.Iso(m.CreatedAt),
        updated_at = Estado.Iso(m.UpdatedAt),
        input_tokens = m.InputTokens,
        output_tokens = m.OutputTokens
    }));
});

app.MapPost("/agent/{id}/invoke", async (HttpContext ctx, string id) =>
{
    var corpo = await Estado.Ler(ctx);
    if (!estado.Sessoes.TryGetValue(id, out var s))
        return Results.Json(new { message = "Sessão não encontrada." }, statusCode: 404);
    var prompt = Estado.Texto(corpo, "prompt") ?? "";
    var resposta = Agente.Responder(prompt, estado.NomesDosArquivos(corpo?["files"] as JsonArray));
    var agente = estado.Concluir(s, prompt, null, resposta);
    if (resposta == null)
        return Results.Json(new { message = Agente.MensagemDeFalha, code = Agente.CodigoDeFalha }, statusCode: 500);
    return Results.Json(new { content = resposta, message_id = agente.Id });
});

app.MapMethods("/message/{id}/feedback", new[] { "PATCH" }, async (HttpContext ctx, string id) =>
{
    var corpo = await Estado.Ler(ctx);
    var m = estado.AcharMensagem(id);
    if (m == null)
        return Results.Json(new { message = "Mensagem não encontrada." }, statusCode: 404);
    m.Feedback = Estado.Texto(corpo, "feedback");
    ctx.Items["linha"] = "PATCH /message/" + id + "/feedback " + m.Feedback + " 200";
    return Results.Json(new { });
});

app.MapPost("/session-file", async (HttpContext ctx) =>
{
    var corpo = await Estado.Ler(ctx);
    if (string.IsNullOrWhiteSpace(ctx.Request.Headers["x-customer-id"].ToString()))
        return Results.Json(new { message = "x-customer-id obrigatório." }, statusCode: 400);
    var sid = Estado.Texto(corpo, "session_id");
    var nome = Estado.Texto(corpo, "file_name");
    if (sid == null || !estado.Sessoes.ContainsKey(sid))
        return Results.Json(new { message = "Sessão não encontrada." }, statusCode: 404);
    if (string.IsNullOrWhiteSpace(nome))
        return Results.Json(new { message = "file_name obrigatório." }, statusCode: 400);
    var a = new Arquivo { Id = Guid.NewGuid().ToString(), SessionId = sid, Name = nome, Type = Estado.Texto(corpo, "type_file") };
    estado.Arquivos[a.Id] = a;
    ctx.Items["extra"] = " file=" + a.Id;
    // The URL carries no signature, unlike an S3 presigned URL, which has X-Amz-* signature and
    // expiry query parameters. The PUT handler accepts any body whose path ids match a registered
    // file.
    return Results.Json(new { id = a.Id, presigned_url = "https://" + estado.StorageHost + "/" + sid + "/" + a.Id + "/" + Uri.EscapeDataString(nome) + "?standin-port=" + portaHttp });
});

app.Map("/ws", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest)
    {
        ctx.Response.StatusCode = 400;
        return;
    }
    var con = new Conexao { Ws = await ctx.WebSockets.AcceptWebSocketAsync() };
    Estado.Log("WS connect");
    ctx.Items["linha"] = "WS close";
    try
    {
        var buf = new byte[8192];
        var ms = new MemoryStream();
        while (con.Ws.State == WebSocketState.Open)
        {
            var r = await con.Ws.ReceiveAsync(buf, ctx.RequestAborted);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                await con.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                break;
            }
            ms.Write(buf, 0, r.Count);
            if (!r.EndOfMessage)
                continue;
            var texto = Encoding.UTF8.GetString(ms.ToArray());
            ms.SetLength(0);
            await estado.Tratar(con, texto);
        }
    }
    catch (Exception e) when (e is WebSocketException || e is OperationCanceledException)
    {
    }
    finally
    {
        foreach (var inscritos in estado.Inscritos.Values)
            inscritos.TryRemove(con, out _);
    }
});

if (comStorage)
{
    app.MapPut("/{sessao}/{arquivo}/{nome}", async (HttpContext ctx, string sessao, string arquivo, string nome) =>
    {
        var ms = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(ms);
        var bytes = ms.ToArray();
        if (!estado.Arquivos.TryGetValue(arquivo, out var a) || a.SessionId != sessao || a.Name != nome)
        {
            var dono = ctx.Request.Query["standin-port"].ToString();
            if (dono.Length == 0 || dono == portaHttp.ToString())
                return Results.Text("AccessDenied", statusCode: 403);
            using var repasse = new HttpRequestMessage(HttpMethod.Put, "http://127.0.0.1:" + dono + ctx.Request.Path + ctx.Request.QueryString);
            repasse.Headers.Host = storageHost;
            repasse.Content = new ByteArrayContent(bytes);
            using var resposta = await new HttpClient().SendAsync(repasse);
            ctx.Items["linha"] = "PUT storage " + sessao + "/" + arquivo + "/" + nome + " handed to " + dono + " " + (int)resposta.StatusCode;
            return Results.Text(await resposta.Content.ReadAsStringAsync(), statusCode: (int)resposta.StatusCode);
        }
        a.Bytes = bytes;
        var scan = Agente.TemEicar(bytes) ? "THREATS_FOUND" : "NO_THREATS_FOUND";
        ctx.Items["linha"] = "PUT storage " + sessao + "/" + arquivo + "/" + nome + " " + bytes.Length + " scan=" + scan;
        // The scan result follows the upload, as the storage's scanner does.
        _ = Task.Run(async () =>
        {
            await Task.Delay(200);
            estado.Sessoes.TryGetValue(sessao, out var s);
            var evento = new JsonObject
            {
                ["type"] = "file_scan_result",
                ["file_id"] = a.Id,
                ["session_id"] = sessao,
                ["partner_id"] = s?.CustomerId,
                ["file_name"] = a.Name,
                ["scan_status"] = scan,
                ["upload_status"] = "COMPLETED",
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            if (estado.Inscritos.TryGetValue(sessao, out var inscritos))
                foreach (var c in inscritos.Keys)
                    await c.Enviar(evento);
        });
        // The success here is an empty 200 with no ETag header, unlike S3 PutObject, which returns
        // the object's ETag.
        return Results.Ok();
    }).RequireHost(storageHost);
}

app.MapPost("/v1/chat/completions", async (HttpContext ctx) =>
{
    var corpo = await Estado.Ler(ctx);
    var sid = ctx.Request.Headers["x-session-id"].ToString();
    Sessao s = null;
    if (sid.Length > 0 && !estado.Sessoes.TryGetValue(sid, out s))
        return Results.Json(new { error = new { message = "Sessão não encontrada." } }, statusCode: 404);
    ctx.Items["extra"] = " session=" + (sid.Length > 0 ? sid : "-") + " customer=" + ctx.Request.Headers["x-customer-id"];
    var mensagens = corpo?["messages"] as JsonArray ?? new JsonArray();
    var pergunta = mensagens.OfType<JsonObject>().LastOrDefault(m => Estado.Texto(m, "role") == "user");
    var texto = Estado.Texto(pergunta, "content") ?? "";
    if (texto.Contains(Agente.Knob))
        return Results.Json(new { error = new { message = Agente.MensagemDeFalha, code = Agente.CodigoDeFalha } }, statusCode: 500);
    var esquema = corpo?["response_format"]?["json_schema"]?["schema"];
    var conteudo = esquema != null ? Agente.Preencher(esquema, esquema, texto).ToJsonString() : Agente.Responder(texto, new List<string>());
    // Usage counts whitespace-separated words in the message contents, not the tokenizer tokens
    // that a chat-completions service reports.
    int entrada = mensagens.OfType<JsonObject>().Sum(m => Agente.Palavras(Estado.Texto(m, "content")));
    int saida = Agente.Palavras(conteudo);
    if (s != null)
    {
        s.InputTokens += entrada;
        s.OutputTokens += saida;
    }
    return Results.Json(new
    {
        id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model = Estado.Texto(corpo, "model"),
        choices = new[] { new { index = 0, message = new { role = "assistant", content = conteudo }, finish_reason = "stop" } },
        usage = new { prompt_tokens = entrada, completion_tokens = saida, total_tokens = entrada + saida }
    });
});

// The test helper keeps stdin open; when it goes away, so does the server (and port 443).
if (builder.Configuration["exit-with-stdin"] == "true")
{
    _ = Task.Run(() =>
    {
        while (Console.In.ReadLine() != null)
        {
        }
        Environment.Exit(0);
    });
}

await app.StartAsync();
Estado.Log("listening " + urls + (comStorage ? " storage https://" + storageHost + (escuta443 ? "" : " (443 held by another stand-in)") : ""));
await app.WaitForShutdownAsync();

static bool PortaLivre(int porta)
{
    try
    {
        var l = new TcpListener(IPAddress.Loopback, porta);
        l.Start();
        l.Stop();
        return true;
    }
    catch (SocketException)
    {
        return false;
    }
}

class Sessao
{
    public string Id, EntityId, CustomerId, Model;
    public DateTime CreatedAt;
    public int InputTokens, OutputTokens;
}

class Mensagem
{
    public string Id, SessionId, Sender, Content, Status, RequestId, Feedback;
    public DateTime CreatedAt, UpdatedAt;
    public int InputTokens, OutputTokens;
}

class Arquivo
{
    public string Id, SessionId, Name, Type;
    public byte[] Bytes;
}

class Conexao
{
    public WebSocket Ws;
    private readonly SemaphoreSlim _trava = new(1, 1);

    public async Task Enviar(JsonObject evento)
    {
        await _trava.WaitAsync();
        try
        {
            await Ws.SendAsync(Encoding.UTF8.GetBytes(evento.ToJsonString(Estado.Json)), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException || e is InvalidOperationException)
        {
        }
        finally
        {
            _trava.Release();
        }
    }
}

class Estado
{
    public string StorageHost;
    public readonly ConcurrentDictionary<string, Sessao> Sessoes = new();
    public readonly ConcurrentDictionary<string, Arquivo> Arquivos = new();
    public readonly ConcurrentDictionary<string, ConcurrentDictionary<Conexao, byte>> Inscritos = new();
    private readonly List<Mensagem> _mensagens = new();
    private readonly ConcurrentDictionary<string, byte> _emitidos = new();
    private readonly byte[] _chave = RandomNumberGenerator.GetBytes(32);

    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Log(string linha)
    {
        lock (Console.Out)
            Console.WriteLine(linha);
    }

    public static string Iso(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

    public static string Texto(JsonNode no, string chave)
    {
        return no is JsonObject o && o[chave] is JsonValue v && v.TryGetValue(out string s) ? s : null;
    }

    public static async Task<JsonObject> Ler(HttpContext ctx)
    {
        var texto = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        try
        {
            return JsonNode.Parse(texto) as JsonObject;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>A signed HS256 JWT; only the ones issued here are accepted.</summary>
    public string EmitirJwt(string parceiro)
    {
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var cabecalho = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        var carga = B64(Encoding.UTF8.GetBytes(new JsonObject
        {
            ["sub"] = parceiro,
            ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["jti"] = Guid.NewGuid().ToString()
        }.ToJsonString()));
        var jwt = cabecalho + "." + carga + "." + B64(HMACSHA256.HashData(_chave, Encoding.UTF8.GetBytes(cabecalho + "." + carga)));
        _emitidos[jwt] = 0;
        return jwt;
    }

    public string Portador(HttpContext ctx)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal))
            return null;
        var jwt = auth.Substring(7).Trim();
        return _emitidos.ContainsKey(jwt) ? jwt : null;
    }

    public Mensagem NovaMensagem(string sessao, string remetente, string conteudo, string status, string requestId)
    {
        var agora = DateTime.UtcNow;
        var m = new Mensagem { Id = Guid.NewGuid().ToString(), SessionId = sessao, Sender = remetente, Content = conteudo, Status = status, RequestId = requestId, CreatedAt = agora, UpdatedAt = agora };
        lock (_mensagens)
            _mensagens.Add(m);
        return m;
    }

    public Mensagem[] DaSessao(string sessao)
    {
        lock (_mensagens)
            return _mensagens.Where(m => m.SessionId == sessao).ToArray();
    }

    public Mensagem AcharMensagem(string id)
    {
        lock (_mensagens)
            return _mensagens.FirstOrDefault(m => m.Id == id);
    }

    /// <summary>
    /// Marks the last pending CLIENT message of the prompt answered (creating it when none came)
    /// and stores the AGENT message; a null answer is the agent's failure.
    /// </summary>
    public Mensagem Concluir(Sessao s, string prompt, string requestId, string resposta)
    {
        Mensagem cliente;
        lock (_mensagens)
            cliente = _mensagens.LastOrDefault(m => m.SessionId == s.Id && m.Sender == "CLIENT" && m.Status == "PENDING" && m.Content == prompt);
        cliente ??= NovaMensagem(s.Id, "CLIENT", prompt, "PENDING", requestId);
        cliente.Status = "COMPLETED";
        cliente.RequestId ??= requestId;
        cliente.UpdatedAt = DateTime.UtcNow;
        var agente = NovaMensagem(s.Id, "AGENT", resposta ?? Agente.MensagemDeFalha, resposta == null ? "ERROR" : "COMPLETED", requestId);
        agente.InputTokens = Agente.Palavras(prompt);
        agente.OutputTokens = Agente.Palavras(resposta);
        s.InputTokens += agente.InputTokens;
        s.OutputTokens += agente.OutputTokens;
        return agente;
    }

    /// <summary>Names of the files an invoke or agent_request refers to (ids or URLs).</summary>
    public List<string> NomesDosArquivos(JsonArray arquivos)
    {
        var nomes = new List<string>();
        foreach (var f in arquivos ?? new JsonArray())
        {
            var ref_ = f is JsonValue v && v.TryGetValue(out string t) ? t : null;
            if (string.IsNullOrWhiteSpace(ref_))
                continue;
            nomes.Add(Arquivos.TryGetValue(ref_, out var a) ? a.Name : Uri.UnescapeDataString(ref_.Substring(ref_.LastIndexOf('/') + 1)));
        }
        return nomes;
    }

    /// <summary>One client message on the socket: subscribe or agent_request.</summary>
    public async Task Tratar(Conexao con, string texto)
    {
        JsonObject m = null;
        try
        {
            m = JsonNode.Parse(texto) as JsonObject;
        }
        catch (Exception)
        {
        }
        var acao = Texto(m, "action");
        var sid = Texto(m, "session_id");
        Sessoes.TryGetValue(sid ?? "", out var s);
        if (acao == "subscribe")
        {
            Log("WS subscribe session=" + sid);
            if (s != null)
            {
                Inscritos.GetOrAdd(sid, _ => new ConcurrentDictionary<Conexao, byte>())[con] = 0;
                return;
            }
        }
        else if (acao == "agent_request")
        {
            var requestId = Texto(m, "request_id") ?? Guid.NewGuid().ToString();
            Log("WS agent_request session=" + sid + " request=" + requestId);
            if (s != null)
            {
                var prompt = Texto(m, "prompt") ?? "";
                var nomes = NomesDosArquivos(m["files"] as JsonArray);
                _ = Task.Run(() => Transmitir(con, s, prompt, nomes, requestId));
                return;
            }
        }
        else
        {
            await con.Enviar(new JsonObject { ["type"] = "error", ["code"] = "InvalidPayload", ["message"] = "Mensagem sem action conhecida.", ["session_id"] = sid });
            return;
        }
        await con.Enviar(new JsonObject { ["type"] = "error", ["code"] = "SessionNotFound", ["message"] = "Sessão não encontrada.", ["session_id"] = sid });
    }

    /// <summary>The agent's stream for one request: thinking, the chunks, then the final event.</summary>
    private async Task Transmitir(Conexao con, Sessao s, string prompt, List<string> nomes, string requestId)
    {
        NovaMensagem(s.Id, "CLIENT", prompt, "PENDING", requestId);
        JsonObject Evento(string status, string conteudo, int? indice, bool final)
        {
            return new JsonObject
            {
                ["type"] = "agent_response",
                ["request_id"] = requestId,
                ["session_id"] = s.Id,
                ["status"] = status,
                ["content"] = conteudo,
                ["chunk_index"] = indice,
                ["is_final"] = final,
                ["is_thinking"] = false,
                ["step"] = null,
                ["label"] = null,
                ["action_group_name"] = null,
                ["message_id"] = null,
                ["input_tokens"] = null,
                ["output_tokens"] = null,
                ["error_code"] = null,
                ["error_message"] = null,
                ["retryable"] = false,
                ["citations"] = null
            };
        }
        var pensando = Evento("success", null, null, false);
        pensando["is_thinking"] = true;
        pensando["step"] = "knowledge_base_query";
        pensando["label"] = "Consultando a base de conhecimento";
        await con.Enviar(pensando);
        await Task.Delay(100);
        var resposta = Agente.Responder(prompt, nomes);
        if (resposta != null)
        {
            var partes = Agente.Partes(resposta);
            for (int i = 0; i < partes.Count; i++)
            {
                await con.Enviar(Evento("success", partes[i], i, false));
                await Task.Delay(100);
            }
        }
        var agente = Concluir(s, prompt, requestId, resposta);
        var fim = Evento(resposta == null ? "error" : "success", resposta, null, true);
        fim["message_id"] = agente.Id;
        fim["input_tokens"] = agente.InputTokens;
        fim["output_tokens"] = agente.OutputTokens;
        fim["citations"] = new JsonArray();
        if (resposta == null)
        {
            fim["error_code"] = Agente.CodigoDeFalha;
            fim["error_message"] = Agente.MensagemDeFalha;
        }
        await con.Enviar(fim);
    }
}
