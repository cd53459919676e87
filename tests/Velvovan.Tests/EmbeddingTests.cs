/*
 * Exercises the two embedding services through their public calls. The in-process fake is checked
 * for determinism, unit length and word-overlap similarity. The HTTP-backed service is checked
 * against a local Ollama stub server, for vector size, agreement between its single and batch
 * calls, and the error surfaced for a model the server does not have.
 */
using System.Net;
using System.Net.Sockets;
using OllamaStub;
using Velvovan.Core.Services;

namespace Velvovan.Tests;

public class EmbeddingTests
{
    /// <summary>
    /// Plain dot product. It equals cosine similarity only because the vectors compared here are
    /// expected to be unit length, as the second assertion checks.
    /// </summary>
    private static float Cosine(float[] a, float[] b) => a.Zip(b, (x, y) => x * y).Sum();

    [Fact]
    public async Task FakeEmbeddingService_IsDeterministicUnitLengthAndCloserForSharedWords()
    {
        var service = new FakeEmbeddingService();

        var first = await service.GetEmbeddingAsync("database index tuning for postgres");
        var batch = await service.GetEmbeddingsAsync(["database index tuning for postgres", "database index tuning for mysql", "kubernetes pod scheduling"]);

        Assert.Equal(first, batch[0]);
        Assert.Equal(1f, Cosine(first, first), 3);
        Assert.True(Cosine(first, batch[1]) > Cosine(first, batch[2]));
        // The input "a b" must embed to all zeros. That vector has no direction and is not unit
        // length, so callers cannot assume normalization holds for every input.
        Assert.All(await service.GetEmbeddingAsync("a b"), x => Assert.Equal(0f, x));
    }

    [Fact]
    public async Task OllamaEmbeddingService_EmbedsThroughTheStandInAndThrowsForAnUnknownModel()
    {
        // Binding to port 0 lets the OS pick a free port. The listener is stopped right away so
        // the stub server can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var url = $"http://localhost:{port}/";
        using var server = OllamaStubServer.Start(url, "nomic-embed-text");
        using var service = new OllamaEmbeddingService(url, "nomic-embed-text");

        var single = await service.GetEmbeddingAsync("reset the build cache");
        var batch = await service.GetEmbeddingsAsync(["deploy to the cluster", "reset the build cache"]);

        Assert.Equal(768, single.Length);
        // Order is kept across calls: the second batch text matches the single call made on the
        // same text.
        Assert.Equal(single, batch[1]);
        Assert.NotEqual(batch[0], batch[1]);
        using var unknown = new OllamaEmbeddingService(url, "missing-model");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => unknown.GetEmbeddingAsync("hello"));
        // The exception message must carry the server's JSON error body verbatim, escaped quotes
        // included.
        Assert.Contains("""{"error":"model \"missing-model\" not found, try pulling it first"}""", error.Message);
    }
}
