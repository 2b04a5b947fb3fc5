using System;
using System.Collections.Generic;
using BelviLor.Core.Models;
using Newtonsoft.Json.Linq;

namespace BelviLor.Core.Coleta
{
    public static class ColetaGoldenLog
    {
        public static void Registrar(string texto) { throw new NotImplementedException(); }
    }

    public sealed class ColetaGoldenException : Exception
    {
        public ColetaGoldenException(int status, string message) : base(message)
        {
            Status = status;
        }

        public int Status { get; }
    }

    public sealed class ColetaGoldenDados
    {
        public string Avaliacao { get; set; }
        public string RespostaEsperada { get; set; }
        public string Observacao { get; set; }
        public string PastaRaiz { get; set; }
    }

    public sealed class TurnoColetado
    {
        public string Pergunta { get; set; }
        public string Resposta { get; set; }
        public double? TempoS { get; set; }
        public JObject Diagnostico { get; set; }
    }

    public sealed class MontagemDosTurnos
    {
        public List<TurnoColetado> Turnos { get; } = new List<TurnoColetado>();
        public int PerguntasSemResposta { get; set; }
        public int RespostasNaoProcessadas { get; set; }
        public int RespostasSemPergunta { get; set; }
    }

    public sealed class EntradaDoCaso
    {
        public string Solucao { get; set; }
        public string Agente { get; set; }
        public string Sessao { get; set; }
        public List<TurnoColetado> Turnos { get; set; }
        public int TurnoMarcado { get; set; }
        public string Avaliacao { get; set; }
        public string RespostaEsperada { get; set; }
        public string Observacao { get; set; }
        public List<string> Anexos { get; set; }
        public List<string> AnexosOmitidos { get; set; }
        public string VersaoProduto { get; set; }
        public DateTime Agora { get; set; }
        public JObject MetricasSessao { get; set; }
    }

    public sealed class OriginalRegistrado
    {
        public string Nome { get; set; }
        public long Tamanho { get; set; }
        public byte[] Bytes { get; set; }
    }

    public static class ColetaGoldenSessoes
    {
        public static bool Ativa() { throw new NotImplementedException(); }
        public static void RegistrarOriginal(string sessao, string nome, byte[] bytes) { throw new NotImplementedException(); }
        public static IList<OriginalRegistrado> OriginaisRegistrados(string sessao) { throw new NotImplementedException(); }
        public static IEnumerable<string> OriginaisOmitidos(string sessao) { throw new NotImplementedException(); }
        public static void LimparSessao(string sessao) { throw new NotImplementedException(); }
        public static string PastaDaSessao(string solucao, string sessao, DateTime agora) { throw new NotImplementedException(); }
    }

    public static class ColetaGoldenCaso
    {
        public static bool SolucaoDoModo(ChatUIStyle estilo, string submodo, out string solucao, out string agente) { throw new NotImplementedException(); }
        public static MontagemDosTurnos TurnosDasMensagensDoProxy(JArray mensagens) { throw new NotImplementedException(); }
        public static int IndiceDoMarcado(IList<TurnoColetado> turnos, string idMensagem, out bool usouUltima) { throw new NotImplementedException(); }
        public static string NomeSeguro(string nome) { throw new NotImplementedException(); }
        public static List<string> NomesUnicos(IEnumerable<string> nomes) { throw new NotImplementedException(); }
        public static JObject TraceDasMensagens(JArray mensagens, IList<TurnoColetado> turnos) { throw new NotImplementedException(); }
        public static JObject MontarCaso(EntradaDoCaso entrada) { throw new NotImplementedException(); }
        public static string TextoParaResumo(string texto, int limite) { throw new NotImplementedException(); }
    }
}
