// Stand-in for Ollama's embedding endpoint, not Ollama itself: Ollama's server and its models can't
// be had on these machines. It serves POST /api/embed for the model names it is started with and
// computes each embedding from the input text (every word hashed into one of 768 dimensions, then
// normalised), so texts that share words get close vectors.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OllamaStub;

public sealed class OllamaStubServer : IDisposable
{
    private const int Dimensions = 768;
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly HttpListener _listener = new();
    private readonly HashSet<string> _models;

    private OllamaStubServer(string url, IEnumerable<string> models)
    {
        _models = models.ToHashSet(StringComparer.Ordinal);
        _listener.Prefixes.Add(url.EndsWith('/') ? url : url + "/");
    }

    /// <summary>
    /// Starts listening on <paramref name="url"/> (for example "http://localhost:11434/") and
    /// serves requests in the background until disposed.
    /// </summary>
    public static OllamaStubServer Start(string url, params string[] models)
    {
        var server = new OllamaStubServer(url, models);
        server._listener.Start();
        _ = server.ServeAsync();
        return server;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        using var response = context.Response;
        if (context.Request.HttpMethod != "POST" || context.Request.Url?.AbsolutePath != "/api/embed")
        {
            await WriteAsync(response, 404, new { error = "not found" });
            return;
        }

        string? model, input;
        try
        {
            using var body = await JsonDocument.ParseAsync(context.Request.InputStream);
            model = body.RootElement.GetProperty("model").GetString();
            input = body.RootElement.GetProperty("input").GetString();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            await WriteAsync(response, 400, new { error = "invalid request: " + e.Message });
            return;
        }

        if (model is null || !_models.Contains(model))
        {
            await WriteAsync(response, 404, new { error = $"model \"{model}\" not found, try pulling it first" });
            return;
        }
        await WriteAsync(response, 200, new { model, embeddings = new[] { Embed(input ?? string.Empty) } });
    }

    private static float[] Embed(string text)
    {
        var vector = new float[Dimensions];
        foreach (Match word in Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+"))
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(word.Value));
            vector[BitConverter.ToUInt32(hash) % Dimensions] += 1f;
        }
        var magnitude = MathF.Sqrt(vector.Sum(x => x * x));
        if (magnitude > 0)
            for (int i = 0; i < Dimensions; i++) vector[i] /= magnitude;
        return vector;
    }

    private static async Task WriteAsync(HttpListenerResponse response, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
        response.StatusCode = status;
        // Each answer closes its connection: the listener's reuse of a connection after a chunked
        // request body sometimes cut the next response short.
        response.KeepAlive = false;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose() => _listener.Close();
}
