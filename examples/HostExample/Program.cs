using System;
using System.Windows.Forms;
using BelviLor;

namespace HostExample
{
    /// <summary>
    /// Does what a COM host does and no more: a form with the control docked, the setters from
    /// the command line, InitializeConetion, the files to AttachFromPath, and every event printed.
    /// Usage: HostExample.exe API_BASE_URL CUSTOMER_ID TOKEN USER MODE [FILES]
    /// FILES: '|'-separated paths; in mode 9 they also answer the held question.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string Arg(int i) => args.Length > i ? args[i] : null;
            var modo = int.TryParse(Arg(4), out var numero) ? numero : 0;
            var arquivos = Arg(5);

            var form = new Form { Text = "Host de exemplo", Width = 500, Height = 720 };
            var chat = new AIController();
            form.Controls.Add(chat);

            chat.OnTransferirDados += c => Console.WriteLine("OnTransferirDados: " + c);
            chat.OnCopyMessage += c => Console.WriteLine("OnCopyMessage: " + c);
            chat.OnChatLoadError += e => Console.WriteLine("OnChatLoadError: " + e);
            chat.OnValidateContent += c =>
            {
                Console.WriteLine("OnValidateContent: " + c);
                if (c.Contains("\"etapa\""))
                {
                    // A stage notice of modes 7 and 8: printed, not answered.
                    return;
                }
                chat.NotifyValidationResult(modo == 9 && !string.IsNullOrWhiteSpace(arquivos)
                    ? string.Join("\n", arquivos.Split('|'))
                    : "{\"validated\": true}");
            };
            chat.OnApply += () =>
            {
                Console.WriteLine("OnApply");
                chat.NotifyOperationResult(true);
            };
            chat.OnEscape += () => Console.WriteLine("OnEscape");
            chat.OnPublish += (pdf, titulo) => Console.WriteLine("OnPublish: " + pdf + " " + titulo);
            chat.OnMaximizeRequest += m => Console.WriteLine("OnMaximizeRequest: " + m);

            chat.SetApiBaseUrl(Arg(0));
            chat.SetCustomerId(Arg(1));
            chat.SetOnvioToken(Arg(2));
            chat.SetUser(Arg(3));
            chat.SetMode(modo);
            form.Shown += (s, e) =>
            {
                chat.InitializeConetion();
                if (!string.IsNullOrWhiteSpace(arquivos))
                {
                    chat.AttachFromPath(arquivos);
                }
            };

            Application.Run(form);
        }
    }
}
