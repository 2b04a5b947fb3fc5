/*
 * Writes collection cases to disk under the root folder Raiz. A case folder holds an anexos
 * subfolder of attachments, plus caso.json and trace.json. Every writer validates the folder
 * through CaminhoDaPasta first. Each then writes to a name ending in .parcial and moves it onto
 * the final name, so a final file is never left half-written. Failures surface as
 * ColetaGoldenException with an HTTP-like status: 400 for bad names or bodies, 413 for oversized
 * content.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelviLor.Core.Coleta
{
    /// <summary>Gravador atomico da coleta. Os limites sao 150MB por anexo e
    /// 20MB por caso.json, cada um com seu proprio 413.</summary>
    public sealed class ColetaGoldenStore
    {
        /// <summary>
        /// 157286400 = 150 × 1024 × 1024, the 150MB per-attachment limit.
        /// </summary>
        public const long LimiteAnexoBytes = 157286400L;
        /// <summary>
        /// 20971520 = 20 × 1024 × 1024, the 20MB limit for caso.json.
        /// </summary>
        public const int LimiteCasoBytes = 20971520;

        /// <summary>
        /// The pattern requires 8 digits, a hyphen, 6 digits, an underscore, lowercase letters,
        /// digits or hyphens, an underscore, then exactly 6 lowercase letters or digits. For
        /// example 12345678-123456_ab-c_x1y2z3 matches. Dots, slashes and uppercase letters fail,
        /// so ".." or a nested path is rejected.
        /// </summary>
        private static readonly Regex PastaValida = new Regex(
            "^[0-9]{8}-[0-9]{6}_[a-z0-9-]+_[a-z0-9]{6}$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public string Raiz { get; }

        /// <summary>
        /// A null, empty or whitespace root is rejected up front, so every later Path.Combine has a
        /// real base folder.
        /// </summary>
        public ColetaGoldenStore(string raiz)
        {
            if (string.IsNullOrWhiteSpace(raiz))
            {
                throw new ArgumentException("pasta de coleta vazia", nameof(raiz));
            }

            Raiz = raiz;
        }

        public static bool NomeDePastaValido(string pasta)
        {
            return pasta != null && PastaValida.IsMatch(pasta);
        }

        public static bool NomeDeAnexoValido(string nome)
        {
            // Names longer than 150 characters are refused, as is a null, empty or whitespace
            // name.
            if (string.IsNullOrWhiteSpace(nome) || nome.Length > 150) { return false; }
            // "." and ".." contain no invalid filename characters, so they are rejected
            // explicitly; otherwise they would resolve to the anexos folder or its parent.
            if (nome == "." || nome == "..") { return false; }

            // GetInvalidFileNameChars includes the path separators, so a name cannot point into
            // another folder.
            return nome.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Single gate for folder names: callers receive a path under Raiz or a 400 exception,
        /// never an unchecked path.
        /// </summary>
        public string CaminhoDaPasta(string pasta)
        {
            if (!NomeDePastaValido(pasta))
            {
                throw new ColetaGoldenException(400, "pasta invalida");
            }

            return Path.Combine(Raiz, pasta);
        }

        /// <summary>Grava um anexo de forma atomica. O tamanho e conferido tambem
        /// durante a leitura, porque o anunciado pode mentir.</summary>
        public async Task GravarAnexoAsync(
            string pasta, string nome, Stream origem, long tamanhoAnunciado,
            CancellationToken ct = default(CancellationToken))
        {
            // The folder is validated first, so a bad folder yields 400 before the name or size is
            // looked at.
            string destinoDaPasta = CaminhoDaPasta(pasta);

            if (!NomeDeAnexoValido(nome))
            {
                throw new ColetaGoldenException(400, "nome de arquivo invalido");
            }

            // The advertised size is only a cheap early rejection; the loop below enforces the
            // real limit.
            if (tamanhoAnunciado > LimiteAnexoBytes)
            {
                throw new ColetaGoldenException(413, "arquivo acima do limite da coleta");
            }

            string destino = Path.Combine(destinoDaPasta, "anexos");
            Directory.CreateDirectory(destino);

            string caminho = Path.Combine(destino, nome);
            // Writing to a .parcial sibling keeps an incomplete upload away from the final name.
            string parcial = caminho + ".parcial";
            long gravados = 0L;
            bool estourou = false;

            // FileShare.None stops other readers or writers from touching the partial file while
            // it is being filled.
            using (FileStream fs = new FileStream(parcial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] bloco = new byte[81920];
                int lidos;
                while ((lidos = await origem.ReadAsync(bloco, 0, bloco.Length, ct).ConfigureAwait(false)) > 0)
                {
                    gravados += lidos;
                    // The total read so far is checked before each block is written, so the block
                    // that crosses the limit is never written. A stream of exactly 157286400 bytes
                    // passes; at 157286401 the loop stops.
                    if (gravados > LimiteAnexoBytes)
                    {
                        estourou = true;
                        break;
                    }

                    await fs.WriteAsync(bloco, 0, lidos, ct).ConfigureAwait(false);
                }
            }

            // This runs after the using block, so the FileStream is already closed and the partial
            // file can be deleted.
            if (estourou)
            {
                try { File.Delete(parcial); } catch { /* best effort */ }

                throw new ColetaGoldenException(413, "arquivo acima do limite da coleta");
            }

            // File.Move in .NET Framework throws if the destination exists, so any earlier
            // attachment with the same name is removed first.
            if (File.Exists(caminho))
            {
                File.Delete(caminho);
            }

            File.Move(parcial, caminho);
        }

        /// <summary>Caminho sincrono com os mesmos limites, a partir de bytes em
        /// memoria; aguarda a gravacao terminar.</summary>
        public void GravarAnexo(string pasta, string nome, byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            using (MemoryStream ms = new MemoryStream(bytes, writable: false))
            {
                // GetAwaiter().GetResult() blocks until the write finishes and rethrows the
                // original ColetaGoldenException rather than an AggregateException. Since the
                // advertised size is the exact array length, an oversized array is caught by the
                // early 413 check.
                GravarAnexoAsync(pasta, nome, ms, bytes.Length).GetAwaiter().GetResult();
            }
        }

        /// <summary>Grava o caso ja montado pelo mesmo caminho atomico, com a versao
        /// do produto preenchendo o campo quando vier vazio.</summary>
        public string GravarCaso(string pasta, string corpoJson, string versaoProdutoPadrao)
        {
            string destino = CaminhoDaPasta(pasta);

            // The check uses the string's character count. A null body passes here as empty and
            // then fails parsing below.
            if ((corpoJson ?? string.Empty).Length > LimiteCasoBytes)
            {
                throw new ColetaGoldenException(413, "caso.json acima do limite da coleta");
            }

            JObject caso;
            try
            {
                // JObject.Parse accepts only a JSON object, so an array, plain text, empty or null
                // body all reach the catch and become 400.
                caso = JObject.Parse(corpoJson);
            }
            catch
            {
                throw new ColetaGoldenException(400, "corpo nao e JSON");
            }

            int formato;
            // formato may be the number 1 or the string "1". A missing key or a non-value token
            // gives a null string, TryParse fails, and the result is 400, as is any other number
            // such as 2.
            if (!int.TryParse((string)(caso["formato"] as JValue), out formato) || formato != 1)
            {
                throw new ColetaGoldenException(400, "formato do caso desconhecido");
            }

            // A missing, null or empty versao_produto is filled with the default; a null default
            // becomes an empty string.
            if (string.IsNullOrEmpty((string)caso["versao_produto"]))
            {
                caso["versao_produto"] = versaoProdutoPadrao ?? string.Empty;
            }

            Directory.CreateDirectory(destino);
            string arquivo = Path.Combine(destino, "caso.json");
            string parcial = arquivo + ".parcial";

            // UTF8Encoding(false) writes without a byte-order mark.
            File.WriteAllText(
                parcial,
                JsonConvert.SerializeObject(caso, Formatting.Indented),
                new System.Text.UTF8Encoding(false));
            if (File.Exists(arquivo)) { File.Delete(arquivo); }
            File.Move(parcial, arquivo);

            // Returns the case folder path, not the path of the file.
            return destino;
        }

        /// <summary>Grava o rastreio na pasta do caso, criando-a se preciso.</summary>
        public void GravarTrace(string pasta, string traceJson)
        {
            string destino = CaminhoDaPasta(pasta);
            Directory.CreateDirectory(destino);

            string arquivo = Path.Combine(destino, "trace.json");
            string parcial = arquivo + ".parcial";

            // A null trace is stored as an empty JSON array. Any other text is written as given,
            // without parsing or a size check.
            File.WriteAllText(parcial, traceJson ?? "[]", new System.Text.UTF8Encoding(false));
            if (File.Exists(arquivo)) { File.Delete(arquivo); }
            File.Move(parcial, arquivo);
        }
    }
}
