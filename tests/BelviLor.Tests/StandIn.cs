/*
 * Starts one ProxyStandIn server per AppDomain on first use of Url. Every line the server writes
 * on stdout or stderr goes into a shared list, and Log copies that list under a lock. Iniciar
 * finds the built server by walking up from the test assembly's folder, picks a free loopback
 * port, and waits for a line starting with "listening " or for the process to exit. StorageReady
 * later reads that line and probes HTTPS storage once. The process is killed on process exit or
 * domain unload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// The proxy stand-in (stubs/ProxyStandIn) for the whole test run: started once on a free loopback
/// port, with the HTTPS storage name when the storage setup has been done; stopped at exit.
/// </summary>
internal static class StandIn
{
    public const string StorageHost = "belvilor-standin.s3.sa-east-1.amazonaws.com";
    private const string StoragePfx = "/var/lib/belvilor-standin/storage.pfx";

    /// <summary>
    /// Written from the process's output-reading threads and read by Log, always under a lock on
    /// the list itself.
    /// </summary>
    private static readonly List<string> _linhas = new List<string>();
    /// <summary>
    /// Lazy runs the start and the storage probe only once, however many tests touch them; in its
    /// default mode an exception from Iniciar is cached, so every later test gets the same failure.
    /// </summary>
    private static readonly Lazy<string> _url = new Lazy<string>(Iniciar);
    private static readonly Lazy<bool> _storage = new Lazy<bool>(TestarStorage);
    private static Process _processo;

    /// <summary>http://127.0.0.1:PORT</summary>
    public static string Url
    {
        get { return _url.Value; }
    }

    /// <summary>Snapshot of the server's lines so far.</summary>
    public static string[] Log
    {
        get
        {
            // Reading Url first makes sure the server has been started before the snapshot is
            // taken.
            var url = Url;
            lock (_linhas)
            {
                return _linhas.ToArray();
            }
        }
    }

    /// <summary>True when the storage name reaches this server over HTTPS with a trusted certificate.</summary>
    public static bool StorageReady
    {
        get { return _storage.Value; }
    }

    public static bool WaitForLog(string contains, int timeoutMs = 15000)
    {
        // Matches a substring in any line, including lines written for other tests, which is why
        // the tests build unique ids.
        return ControlHost.Until(() => Array.Exists(Log, l => l.Contains(contains)), timeoutMs);
    }

    private static string Iniciar()
    {
        // CodeBase is the test assembly's own folder even when the runner shadow-copies it.
        string raiz = null;
        // Tries the assembly's CodeBase folder first and falls back to the AppDomain base
        // directory.
        foreach (var pasta in new[] { Path.GetDirectoryName(new Uri(typeof(StandIn).Assembly.CodeBase).LocalPath), AppDomain.CurrentDomain.BaseDirectory })
        {
            raiz = pasta;
            // Climbs parent folders until one contains stubs/ProxyStandIn; GetDirectoryName
            // returns null above the root, which ends the climb.
            while (raiz != null && !Directory.Exists(Path.Combine(raiz, "stubs", "ProxyStandIn")))
            {
                raiz = Path.GetDirectoryName(raiz);
            }
            if (raiz != null)
            {
                break;
            }
        }
        if (raiz == null)
        {
            throw new InvalidOperationException("stubs/ProxyStandIn não encontrado acima da pasta dos testes");
        }
        var dll = Path.Combine(raiz, "stubs", "ProxyStandIn", "bin", "Debug", "net10.0", "ProxyStandIn.dll");

        // Listening on port 0 makes the system choose a free port, which is read and released so
        // the server can bind to it.
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        var url = "http://127.0.0.1:" + porta;

        var argumentos = "\"" + dll + "\" --urls " + url + " --exit-with-stdin true";
        // The storage host and certificate arguments are passed only when the certificate file
        // exists.
        if (File.Exists(StoragePfx))
        {
            argumentos += " --storage-host " + StorageHost + " --storage-cert " + StoragePfx;
        }
        var pronto = new ManualResetEventSlim();
        _processo = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", argumentos)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            }
        };
        DataReceivedEventHandler guardar = (s, e) =>
        {
            // Null Data marks the end of a stream and is ignored.
            if (e.Data == null)
            {
                return;
            }
            lock (_linhas)
            {
                _linhas.Add(e.Data);
            }
            // A line starting with "listening " means the server is ready; Exited also sets the
            // event, so a crash does not wait out the full timeout.
            if (e.Data.StartsWith("listening "))
            {
                pronto.Set();
            }
        };
        _processo.OutputDataReceived += guardar;
        _processo.ErrorDataReceived += guardar;
        _processo.Exited += (s, e) => pronto.Set();
        _processo.EnableRaisingEvents = true;
        _processo.Start();
        // Asynchronous reading can only begin after Start, and both streams must be read or the
        // handler never sees their lines.
        _processo.BeginOutputReadLine();
        _processo.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (s, e) => Parar();
        AppDomain.CurrentDomain.DomainUnload += (s, e) => Parar();

        // After 60 seconds with no ready line, or if the process has died, it is killed and the
        // error carries all output captured so far.
        if (!pronto.Wait(60000) || _processo.HasExited)
        {
            Parar();
            lock (_linhas)
            {
                throw new InvalidOperationException("o stand-in não subiu: " + string.Join("\n", _linhas));
            }
        }
        return url;
    }

    private static void Parar()
    {
        try
        {
            // Parar runs from exit and unload handlers, so any exception from Kill is swallowed.
            if (_processo != null && !_processo.HasExited)
            {
                _processo.Kill();
            }
        }
        catch (Exception)
        {
        }
    }

    private static bool TestarStorage()
    {
        if (!Array.Exists(Log, l => l.StartsWith("listening ") && l.Contains("storage https://")))
        {
            return false;
        }
        try
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
            {
                // Any answer will do: it means the name resolved here and the certificate was trusted.
                http.GetAsync("https://" + StorageHost + "/").Wait();
                return true;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }
}
