using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BelviLor.Core.Models;
using Newtonsoft.Json.Linq;

namespace BelviLor.Core.Coleta
{
    /// <summary>Regras do caso da coleta: quais modos entram, os turnos a partir das
    /// mensagens do proxy, os nomes dos anexos, o trace e o caso.json (formato 1).</summary>
    public static class ColetaGoldenCaso
    {
        /// <summary>Mesmo limite de nome de anexo do armazém.</summary>
        private const int TamanhoMaximoDoNome = 150;
        private const string Invalidos = "<>:\"/\\|?*";

        private static readonly Regex Email = new Regex(
            @"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>CPF com pontuação ou 11 dígitos seguidos, sem dígito colado antes ou depois.</summary>
        private static readonly Regex Cpf = new Regex(
            @"(?<!\d)(\d{3}\.\d{3}\.\d{3}-\d{2}|\d{11})(?!\d)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Os modos de conversa com o agente entram; o analisador de relatórios (host próprio) e o
        /// vínculo de contas (sem página, coletado por ColetaGoldenVinculo) ficam de fora.
        /// </summary>
        public static bool SolucaoDoModo(ChatUIStyle estilo, string submodo, out string solucao, out string agente)
        {
            switch (estilo)
            {
                case ChatUIStyle.Padrao: solucao = "alia-chat"; break;
                case ChatUIStyle.Rubricas: solucao = "alia-rubricas"; break;
                case ChatUIStyle.Formulas: solucao = "alia-formulas"; break;
                case ChatUIStyle.Consultorias: solucao = "alia-consultorias"; break;
                case ChatUIStyle.PlanejadorTributario: solucao = "alia-planejador-tributario"; break;
                case ChatUIStyle.Orquestrador: solucao = "alia-orquestrador"; break;
                case ChatUIStyle.DemonstrativoINSSEsocial: solucao = "alia-demonstrativo-inss"; break;
                case ChatUIStyle.Dashboard: solucao = "alia-dashboard"; break;
                default:
                    solucao = null;
                    agente = null;
                    return false;
            }

            agente = ChatPersonalization.GetAgentIdForStyle(estilo, submodo);
            return true;
        }

        /// <summary>
        /// Em ordem de tempo, cada resposta AGENT concluída forma um turno com a última pergunta
        /// CLIENT ainda sem par. Uma pergunta seguida de outra pergunta (ou sem nada depois) conta
        /// como sem resposta; uma resposta com erro ou em andamento consome a pergunta e conta
        /// como não processada; uma resposta concluída sem pergunta conta à parte.
        /// </summary>
        public static MontagemDosTurnos TurnosDasMensagensDoProxy(JArray mensagens)
        {
            var montagem = new MontagemDosTurnos();
            JObject pendente = null;
            foreach (var m in (mensagens ?? new JArray()).OfType<JObject>())
            {
                var remetente = (string)m["sender"];
                if (string.Equals(remetente, "CLIENT", StringComparison.OrdinalIgnoreCase))
                {
                    if (pendente != null)
                    {
                        montagem.PerguntasSemResposta++;
                    }
                    pendente = m;
                    continue;
                }
                if (!string.Equals(remetente, "AGENT", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.Equals((string)m["status"], "COMPLETED", StringComparison.OrdinalIgnoreCase))
                {
                    montagem.RespostasNaoProcessadas++;
                    pendente = null;
                    continue;
                }
                if (pendente == null)
                {
                    montagem.RespostasSemPergunta++;
                    continue;
                }

                montagem.Turnos.Add(new TurnoColetado
                {
                    Pergunta = (string)pendente["content"] ?? string.Empty,
                    Resposta = (string)m["content"] ?? string.Empty,
                    TempoS = Segundos(pendente["created_at"], m["created_at"]),
                    IdPergunta = (string)pendente["id"],
                    IdResposta = (string)m["id"],
                });
                pendente = null;
            }

            if (pendente != null)
            {
                montagem.PerguntasSemResposta++;
            }
            return montagem;
        }

        /// <summary>O turno cuja resposta tem o id clicado; sem id ou sem par, o último
        /// (usouUltima). Sem turnos, -1.</summary>
        public static int IndiceDoMarcado(IList<TurnoColetado> turnos, string idMensagem, out bool usouUltima)
        {
            usouUltima = false;
            if (turnos == null || turnos.Count == 0)
            {
                return -1;
            }

            if (!string.IsNullOrWhiteSpace(idMensagem))
            {
                for (var i = 0; i < turnos.Count; i++)
                {
                    if (string.Equals(turnos[i].IdResposta, idMensagem.Trim(), StringComparison.Ordinal))
                    {
                        return i;
                    }
                }
            }

            usouUltima = true;
            return turnos.Count - 1;
        }

        /// <summary>Nome que ColetaGoldenStore aceita: caracteres proibidos no Windows
        /// viram "_", sem ponto ou espaço no fim, até 150 caracteres mantendo a extensão.</summary>
        public static string NomeSeguro(string nome)
        {
            var sb = new StringBuilder();
            foreach (var c in nome ?? string.Empty)
            {
                sb.Append(c < 32 || Invalidos.IndexOf(c) >= 0 || Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
            }

            var seguro = sb.ToString().Trim().TrimEnd('.', ' ');
            if (seguro.Length == 0)
            {
                return "arquivo";
            }
            return Encurtar(seguro, string.Empty);
        }

        /// <summary>Um nome por entrada, na mesma ordem; repetidos (sem diferenciar
        /// maiúsculas) ganham " (2)", " (3)"... antes da extensão.</summary>
        public static List<string> NomesUnicos(IEnumerable<string> nomes)
        {
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unicos = new List<string>();
            foreach (var nome in nomes ?? new string[0])
            {
                var candidato = nome;
                for (var n = 2; !usados.Add(candidato); n++)
                {
                    candidato = Encurtar(nome, " (" + n + ")");
                }
                unicos.Add(candidato);
            }
            return unicos;
        }

        /// <summary>
        /// O rastreio da conversa sem o texto (que vai mascarado no caso): ids, remetente,
        /// status, request_id, horários, tokens e o turno salvo a que cada mensagem pertence.
        /// </summary>
        public static JObject TraceDasMensagens(JArray mensagens, IList<TurnoColetado> turnos)
        {
            if (mensagens == null)
            {
                return null;
            }

            var turnoDoId = new Dictionary<string, int>();
            for (var i = 0; i < (turnos?.Count ?? 0); i++)
            {
                if (turnos[i].IdPergunta != null) { turnoDoId[turnos[i].IdPergunta] = i; }
                if (turnos[i].IdResposta != null) { turnoDoId[turnos[i].IdResposta] = i; }
            }

            var lista = new JArray();
            foreach (var m in mensagens.OfType<JObject>())
            {
                var id = (string)m["id"];
                int turno;
                var item = new JObject();
                foreach (var campo in new[] { "id", "sender", "status", "request_id", "created_at", "updated_at", "input_tokens", "output_tokens" })
                {
                    item[campo] = m[campo];
                }
                item["turno"] = id != null && turnoDoId.TryGetValue(id, out turno) ? (JToken)turno : JValue.CreateNull();
                lista.Add(item);
            }

            return new JObject
            {
                ["formato"] = 1,
                ["sessao"] = mensagens.OfType<JObject>().Select(m => (string)m["session_id"]).FirstOrDefault(),
                ["mensagens"] = lista,
            };
        }

        /// <summary>O caso.json (formato 1) com a conversa mascarada, a avaliação do turno
        /// marcado, os anexos e os totais da sessão.</summary>
        public static JObject MontarCaso(EntradaDoCaso entrada)
        {
            var turnos = new JArray();
            var lista = entrada.Turnos ?? new List<TurnoColetado>();
            for (var i = 0; i < lista.Count; i++)
            {
                var t = lista[i];
                var turno = new JObject
                {
                    ["indice"] = i,
                    ["pergunta"] = Mascarar(t.Pergunta),
                    ["resposta"] = Mascarar(t.Resposta),
                    ["tempo_s"] = t.TempoS,
                    ["marcado"] = i == entrada.TurnoMarcado,
                };
                if (t.IdPergunta != null) { turno["id_pergunta"] = t.IdPergunta; }
                if (t.IdResposta != null) { turno["id_resposta"] = t.IdResposta; }
                if (t.Diagnostico != null) { turno["diagnostico"] = t.Diagnostico; }
                turnos.Add(turno);
            }

            return new JObject
            {
                ["formato"] = 1,
                ["solucao"] = entrada.Solucao ?? string.Empty,
                ["agente"] = entrada.Agente ?? string.Empty,
                ["sessao"] = entrada.Sessao ?? string.Empty,
                ["versao_produto"] = entrada.VersaoProduto ?? string.Empty,
                ["criado_em"] = entrada.Agora.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
                ["turno_marcado"] = entrada.TurnoMarcado,
                ["avaliacao"] = entrada.Avaliacao ?? string.Empty,
                ["resposta_esperada"] = Mascarar(entrada.RespostaEsperada),
                ["observacao"] = Mascarar(entrada.Observacao),
                ["turnos"] = turnos,
                ["anexos"] = new JArray((entrada.Anexos ?? new List<string>()).ToArray()),
                ["anexos_omitidos"] = new JArray((entrada.AnexosOmitidos ?? new List<string>()).ToArray()),
                ["metricas_sessao"] = entrada.MetricasSessao,
            };
        }

        /// <summary>Texto mascarado (CPF e e-mail) e cortado em limite caracteres, com "..."
        /// quando foi cortado.</summary>
        public static string TextoParaResumo(string texto, int limite)
        {
            var mascarado = Mascarar(texto);
            return limite > 0 && mascarado.Length > limite
                ? mascarado.Substring(0, limite).TrimEnd() + "..."
                : mascarado;
        }

        private static string Mascarar(string texto)
        {
            var semEmail = Email.Replace(texto ?? string.Empty, "***@***");
            return Cpf.Replace(semEmail, "***.***.***-**");
        }

        /// <summary>Nome com sufixo antes da extensão, cortando a base para caber no limite.</summary>
        private static string Encurtar(string nome, string sufixo)
        {
            var extensao = Path.GetExtension(nome);
            if (extensao.Length > 20)
            {
                extensao = string.Empty;
            }
            var baseDoNome = nome.Substring(0, nome.Length - extensao.Length);
            var cabe = TamanhoMaximoDoNome - extensao.Length - sufixo.Length;
            if (baseDoNome.Length > cabe)
            {
                baseDoNome = baseDoNome.Substring(0, cabe).TrimEnd('.', ' ');
            }
            return baseDoNome + sufixo + extensao;
        }

        private static double? Segundos(JToken inicio, JToken fim)
        {
            try
            {
                var de = (DateTime?)inicio;
                var ate = (DateTime?)fim;
                if (de == null || ate == null || ate < de)
                {
                    return null;
                }
                return Math.Round((ate.Value.ToUniversalTime() - de.Value.ToUniversalTime()).TotalSeconds, 3);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
