using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BelviLor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Does what a COM host does: a form on the UI thread with the control docked in it.
/// </summary>
internal sealed class ControlHost : IDisposable
{
    /// <summary>
    /// One UI thread for the whole run: Mono's WinForms hands the async continuations of every
    /// form to a control made on the first UI thread, so a thread per host would stall later ones.
    /// </summary>
    private static readonly Lazy<Control> Ui = new Lazy<Control>(() =>
    {
        Control marshal = null;
        var pronto = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            marshal = new Control();
            marshal.CreateControl();
            pronto.Set();
            Application.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        pronto.Wait();
        return marshal;
    });

    private Form _form;

    /// <summary>
    /// Makes a control on the UI thread: Mono ties the WinForms synchronization context to the
    /// thread that made the first control, so none may be made on a test's own thread.
    /// </summary>
    public static T NaTela<T>(Func<T> criar)
    {
        return (T)Ui.Value.Invoke(criar);
    }

    public AIController Control { get; private set; }

    public ControlHost(Action<AIController> configurar = null)
    {
        Ui.Value.Invoke(new Action(() =>
        {
            _form = new Form { Width = 500, Height = 700 };
            Control = new AIController();
            configurar?.Invoke(Control);
            _form.Controls.Add(Control);
            _form.Show();
        }));
    }

    /// <summary>Runs on the UI thread, as the host's calls do.</summary>
    public void Run(Action action)
    {
        _form.Invoke(action);
    }

    public T Run<T>(Func<T> func)
    {
        return (T)_form.Invoke(func);
    }

    /// <summary>Polls until the condition holds or the time runs out.</summary>
    public static bool Until(Func<bool> condicao, int timeoutMs = 15000)
    {
        var limite = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < limite)
        {
            if (condicao())
            {
                return true;
            }
            Thread.Sleep(50);
        }
        return condicao();
    }

    /// <summary>
    /// Waits until the stand-in saw the session's subscription and the control closed its
    /// connect: a question sent before that is dropped as a second send.
    /// </summary>
    public void EsperarConectado(string sessao)
    {
        Assert.True(StandIn.WaitForLog("WS subscribe session=" + sessao));
        Func<string, bool> campo = nome => (bool)typeof(AIController)
            .GetField(nome, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Control);
        Assert.True(Until(() => Run(() => !campo("_webSocketConnecting") && !campo("_waitingWebSocketConnection"))));
    }

    /// <summary>Waits for a window the control opened (a dialog or a message box) and returns it.</summary>
    public Form Esperar(Func<Form, bool> condicao)
    {
        Form achado = null;
        Assert.True(Until(() => (achado = Run(() => Application.OpenForms.Cast<Form>().FirstOrDefault(condicao))) != null),
            "abertas: " + Run(() => string.Join(" | ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + ":" + f.Text + ":" + TextoDaMensagem(f)))));
        return achado;
    }

    /// <summary>The message box's text: Mono draws it from a private field rather than a label.</summary>
    public static string TextoDaMensagem(Form caixa)
    {
        return string.Join("\n", caixa.GetType()
            .GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(caixa) as string)
            .Where(t => !string.IsNullOrEmpty(t) && t != caixa.Text));
    }

    public void Dispose()
    {
        try
        {
            Ui.Value.Invoke(new Action(_form.Close));
        }
        catch (Exception)
        {
        }
    }
}
