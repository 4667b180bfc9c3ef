/*
 * Starts the local Firebase server on a loopback port and waits until its sign-up call answers,
 * then keeps the token it hands out as the bearer header that every later request needs. Ler and
 * Criar use the same document paths as the collector. Dispose stops the server, and every stored
 * document goes with it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

/// <summary>
/// The Firebase stand-in, started as the README starts it, and read and written through its own
/// calls.
/// </summary>
public class FirebaseLocal : IDisposable
{
    /// <summary>
    /// PortaLivre frees the port before the server binds it, so the port is only known to be free
    /// at that moment.
    /// </summary>
    public readonly string Host = "127.0.0.1:" + Execucao.PortaLivre();
    readonly string documentos;
    readonly Process processo;
    readonly HttpClient cliente = new HttpClient();

    public FirebaseLocal()
    {
        // The server files documents under their full name, project and database included, so
        // reads see only what was written under these same ones.
        documentos = $"http://{Host}/v1/projects/PROJECT_ID_PLACEHOLDER/databases/(default)/documents/";
        processo = Process.Start(new ProcessStartInfo("dotnet",
            $"run --no-build --project {Path.Combine(Execucao.Raiz, "stubs", "Firebase")} --urls http://{Host}"));

        // A refused connection comes out of .Result as an AggregateException, and each one waits
        // 250 ms. Once tentativa reaches 120, after about 30 seconds, the filter no longer matches
        // and the exception ends the constructor.
        for (int tentativa = 0; cliente.DefaultRequestHeaders.Authorization == null; tentativa++)
        {
            try
            {
                HttpResponseMessage resposta = cliente
                    .PostAsync($"http://{Host}/identitytoolkit.googleapis.com/v1/accounts:signUp", null).Result;
                string token = JsonDocument.Parse(resposta.Content.ReadAsStringAsync().Result)
                    .RootElement.GetProperty("idToken").GetString();
                cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            catch (AggregateException) when (tentativa < 120)
            {
                Thread.Sleep(250);
            }
        }
    }

    /// <summary>
    /// The document's fields, or null when the stand-in has no such document.
    /// </summary>
    public JsonElement? Ler(string colecao, string id)
    {
        HttpResponseMessage resposta = cliente.GetAsync(documentos + colecao + "/" + id).Result;

        if (resposta.StatusCode == HttpStatusCode.NotFound)
            return null;

        return JsonDocument.Parse(resposta.Content.ReadAsStringAsync().Result).RootElement.GetProperty("fields");
    }

    public void Criar(string colecao, string id, string numeroSerie)
    {
        string corpo = JsonSerializer.Serialize(new { fields = new { numeroSerie = new { stringValue = numeroSerie } } });
        cliente.PostAsync(documentos + colecao + "?documentId=" + id,
            new StringContent(corpo, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The record's ID as the collector forms it: the prefix and the first 32 hex digits of SHA-256.
    /// </summary>
    public static string Id(string prefixo, string chave)
    {
        // ToHexString writes upper case, hence the lowering.
        return prefixo + "_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(chave))).ToLowerInvariant().Substring(0, 32);
    }

    public void Dispose()
    {
        // Kills the whole tree, since dotnet run starts the server as a child process that would
        // otherwise keep the port.
        processo.Kill(true);
        processo.Dispose();
        cliente.Dispose();
    }
}
