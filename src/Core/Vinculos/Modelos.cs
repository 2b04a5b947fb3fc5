/*
 * Data-only types mapped to JSON with Newtonsoft.Json for one process that pairs accounts with
 * reference-plan entries. ContaContabil and PlanoReferencial hold the two sides. CandidatoVinculo
 * flattens one account and one plan into a single JSON object while keeping both source objects in
 * properties that never reach JSON. VinculoContabil and ResultadoVinculacao carry the chosen pairs
 * as an account code with a list of plan codes. VinculacaoDiagnostico has no JSON mapping and only
 * collects counts for one log line.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BelviLor.Core.Vinculos
{
    /// <summary>
    /// Properties marked NullValueHandling.Ignore are left out of the serialized JSON when null, so
    /// the optional parent, branch, group and creditor/debtor fields disappear instead of appearing
    /// as null. Every other property is always written, with CodigoConta as 0 when unset.
    /// </summary>
    public sealed class ContaContabil
    {
        [JsonProperty("codigoConta")]
        public long CodigoConta { get; set; }

        [JsonProperty("classificacao")]
        public string Classificacao { get; set; }

        [JsonProperty("tipoConta")]
        public string TipoConta { get; set; }

        [JsonProperty("nomeConta")]
        public string NomeConta { get; set; }

        [JsonProperty("naturezaConta")]
        public string NaturezaConta { get; set; }

        [JsonProperty("classificacaoContaPai", NullValueHandling = NullValueHandling.Ignore)]
        public string ClassificacaoContaPai { get; set; }

        [JsonProperty("nomeContaPai", NullValueHandling = NullValueHandling.Ignore)]
        public string NomeContaPai { get; set; }

        [JsonProperty("ramoConta", NullValueHandling = NullValueHandling.Ignore)]
        public string RamoConta { get; set; }

        [JsonProperty("grupoContaContabil", NullValueHandling = NullValueHandling.Ignore)]
        public string GrupoContaContabil { get; set; }

        [JsonProperty("credorDevedorConta", NullValueHandling = NullValueHandling.Ignore)]
        public string CredorDevedorConta { get; set; }
    }

    /// <summary>
    /// Same idea on the plan side. Only the two permission fields are dropped when null, and
    /// CodigoPlano is always written.
    /// </summary>
    public sealed class PlanoReferencial
    {
        [JsonProperty("codigoPlano")]
        public long CodigoPlano { get; set; }

        [JsonProperty("classificacao")]
        public string Classificacao { get; set; }

        [JsonProperty("descricao")]
        public string Descricao { get; set; }

        [JsonProperty("naturezaPlano")]
        public string NaturezaPlano { get; set; }

        [JsonProperty("tipoPlano")]
        public string TipoPlano { get; set; }

        [JsonProperty("permissaoLancamento", NullValueHandling = NullValueHandling.Ignore)]
        public string PermissaoLancamento { get; set; }

        [JsonProperty("permissaoRelacionamento", NullValueHandling = NullValueHandling.Ignore)]
        public string PermissaoRelacionamento { get; set; }
    }

    /// <summary>
    /// One account and one plan in a single flat object. The account classification is renamed
    /// "classificacaoConta" and the plan's is renamed "classificacaoPlano", so the two
    /// "classificacao" keys of the source types do not collide in one object.
    /// </summary>
    public sealed class CandidatoVinculo
    {
        [JsonProperty("codigoConta")]
        public long CodigoConta { get; set; }

        [JsonProperty("classificacaoConta")]
        public string ClassificacaoConta { get; set; }

        [JsonProperty("tipoConta")]
        public string TipoConta { get; set; }

        [JsonProperty("nomeConta")]
        public string NomeConta { get; set; }

        [JsonProperty("naturezaConta")]
        public string NaturezaConta { get; set; }

        [JsonProperty("nomeContaPai", NullValueHandling = NullValueHandling.Ignore)]
        public string NomeContaPai { get; set; }

        [JsonProperty("classificacaoContaPai", NullValueHandling = NullValueHandling.Ignore)]
        public string ClassificacaoContaPai { get; set; }

        [JsonProperty("ramoConta", NullValueHandling = NullValueHandling.Ignore)]
        public string RamoConta { get; set; }

        [JsonProperty("codigoPlano")]
        public long CodigoPlano { get; set; }

        /// <summary>
        /// This plan classification sits beside the account one in the same object, which is why
        /// both carry a suffix.
        /// </summary>
        [JsonProperty("classificacaoPlano")]
        public string ClassificacaoPlano { get; set; }

        [JsonProperty("descricao")]
        public string Descricao { get; set; }

        [JsonProperty("naturezaPlano")]
        public string NaturezaPlano { get; set; }

        [JsonProperty("tipoPlano")]
        public string TipoPlano { get; set; }

        /// <summary>
        /// Ordem is always serialized, so an unset value appears as 0 rather than being left out.
        /// </summary>
        [JsonProperty("ordem")]
        public int Ordem { get; set; }

        /// <summary>
        /// Conta and Plano are never written to or read from JSON. After deserialization they are
        /// null until code assigns them.
        /// </summary>
        [JsonIgnore]
        public ContaContabil Conta { get; set; }

        [JsonIgnore]
        public PlanoReferencial Plano { get; set; }
    }

    /// <summary>
    /// One chosen link: an account code and the plan codes tied to it. PlanosReferenciais has no
    /// initializer, so it is null unless the JSON or the caller fills it.
    /// </summary>
    public sealed class VinculoContabil
    {
        [JsonProperty("conta")]
        public long Conta { get; set; }

        [JsonProperty("planosReferenciais")]
        public List<long> PlanosReferenciais { get; set; }
    }

    /// <summary>
    /// Matches a JSON object whose "vinculos" array holds VinculoContabil items. Vinculos stays
    /// null when that key is absent.
    /// </summary>
    public sealed class ResultadoVinculacao
    {
        [JsonProperty("vinculos")]
        public List<VinculoContabil> Vinculos { get; set; }
    }

    /// <summary>
    /// Counters for one run with no JSON attributes. They are read back only through ToString.
    /// </summary>
    public sealed class VinculacaoDiagnostico
    {
        public string InstituicaoResponsavel { get; set; }
        public string Grupo { get; set; }
        public int Contas { get; set; }
        public int Planos { get; set; }
        public int Candidatos { get; set; }
        public int ContasComCandidato { get; set; }
        public int VinculosPorExemplo { get; set; }
        public int Lotes { get; set; }
        public int LotesComFalha { get; set; }
        public int LotesComFalhaNaAuditoria { get; set; }
        public bool QuotaExcedida { get; set; }
        public int LotesNaoProcessados { get; set; }
        public int VinculosReprovadosNaAuditoria { get; set; }
        public int VinculosRetornados { get; set; }
        /// <summary>
        /// The list is created with the object and has no setter, so it is never null. ToString
        /// prints only how many entries it has, not their text.
        /// </summary>
        public List<string> Descartes { get; } = new List<string>();

        /// <summary>
        /// A new instance prints as "instituicao='' grupo= contas=0 ..." because null strings
        /// interpolate as empty text. All counters appear in a fixed order on one line.
        /// </summary>
        public override string ToString()
        {
            return $"instituicao='{InstituicaoResponsavel}' grupo={Grupo} contas={Contas} planos={Planos} " +
                   $"candidatos={Candidatos} contasComCandidato={ContasComCandidato} vinculosPorExemplo={VinculosPorExemplo} " +
                   $"lotes={Lotes} lotesComFalha={LotesComFalha} lotesComFalhaNaAuditoria={LotesComFalhaNaAuditoria} " +
                   $"quotaExcedida={QuotaExcedida} lotesNaoProcessados={LotesNaoProcessados} " +
                   $"vinculosReprovadosNaAuditoria={VinculosReprovadosNaAuditoria} vinculos={VinculosRetornados} descartes={Descartes.Count}";
        }
    }
}
