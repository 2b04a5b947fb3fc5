/*
 * Provides the shared pieces of the collection: a timestamped log whose failures never reach the
 * caller, the data types a collected case is built from, and state kept per proxy session.
 * ColetaGoldenSessoes stores, by session id, copies of the uploaded originals, the names of those
 * left out for size, and the case folder name, all behind one lock. The folder name is fixed by
 * the first PastaDaSessao call for a session and reused until LimparSessao drops all three
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BelviLor.Core.Coleta
{
    /// <summary>Log da coleta: uma linha com data e hora por chamada, em
    /// %LOCALAPPDATA%\BelviLor\coleta-golden.log, salvo com logAI = "0". Nunca lança.</summary>
    public static class ColetaGoldenLog
    {
        /// <summary>
        /// A single lock for every Registrar call, so appends from concurrent threads do not
        /// interleave in the file.
        /// </summary>
        private static readonly object Trava = new object();

        public static void Registrar(string texto)
        {
            try
            {
                if (!DominioAIEnvironment.ResolveGravarLog())
                {
                    return;
                }

                var pasta = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelviLor");
                lock (Trava)
                {
                    // Called on each write so a deleted folder is recreated; CreateDirectory does
                    // nothing when the folder exists.
                    Directory.CreateDirectory(pasta);
                    // Writes local time with milliseconds, as UTF-8 without a byte-order mark, one
                    // line per call.
                    File.AppendAllText(Path.Combine(pasta, "coleta-golden.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + texto + Environment.NewLine,
                        new UTF8Encoding(false));
                }
            }
            catch
            {
                // O log nunca interrompe quem o chama.
            }
        }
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
        /// <summary>
        /// Seconds from question to answer, rounded to three decimals; null when either time is
        /// missing or the answer is earlier.
        /// </summary>
        public double? TempoS { get; set; }
        public JObject Diagnostico { get; set; }
        /// <summary>Id da mensagem CLIENT no proxy (nulo nos turnos do Vinculo).</summary>
        public string IdPergunta { get; set; }
        /// <summary>Id da mensagem AGENT no proxy: é o id que a página manda no clique.</summary>
        public string IdResposta { get; set; }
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
        /// <summary>
        /// Index into Turnos, -1 when there are no turns; MontarCaso flags the turn whose index
        /// equals it.
        /// </summary>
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

    /// <summary>Estado da coleta por sessão do proxy: os originais enviados e a
    /// pasta do caso, que fica a mesma enquanto a sessão durar.</summary>
    public static class ColetaGoldenSessoes
    {
        /// <summary>
        /// Guards all three maps; every read and write goes through it, and the list readers return
        /// copies so callers iterate outside the lock.
        /// </summary>
        private static readonly object Trava = new object();
        private static readonly Dictionary<string, List<OriginalRegistrado>> Originais = new Dictionary<string, List<OriginalRegistrado>>();
        private static readonly Dictionary<string, List<string>> Omitidos = new Dictionary<string, List<string>>();
        private static readonly Dictionary<string, string> Pastas = new Dictionary<string, string>();

        public static bool Ativa()
        {
            return DominioAIEnvironment.ResolveColetaGolden();
        }

        /// <summary>Guarda uma cópia dos bytes enviados; acima do limite de anexo do
        /// armazém só o nome fica, na lista dos omitidos.</summary>
        public static void RegistrarOriginal(string sessao, string nome, byte[] bytes)
        {
            if (string.IsNullOrWhiteSpace(sessao) || bytes == null)
            {
                return;
            }

            lock (Trava)
            {
                // The test is strictly greater: a file of exactly the limit is still copied.
                if (bytes.LongLength > ColetaGoldenStore.LimiteAnexoBytes)
                {
                    Lista(Omitidos, sessao).Add(nome);
                    return;
                }

                // The array is cloned so later changes to the caller's buffer do not alter the
                // stored copy.
                Lista(Originais, sessao).Add(new OriginalRegistrado
                {
                    Nome = nome,
                    Tamanho = bytes.LongLength,
                    Bytes = (byte[])bytes.Clone(),
                });
            }
        }

        public static IList<OriginalRegistrado> OriginaisRegistrados(string sessao)
        {
            lock (Trava)
            {
                List<OriginalRegistrado> lista;
                // A null session, or one with nothing recorded, gives an empty list rather than
                // null.
                return sessao != null && Originais.TryGetValue(sessao, out lista)
                    ? lista.ToList() : new List<OriginalRegistrado>();
            }
        }

        public static IEnumerable<string> OriginaisOmitidos(string sessao)
        {
            lock (Trava)
            {
                List<string> lista;
                return sessao != null && Omitidos.TryGetValue(sessao, out lista)
                    ? lista.ToList() : new List<string>();
            }
        }

        public static void LimparSessao(string sessao)
        {
            if (sessao == null)
            {
                return;
            }

            lock (Trava)
            {
                Originais.Remove(sessao);
                Omitidos.Remove(sessao);
                // Dropping the folder means the next PastaDaSessao call for this id builds a new
                // name with a new timestamp.
                Pastas.Remove(sessao);
            }
        }

        /// <summary>
        /// "yyyyMMdd-HHmmss_solucao_hash6": a data é a da primeira chamada da sessão e o sufixo
        /// vem do id da sessão, então a mesma conversa volta sempre à mesma pasta.
        /// </summary>
        public static string PastaDaSessao(string solucao, string sessao, DateTime agora)
        {
            // A null session maps to the empty key, so all calls without a session share one
            // folder.
            var chave = sessao ?? string.Empty;
            lock (Trava)
            {
                string pasta;
                if (!Pastas.TryGetValue(chave, out pasta))
                {
                    // Lowercases, turns every char outside a-z and 0-9 into '-', then trims edge
                    // dashes. "Alia Chat!" gives "alia-chat"; a name made only of symbols falls
                    // back to "caso".
                    var slug = new string((solucao ?? string.Empty).ToLowerInvariant()
                        .Select(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ? c : '-').ToArray()).Trim('-');
                    string sufixo;
                    using (var sha = SHA1.Create())
                    {
                        // The first six hex digits (three bytes) of the SHA-1 of the UTF-8 key,
                        // lowercased, so the same session id always gives the same suffix.
                        sufixo = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(chave)))
                            .Replace("-", string.Empty).Substring(0, 6).ToLowerInvariant();
                    }
                    // agora and solucao count only on the first call for a key; later calls return
                    // the stored name unchanged.
                    pasta = agora.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)
                        + "_" + (slug.Length > 0 ? slug : "caso") + "_" + sufixo;
                    Pastas[chave] = pasta;
                }
                return pasta;
            }
        }

        /// <summary>
        /// Gets or creates a session's list; its shown callers already hold Trava, since Dictionary
        /// is not thread-safe.
        /// </summary>
        private static List<T> Lista<T>(Dictionary<string, List<T>> mapa, string sessao)
        {
            List<T> lista;
            if (!mapa.TryGetValue(sessao, out lista))
            {
                lista = new List<T>();
                mapa[sessao] = lista;
            }
            return lista;
        }
    }
}
