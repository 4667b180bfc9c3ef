// Stand-in for Firebase, which these machines cannot reach. The anonymous sign-in is a plain
// stand-in that hands out a new token at each call; Firestore is a small working replacement that
// keeps its documents in memory while it runs, for any project and collection, with only the calls
// that the collector makes. Both answer on one port:
//     dotnet run --project stubs/Firebase --urls http://127.0.0.1:PORT
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

class Program
{
    // Each document under its full name: projects/P/databases/D/documents/COLECAO/ID.
    static readonly ConcurrentDictionary<string, JsonObject> Documentos = new ConcurrentDictionary<string, JsonObject>();
    static readonly ConcurrentDictionary<string, bool> Tokens = new ConcurrentDictionary<string, bool>();

    static void Main(string[] args)
    {
        WebApplication app = WebApplication.Create(args);

        app.MapPost("/identitytoolkit.googleapis.com/v1/accounts:signUp", () =>
        {
            string token = Guid.NewGuid().ToString("N");
            Tokens[token] = true;
            return Results.Json(new { idToken = token, localId = Guid.NewGuid().ToString("N") });
        });

        app.MapGet("/v1/projects/{projeto}/databases/{banco}/documents/{colecao}/{id}",
            (HttpRequest req, string projeto, string banco, string colecao, string id) =>
        {
            if (!Autorizado(req))
                return Negado();

            string nome = $"projects/{projeto}/databases/{banco}/documents/{colecao}/{id}";

            return Documentos.TryGetValue(nome, out JsonObject documento)
                ? Results.Json(documento)
                : Erro(404, "NOT_FOUND", "Document \"" + nome + "\" not found.");
        });

        app.MapPost("/v1/projects/{projeto}/databases/{banco}/documents/{colecao}",
            (HttpRequest req, string projeto, string banco, string colecao, JsonObject corpo) =>
        {
            if (!Autorizado(req))
                return Negado();

            string id = req.Query["documentId"];
            string nome = $"projects/{projeto}/databases/{banco}/documents/{colecao}/" +
                (string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString("N") : id);
            string agora = DateTime.UtcNow.ToString("o");
            JsonObject documento = new JsonObject
            {
                ["name"] = nome,
                ["fields"] = corpo["fields"]?.DeepClone() ?? new JsonObject(),
                ["createTime"] = agora,
                ["updateTime"] = agora
            };

            return Documentos.TryAdd(nome, documento)
                ? Results.Json(documento)
                : Erro(409, "ALREADY_EXISTS", "Document already exists: " + nome);
        });

        // Answers a structuredQuery on one collection with an EQUAL fieldFilter on a stringValue.
        app.MapPost("/v1/projects/{projeto}/databases/{banco}/documents:runQuery",
            (HttpRequest req, string projeto, string banco, JsonObject corpo) =>
        {
            if (!Autorizado(req))
                return Negado();

            JsonNode consulta = corpo["structuredQuery"];
            JsonNode filtro = consulta["where"]["fieldFilter"];

            if ((string)filtro["op"] != "EQUAL")
                return Erro(400, "INVALID_ARGUMENT", "Only EQUAL filters are supported.");

            string prefixo = $"projects/{projeto}/databases/{banco}/documents/{(string)consulta["from"][0]["collectionId"]}/";
            string campo = (string)filtro["field"]["fieldPath"];
            string valor = (string)filtro["value"]["stringValue"];
            string agora = DateTime.UtcNow.ToString("o");
            JsonArray resposta = new JsonArray();

            foreach (JsonObject documento in Documentos
                .Where(d => d.Key.StartsWith(prefixo) && (string)d.Value["fields"][campo]?["stringValue"] == valor)
                .Select(d => d.Value)
                .Take((int?)consulta["limit"] ?? int.MaxValue))
            {
                resposta.Add(new JsonObject { ["document"] = documento.DeepClone(), ["readTime"] = agora });
            }

            // Firestore answers a query with no match by one element that holds no document.
            if (resposta.Count == 0)
                resposta.Add(new JsonObject { ["readTime"] = agora });

            return Results.Json(resposta);
        });

        app.Run();
    }

    static bool Autorizado(HttpRequest req)
    {
        string cabecalho = req.Headers.Authorization.ToString();

        return cabecalho.StartsWith("Bearer ") && Tokens.ContainsKey(cabecalho.Substring(7));
    }

    static IResult Negado()
    {
        return Erro(403, "PERMISSION_DENIED", "Missing or insufficient permissions.");
    }

    static IResult Erro(int codigo, string status, string mensagem)
    {
        return Results.Json(new { error = new { code = codigo, message = mensagem, status } }, statusCode: codigo);
    }
}
