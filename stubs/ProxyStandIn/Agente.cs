// Stand-in for the product's proxy API, which can't be had here: its agent. The answer is computed
// from the prompt (what was asked, which files came, the prompt's fenced blocks quoted again);
// a prompt with "#falha" makes it fail. Also fills Model API answers from a JSON schema.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class Agente
{
    public const string Knob = "#falha";
    public const string CodigoDeFalha = "IAProcessingError";
    public const string MensagemDeFalha = "falha simulada";

    /// <summary>The answer, or null when the prompt asks for the failure.</summary>
    public static string Responder(string prompt, List<string> arquivos)
    {
        prompt ??= "";
        if (prompt.Contains(Knob))
            return null;
        var sb = new StringBuilder("Você perguntou: \"" + prompt + "\".");
        if (arquivos.Count > 0)
            sb.Append("\nArquivos: " + string.Join(", ", arquivos));
        foreach (Match bloco in Regex.Matches(prompt, "```[\\s\\S]*?```"))
            sb.Append("\n\n" + bloco.Value);
        return sb.ToString();
    }

    public static int Palavras(string texto)
    {
        return string.IsNullOrEmpty(texto) ? 0 : texto.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
    }

    /// <summary>The answer cut in 3 or more pieces of about 60 characters.</summary>
    public static List<string> Partes(string texto)
    {
        int n = Math.Max(3, (texto.Length + 59) / 60);
        int tamanho = Math.Max(1, (texto.Length + n - 1) / n);
        var partes = new List<string>();
        for (int i = 0; i < texto.Length; i += tamanho)
            partes.Add(texto.Substring(i, Math.Min(tamanho, texto.Length - i)));
        return partes;
    }

    public static bool TemEicar(byte[] bytes)
    {
        return Encoding.Latin1.GetString(bytes).Contains("X5O!P%@AP[4\\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
    }

    /// <summary>
    /// A value of the schema's shape filled from the question: strings hold it, numbers count its
    /// words, enums take their first value, objects fill every property, arrays one item.
    /// </summary>
    public static JsonNode Preencher(JsonNode esquema, JsonNode raiz, string pergunta)
    {
        if (esquema is not JsonObject s)
            return JsonValue.Create(pergunta);
        if (s["$ref"] is JsonValue r && r.TryGetValue(out string caminho) && caminho.StartsWith("#/"))
        {
            JsonNode alvo = raiz;
            foreach (var parte in caminho.Substring(2).Split('/'))
                alvo = alvo?[parte];
            return Preencher(alvo, raiz, pergunta);
        }
        if (s["const"] != null)
            return s["const"].DeepClone();
        if (s["enum"] is JsonArray opcoes && opcoes.Count > 0)
            return opcoes[0]?.DeepClone();
        if ((s["anyOf"] ?? s["oneOf"]) is JsonArray alternativas && alternativas.Count > 0)
            return Preencher(alternativas.FirstOrDefault(a => a?["type"]?.ToString() != "null") ?? alternativas[0], raiz, pergunta);
        var tipo = s["type"] is JsonArray tipos
            ? tipos.Select(t => t?.ToString()).FirstOrDefault(t => t != "null")
            : s["type"]?.ToString();
        switch (tipo)
        {
            case "object":
                var o = new JsonObject();
                if (s["properties"] is JsonObject props)
                    foreach (var p in props)
                        o[p.Key] = Preencher(p.Value, raiz, pergunta);
                return o;
            case "array":
                return new JsonArray(Preencher(s["items"], raiz, pergunta));
            case "integer":
            case "number":
                return JsonValue.Create(Palavras(pergunta));
            case "boolean":
                return JsonValue.Create(true);
            case "null":
                return null;
            default:
                return JsonValue.Create(pergunta);
        }
    }
}
