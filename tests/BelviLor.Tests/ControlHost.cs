using System;
using System.Threading;
using System.Windows.Forms;
using BelviLor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Does what a COM host does: a form on its own UI thread with the control docked in it.
/// </summary>
internal sealed class ControlHost : IDisposable
{
    private readonly Thread _thread;
    private Form _form;

    public AIController Control { get; private set; }

    public ControlHost(Action<AIController> configurar = null)
    {
        var pronto = new ManualResetEventSlim();
        Exception falha = null;
        _thread = new Thread(() =>
        {
            try
            {
                _form = new Form { Width = 500, Height = 700 };
                Control = new AIController();
                configurar?.Invoke(Control);
                _form.Controls.Add(Control);
                _form.Load += (s, e) => pronto.Set();
                Application.Run(_form);
            }
            catch (Exception ex)
            {
                falha = ex;
                pronto.Set();
            }
        });
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.IsBackground = true;
        _thread.Start();
        pronto.Wait(TimeSpan.FromSeconds(30));
        if (falha != null)
        {
            throw new InvalidOperationException("host falhou", falha);
        }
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

    public void Dispose()
    {
        try
        {
            _form.Invoke(new Action(_form.Close));
        }
        catch (Exception)
        {
        }
        _thread.Join(5000);
    }
}
