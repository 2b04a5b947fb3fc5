/*
 * Keeps each model as an indented JSON file named after its id in one folder, and reads models
 * back one at a time or as a sorted list. Every id-based call goes through CaminhoDo, which
 * returns null for ids failing IdValido, so such ids never touch the file system. Listar leaves
 * out files that cannot be read or parsed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelviLor.Providers
{
    // Um <id>.json por modelo na pasta informada.
    internal sealed class ModelosVivosStore
    {
        private const int TamanhoMaximoDoId = 120;

        // UTF-8 sem BOM.
        private static readonly Encoding Utf8SemBom = new UTF8Encoding(false);

        private readonly string _pasta;

        public ModelosVivosStore(string pasta)
        {
            _pasta = pasta;
        }

        public static bool IdValido(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > TamanhoMaximoDoId) return false;
            // Only ASCII letters, digits, underscore and hyphen pass, so an id cannot contain dots
            // or path separators and cannot escape _pasta.
            return id.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-');
        }

        public JArray Listar()
        {
            var itens = new System.Collections.Generic.List<JObject>();
            if (!Directory.Exists(_pasta)) return new JArray();
            foreach (var arquivo in Directory.GetFiles(_pasta, "*.json"))
            {
                try { itens.Add(JObject.Parse(File.ReadAllText(arquivo, Encoding.UTF8))); }
                catch { /* arquivo invalido fica de fora, nao derruba a lista */ }
            }
            // A missing createdAt counts as an empty string, which places that model last in the
            // descending order.
            return new JArray(itens.OrderByDescending(m => (string)m["createdAt"] ?? string.Empty));
        }

        public JObject Obter(string id)
        {
            var caminho = CaminhoDo(id);
            if (caminho == null || !File.Exists(caminho)) return null;
            // A corrupt file yields null, the same as a missing one.
            try { return JObject.Parse(File.ReadAllText(caminho, Encoding.UTF8)); } catch { return null; }
        }

        public void Salvar(string id, JObject modelo)
        {
            var caminho = CaminhoDo(id);
            if (caminho == null) throw new ArgumentException("id de modelo invalido");
            Directory.CreateDirectory(_pasta);
            var temp = caminho + ".tmp";
            // Writing to a .tmp sibling first leaves the existing file untouched if serialization
            // or the write fails.
            File.WriteAllText(temp, JsonConvert.SerializeObject(modelo, Formatting.Indented), Utf8SemBom);
            // File.Move throws when the target exists, so the old file is deleted first.
            if (File.Exists(caminho)) File.Delete(caminho);
            File.Move(temp, caminho);
        }

        public void Apagar(string id)
        {
            var caminho = CaminhoDo(id);
            if (caminho != null && File.Exists(caminho)) File.Delete(caminho);
        }

        private string CaminhoDo(string id)
        {
            if (!IdValido(id)) return null;
            return Path.Combine(_pasta, id + ".json");
        }
    }
}
