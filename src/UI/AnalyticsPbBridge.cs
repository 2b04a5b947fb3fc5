using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BelviLor.Core.Utils;
using BelviLor.Providers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelviLor.UI
{
    /// <summary>
    /// O que o front-end de análise chama por window.external: publicar, maximizar, Esc,
    /// completações estruturadas da Model API e os modelos guardados na pasta local.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class AnalyticsPbBridge
    {
        private readonly AnalyticsPbHost _host;
        private readonly ConcurrentDictionary<string, string> _resultados = new ConcurrentDictionary<string, string>();
        private readonly ModelosVivosStore _modelos = new ModelosVivosStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelviLor", "modelos-vivos"));

        internal AnalyticsPbBridge(AnalyticsPbHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Gera o PDF do documento e entrega ao host com o título limpo. Devolve "" quando publicou,
        /// ou o motivo quando a publicação está desligada.
        /// </summary>
        public string Publicar(string html, string titulo)
        {
            if (!_host.PublicacaoHabilitada)
            {
                return string.IsNullOrEmpty(_host.MotivoBloqueio) ? "Publicação desabilitada." : _host.MotivoBloqueio;
            }
            var caminho = Path.Combine(Path.GetTempPath(), "publicacao-" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(caminho, PdfReportGenerator.GeneratePdf(html));
            _host.NotificarPublicacao(caminho, DataTransformer.SanitizeTitleForDisplay(titulo));
            return "";
        }

        public void Maximizar(string motivo)
        {
            _host.NotificarMaximizar(motivo);
        }

        public void Escapar()
        {
            _host.NotificarEscape();
        }

        /// <summary>
        /// Começa uma completação estruturada (mensagens [{role, content}] e o JSON schema) e
        /// devolve o id que a página consulta em ResultadoDaCompletacao.
        /// </summary>
        public string IniciarCompletacao(string mensagensJson, string nomeSchema, string schemaJson)
        {
            var id = Guid.NewGuid().ToString("N");
            var mensagens = JsonConvert.DeserializeObject<List<ModelApiMessage>>(mensagensJson);
            var schema = JObject.Parse(schemaJson);
            var cliente = _host.Cliente();
            Task.Run(async () =>
            {
                JObject resultado;
                try
                {
                    resultado = new JObject { ["ok"] = true, ["conteudo"] = await cliente.CompleteStructuredAsync(mensagens, nomeSchema, schema).ConfigureAwait(false) };
                }
                catch (Exception ex)
                {
                    resultado = new JObject { ["ok"] = false, ["erro"] = ex.Message };
                }
                _resultados[id] = resultado.ToString(Formatting.None);
            });
            return id;
        }

        /// <summary>null enquanto a completação corre; depois {"ok":true,"conteudo":{...}} ou {"ok":false,"erro":"..."}.</summary>
        public string ResultadoDaCompletacao(string id)
        {
            string resultado;
            return _resultados.TryRemove(id, out resultado) ? resultado : null;
        }

        public string ListarModelos()
        {
            return _modelos.Listar().ToString(Formatting.None);
        }

        public void SalvarModelo(string id, string modeloJson)
        {
            _modelos.Salvar(id, JObject.Parse(modeloJson));
        }

        public void ApagarModelo(string id)
        {
            _modelos.Apagar(id);
        }

        public string ArquivoAberto()
        {
            return _host.ArquivoAberto;
        }
    }
}
