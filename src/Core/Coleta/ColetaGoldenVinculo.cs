/*
 * Builds and saves a collection case for the assisted account-linking run. The constructor reads
 * the plans file and each accounts file into memory at once; anything unreadable or over the
 * attachment limit is recorded only by name as omitted. Each finished batch adds one turn through
 * RegistrarLote. Gravar then needs at least one turn: it writes the attachments first, then builds
 * the case through ColetaGoldenCaso and hands it to ColetaGoldenStore.GravarCaso, which applies
 * the store's own checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelviLor.Core.Vinculos;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelviLor.Core.Coleta
{
    /// <summary>Monta o caso de coleta do Vinculo assistido: os arquivos de planos e
    /// contas lidos, um turno por lote e o diagnostico por lote.
    /// </summary>
    public sealed class ColetaGoldenVinculo
    {
        /// <summary>
        /// Fixed solution tag; it names the case folder and fills the case's Solucao field.
        /// </summary>
        public const string Solucao = "alia-vinculos";

        /// <summary>
        /// File bytes held in memory in read order: the plans file first, then the accounts files.
        /// </summary>
        private readonly List<ArquivoLido> _arquivos = new List<ArquivoLido>();
        /// <summary>
        /// Names of files that were too large or could not be read; they are listed in the case but
        /// never written as attachments.
        /// </summary>
        private readonly List<string> _omitidos = new List<string>();
        private readonly List<TurnoColetado> _turnos = new List<TurnoColetado>();
        private readonly string _planosToon;

        public ColetaGoldenVinculo(string planosToon, IList<string> contasToons)
        {
            _planosToon = planosToon;
            Ler(planosToon);
            // A null accounts list is treated as empty, so only the plans file is read.
            foreach (string conta in contasToons ?? new string[0]) { Ler(conta); }
        }

        public int Turnos { get { return _turnos.Count; } }

        /// <summary>
        /// Only file names are used. For example, contasToon "C:\dados\contas.toon" and planosToon
        /// "planos.toon" give "Vincular as contas de contas.toon ao plano referencial planos.toon".
        /// A null path contributes an empty name.
        /// </summary>
        public static string PerguntaDoLote(string contasToon, string planosToon)
        {
            return "Vincular as contas de " + Path.GetFileName(contasToon ?? string.Empty)
                + " ao plano referencial " + Path.GetFileName(planosToon ?? string.Empty);
        }

        public void RegistrarLote(
            string contasToon,
            string jsonEntregue,
            VinculacaoDiagnostico diagnostico,
            double? tempoS)
        {
            // Each call adds exactly one turn. A null answer is stored as empty text, and a null
            // diagnostic leaves Diagnostico null.
            _turnos.Add(new TurnoColetado
            {
                Pergunta = PerguntaDoLote(contasToon, _planosToon),
                Resposta = jsonEntregue ?? string.Empty,
                TempoS = tempoS,
                Diagnostico = diagnostico == null ? null : DiagnosticoParaJson(diagnostico),
            });
        }

        /// <summary>
        /// Maps each diagnostic property to a snake_case key; Descartes is wrapped in a JArray.
        /// </summary>
        public static JObject DiagnosticoParaJson(VinculacaoDiagnostico d)
        {
            return new JObject
            {
                ["instituicao_responsavel"] = d.InstituicaoResponsavel,
                ["grupo"] = d.Grupo,
                ["contas"] = d.Contas,
                ["planos"] = d.Planos,
                ["candidatos"] = d.Candidatos,
                ["contas_com_candidato"] = d.ContasComCandidato,
                ["vinculos_por_exemplo"] = d.VinculosPorExemplo,
                ["lotes"] = d.Lotes,
                ["lotes_com_falha"] = d.LotesComFalha,
                ["lotes_com_falha_na_auditoria"] = d.LotesComFalhaNaAuditoria,
                ["quota_excedida"] = d.QuotaExcedida,
                ["lotes_nao_processados"] = d.LotesNaoProcessados,
                ["vinculos_reprovados_na_auditoria"] = d.VinculosReprovadosNaAuditoria,
                ["vinculos_retornados"] = d.VinculosRetornados,
                ["descartes"] = new JArray(d.Descartes),
            };
        }

        public string Gravar(
            ColetaGoldenStore store,
            string sessao,
            JObject metricasSessao,
            string versaoProduto,
            DateTime agoraLocal)
        {
            // Without turns there is nothing to save, so this throws before any folder or file is
            // created.
            if (_turnos.Count == 0) { throw new InvalidOperationException("Nenhum lote concluido para gravar."); }
            // A missing session becomes "local-" followed by 32 hex digits, a new Guid with no
            // hyphens, so each such save gets its own identity.
            string sessaoEfetiva = string.IsNullOrWhiteSpace(sessao)
                ? "local-" + Guid.NewGuid().ToString("N") : sessao;
            string pasta = ColetaGoldenSessoes.PastaDaSessao(Solucao, sessaoEfetiva, agoraLocal);
            // Names are made safe and then unique, and are matched to _arquivos by position
            // through nomes[i].
            List<string> nomes = ColetaGoldenCaso.NomesUnicos(_arquivos.Select(a => ColetaGoldenCaso.NomeSeguro(a.Nome)));
            // Attachments are written before caso.json, so a 400 or 413 from one attachment stops
            // the save before any case file exists.
            for (int i = 0; i < _arquivos.Count; i++) { store.GravarAnexo(pasta, nomes[i], _arquivos[i].Bytes); }
            // The case lists the original file names, not the sanitized ones used on disk. Its
            // Agora is UTC time, while the folder name uses agoraLocal.
            var caso = ColetaGoldenCaso.MontarCaso(new EntradaDoCaso
            {
                Solucao = Solucao, Agente = string.Empty, Sessao = sessaoEfetiva, Turnos = _turnos,
                TurnoMarcado = 0, Avaliacao = string.Empty, RespostaEsperada = string.Empty,
                Observacao = string.Empty, Anexos = _arquivos.Select(a => a.Nome).ToList(),
                AnexosOmitidos = _omitidos, VersaoProduto = versaoProduto,
                Agora = DateTime.UtcNow, MetricasSessao = metricasSessao,
            });
            // The case is serialized to text because GravarCaso takes a JSON string and parses it
            // again itself.
            return store.GravarCaso(pasta, JsonConvert.SerializeObject(caso, Formatting.None), versaoProduto);
        }

        /// <summary>
        /// Any exception while reading, such as a missing file or denied access, records the file
        /// as omitted instead of failing the whole case.
        /// </summary>
        private void Ler(string caminho)
        {
            if (string.IsNullOrWhiteSpace(caminho)) { return; }
            string nome = Path.GetFileName(caminho);
            try
            {
                var info = new FileInfo(caminho);
                // Size is checked on disk before reading, so a file over the limit is never loaded
                // into memory.
                if (info.Length > ColetaGoldenStore.LimiteAnexoBytes)
                {
                    _omitidos.Add(nome);
                    return;
                }
                // FileShare.ReadWrite lets the file be read even while another process has it open
                // for writing.
                using (var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var ms = new MemoryStream())
                {
                    fs.CopyTo(ms);
                    _arquivos.Add(new ArquivoLido { Nome = nome, Bytes = ms.ToArray() });
                }
            }
            catch (Exception) { _omitidos.Add(nome); }
        }
        private sealed class ArquivoLido
        {
            public string Nome;
            public byte[] Bytes;
        }
    }
}
