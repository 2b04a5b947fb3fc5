/*
 * Drives ChatProvider and WebSocketProvider against the StandIn server. Sessao authenticates to
 * get a JWT and creates a chat session. Conectar opens the socket with that JWT, subscribes the
 * session and waits until the server logs the subscription. The tests then check how server
 * messages become events (agent responses as thinking, chunks and a final, file scan results and
 * server errors), along with a failed connect and URL derivation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelviLor.Core.Models;
using BelviLor.Providers;
using Xunit;

public class WebSocketProviderTests
{
    /// <summary>
    /// The standard EICAR antivirus test string, written as two literals joined together; the
    /// upload scan is expected to report THREATS_FOUND for it.
    /// </summary>
    private const string Eicar = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    /// <summary>A JWT and a chat session from the stand-in, as the control gets them.</summary>
    private static (ChatProvider, string) Sessao()
    {
        var chat = new ChatProvider(StandIn.Url, new AIChatConfig());
        // AuthenticateAsync leaves the JWT in chat.JwtToken, which the socket connect then uses.
        chat.AuthenticateAsync("token-ws", "dominioai").Wait();
        var sessao = chat.CreateSessionAsync("cliente-ws", "agente-ws").Result;
        return (chat, sessao);
    }

    private static WebSocketProvider Conectar(ChatProvider chat, string sessao)
    {
        var ws = new WebSocketProvider(WebSocketProvider.DeriveWebSocketUrl(StandIn.Url), new AIChatConfig());
        ws.ConnectAsync(chat.JwtToken).Wait();
        ws.SubscribeSessionAsync(sessao).Wait();
        // Waiting for the server's log line means the subscription is in place before the test
        // sends anything.
        Assert.True(StandIn.WaitForLog("WS subscribe session=" + sessao));
        return ws;
    }

    [Fact]
    public void AgentRequest_ViraPensandoPedacosEFinal()
    {
        var (chat, sessao) = Sessao();
        var eventos = new List<AgentResponseEventArgs>();
        var estados = new List<bool>();
        using (var ws = new WebSocketProvider(WebSocketProvider.DeriveWebSocketUrl(StandIn.Url), new AIChatConfig()))
        {
            // Events arrive off the test thread, so both lists are only touched under a lock.
            ws.AgentResponseReceived += (s, e) => { lock (eventos) eventos.Add(e); };
            ws.ConnectionStateChanged += (s, e) => { lock (estados) estados.Add(e.IsConnected); };
            ws.ConnectAsync(chat.JwtToken).Wait();
            Assert.True(ws.IsConnected);
            ws.SubscribeSessionAsync(sessao).Wait();
            ws.SendAgentRequestAsync(sessao, "some ```1+1```", null, null).Wait();
            Assert.True(ControlHost.Until(() => { lock (eventos) return eventos.Any(e => e.IsFinal); }));

            // Expected order: a thinking event first, then at least three chunks indexed 0, 1, 2
            // and so on, then a final whose content is the chunks joined in order.
            var pensando = eventos.First();
            var pedacos = eventos.Where(e => !e.IsFinal && !e.IsThinking).ToList();
            var final = eventos.Last();
            Assert.True(pensando.IsThinking);
            Assert.Equal("knowledge_base_query", pensando.Step);
            Assert.True(pedacos.Count >= 3);
            Assert.Equal(Enumerable.Range(0, pedacos.Count), pedacos.Select(e => e.ChunkIndex.Value));
            Assert.Equal("success", final.Status);
            Assert.Equal(string.Concat(pedacos.Select(e => e.Content)), final.Content);
            Assert.Equal("Você perguntou: \"some ```1+1```\".\n\n```1+1```", final.Content);
            Assert.NotNull(final.MessageId);
            Assert.Equal(2, final.InputTokens);
            // All events of one request share a single RequestId.
            Assert.Single(eventos.Select(e => e.RequestId).Distinct());
            Assert.All(eventos, e => Assert.Equal("agent_response", e.EventName));

            ws.DisconnectAsync().Wait();
            // Connection state must change exactly twice: true on connect, then false on
            // disconnect.
            Assert.True(ControlHost.Until(() => { lock (estados) return estados.SequenceEqual(new[] { true, false }); }));
            Assert.False(ws.IsConnected);
        }
    }

    [Theory]
    [InlineData("conteudo limpo", "NO_THREATS_FOUND")]
    [InlineData(Eicar, "THREATS_FOUND")]
    public void Upload_ViraFileScanResult(string conteudo, string esperado)
    {
        // Needs the HTTPS storage name set up; the message says how to prepare it.
        Assert.True(StandIn.StorageReady, "storage indisponível: rode stubs/storage-setup.sh como root (ou 443 está com outro stand-in)");
        var (chat, sessao) = Sessao();
        FileScanResultEventArgs resultado = null;
        using (var ws = Conectar(chat, sessao))
        {
            ws.FileScanResultReceived += (s, e) => resultado = e;
            var upload = chat.UploadSessionFileAsync(Encoding.ASCII.GetBytes(conteudo), "nota.txt", "text/plain", "cliente-ws", sessao).Result;
            Assert.True(upload.Success, upload.Message + " " + upload.Error);
            Assert.True(ControlHost.Until(() => resultado != null));
            Assert.Equal(esperado, resultado.ScanStatus);
            // The scan result comes over the socket and is tied to the upload by FileId and file
            // name.
            Assert.Equal(upload.FileId, resultado.FileId);
            Assert.Equal("nota.txt", resultado.FileName);
        }
    }

    [Fact]
    public void ErroDoServidor_ViraErrorOccurred()
    {
        var (chat, sessao) = Sessao();
        WebSocketErrorEventArgs erro = null;
        using (var ws = Conectar(chat, sessao))
        {
            ws.ErrorOccurred += (s, e) => erro = e;
            // Subscribing an unknown session must raise ErrorOccurred with the SessionNotFound
            // code and that session's id.
            ws.SubscribeSessionAsync("sessao-inexistente").Wait();
            Assert.True(ControlHost.Until(() => erro != null));
            Assert.Equal("SessionNotFound", erro.Code);
            Assert.Equal("sessao-inexistente", erro.SessionId);
        }
    }

    [Fact]
    public void Connect_SemJwtValido_FalhaENaoConecta()
    {
        using (var ws = new WebSocketProvider(WebSocketProvider.DeriveWebSocketUrl(StandIn.Url), new AIChatConfig()))
        {
            // An unknown JWT makes the connect throw and leaves the provider disconnected, so a
            // later subscribe throws too.
            Assert.ThrowsAny<Exception>(() => ws.ConnectAsync("jwt-desconhecido").Wait());
            Assert.False(ws.IsConnected);
            Assert.ThrowsAny<Exception>(() => ws.SubscribeSessionAsync("x").Wait());
        }
    }

    /// <summary>
    /// http becomes ws and https becomes wss, and a trailing slash is dropped before "/ws" is
    /// added.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:5000", "ws://127.0.0.1:5000/ws")]
    [InlineData("https://api.exemplo/", "wss://api.exemplo/ws")]
    public void DeriveWebSocketUrl_TrocaOEsquemaEAcrescentaWs(string api, string esperado)
    {
        Assert.Equal(esperado, WebSocketProvider.DeriveWebSocketUrl(api));
    }
}
