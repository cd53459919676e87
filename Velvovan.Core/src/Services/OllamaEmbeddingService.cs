/*
 * Turns text into an embedding vector by posting it to an Ollama server's /api/embed endpoint,
 * serialized as OllamaEmbedRequest and read back as OllamaEmbedResponse. Each instance owns one
 * HttpClient, which Dispose releases, and the batch method reuses the single-text path.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Velvovan.Core.Services;

/// <summary>
/// Embedding service using Ollama's /api/embed endpoint.
/// Uses nomic-embed-text (768 dims) or any Ollama embedding model.
/// Runs locally by default — no API key needed.
/// </summary>
public class OllamaEmbeddingService : IEmbeddingService, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly string _model;

    public OllamaEmbeddingService(string baseUrl = "http://localhost:11434", string model = "nomic-embed-text")
    {
        _model = model;
        // This timeout applies to every request made through this client, not only the first.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromMinutes(15)  // first call is slow while model loads cold
        };
    }

    public async Task<float[]> GetEmbeddingAsync(string text, CancellationToken ct = default)
    {
        var request = new OllamaEmbedRequest { Model = _model, Input = text };

        var response = await _httpClient.PostAsJsonAsync("/api/embed", request, ct);
        // Any non-success status throws, with the response body included in the message to help
        // diagnosis.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                $"Ollama returned {response.StatusCode}. Is Ollama running? (ollama serve)\n" +
                $"Have you pulled the model? (ollama pull {_model})\n" +
                $"Response: {body}");
        }

        var result = await response.Content.ReadFromJsonAsync<OllamaEmbedResponse>(ct);
        // A missing body, a null list and an empty list all throw rather than return an empty
        // vector.
        if (result?.Embeddings == null || result.Embeddings.Count == 0)
        {
            throw new InvalidOperationException("Ollama returned no embeddings.");
        }

        // API returns embeddings as array of arrays — return the first one
        return result.Embeddings[0];
    }

    /// <summary>
    /// Texts are embedded one request at a time, in input order. Empty input returns an empty list,
    /// and the first failure throws and discards earlier results.
    /// </summary>
    public async Task<List<float[]>> GetEmbeddingsAsync(IEnumerable<string> texts, CancellationToken ct = default)
    {
        var results = new List<float[]>();
        foreach (var text in texts)
        {
            results.Add(await GetEmbeddingAsync(text, ct));
        }
        return results;
    }

    public void Dispose()
    {
        _httpClient.Dispose();
        GC.SuppressFinalize(this);
    }
}

internal class OllamaEmbedRequest
{
    [JsonPropertyName("model")]
    public string Model { get; set; } = string.Empty;

    [JsonPropertyName("input")]
    public string Input { get; set; } = string.Empty;
}

internal class OllamaEmbedResponse
{
    [JsonPropertyName("model")]
    public string? Model { get; set; }

    [JsonPropertyName("embeddings")]
    public List<float[]>? Embeddings { get; set; }
}
