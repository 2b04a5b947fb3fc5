/*
 * Checks the mode 0 start sequence against the StandIn log. With a token, the control exchanges it
 * at /auth/partner-token, then creates a session for the customer and subscribes it on the socket.
 * Without a token, nothing about the customer reaches the server. Iniciar records the log length
 * before starting, so each test looks only at lines written after that point.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

public class StartTests
{
    /// <summary>Mode 0 against the stand-in, started as the host does; returns the log position before the start.</summary>
    private static ControlHost Iniciar(string cliente, string token, out int antes)
    {
        var inicio = StandIn.Log.Length;
        var host = new ControlHost(c =>
        {
            c.SetApiBaseUrl(StandIn.Url);
            c.SetCustomerId(cliente);
            if (token != null)
            {
                c.SetOnvioToken(token);
            }
            c.SetUser("joao.silva");
            c.SetMode(0);
        });
        host.Run(() => host.Control.InitializeConetion());
        antes = inicio;
        return host;
    }

    [Fact]
    public void Start_ComToken_TrocaOTokenAbreASessaoEAssinaNoSocket()
    {
        var cliente = "cliente-" + Guid.NewGuid().ToString("N");
        using (var host = Iniciar(cliente, "token-start", out int antes))
        {
            Assert.True(StandIn.WaitForLog("customer=" + cliente));
            var linhas = StandIn.Log.Skip(antes).ToList();
            var sessao = linhas.First(l => l.EndsWith("customer=" + cliente));
            int troca = linhas.IndexOf("POST /auth/partner-token 200");
            // The token exchange must come before the session line; if it is missing, IndexOf
            // gives -1 and falls outside the range.
            Assert.InRange(troca, 0, linhas.IndexOf(sessao) - 1);
            Assert.StartsWith("POST /session 200 session=", sessao);
            // The fourth word is "session=<id>", and the prefix is stripped to get the id.
            var id = sessao.Split(' ')[3].Substring("session=".Length);
            Assert.True(StandIn.WaitForLog("WS subscribe session=" + id));
        }
    }

    [Fact]
    public void Start_SemToken_NaoTrocaTokenNemConecta()
    {
        var cliente = "cliente-" + Guid.NewGuid().ToString("N");
        using (var host = Iniciar(cliente, null, out int antes))
        {
            // An absence cannot be polled for, so the test waits a fixed time before checking.
            Thread.Sleep(2500);
            var linhas = StandIn.Log.Skip(antes).ToList();
            // No token exchange, no line naming this customer, and no socket connect may appear.
            Assert.DoesNotContain(linhas, l => l.StartsWith("POST /auth/partner-token") || l.Contains(cliente) || l == "WS connect");
        }
    }
}
