using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelviLor.Core.Models;

namespace BelviLor.UI
{
    public class PublicacaoSolicitadaEventArgs : EventArgs
    {
        public string PdfPath { get; set; }
        public string Titulo { get; set; }
    }

    public class MaximizarSolicitadoEventArgs : EventArgs
    {
        public string Motivo { get; set; }
    }

    public class AnalyticsPbHost : IDisposable
    {
        public AnalyticsPbHost(Panel panel) { }

        public event EventHandler EscapePressed;
        public event EventHandler<PublicacaoSolicitadaEventArgs> PublicacaoSolicitada;
        public event EventHandler<MaximizarSolicitadoEventArgs> MaximizarSolicitado;

        public void SetPublicacaoHabilitada(bool habilitada) { throw new NotImplementedException(); }
        public void SetPublicacaoMotivoBloqueio(string motivo) { throw new NotImplementedException(); }
        public void Start(string raizUrl, string token, AIChatConfig config, Func<Task<string>> tokenProvider, Func<string> customerIdProvider) { throw new NotImplementedException(); }
        public void EncerrarSessao() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
        public static string MensagemAmigavelDoArranque(Exception ex) { throw new NotImplementedException(); }
    }
}
