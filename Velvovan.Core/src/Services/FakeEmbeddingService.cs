namespace Velvovan.Core.Services;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Stand-in for a real embedding API. It produces a deterministic 256-dim vector
/// from a hash of the input text.
/// Good enough for wiring the demo together; swap for a real service later.
/// </summary>
public class FakeEmbeddingService : IEmbeddingService
{
    private const int Dimensions = 256;

    public Task<float[]> GetEmbeddingAsync(string text, CancellationToken ct = default)
        => Task.FromResult(ComputeEmbedding(text));

    public Task<List<float[]>> GetEmbeddingsAsync(IEnumerable<string> texts, CancellationToken ct = default)
        => Task.FromResult(texts.Select(ComputeEmbedding).ToList());

    private static float[] ComputeEmbedding(string text)
    {
        var embedding = new float[Dimensions];

        // Hash chunks of the input into the vector, accumulating per distinct word
        var words = text.ToLowerInvariant().Split([' ', '.', ',', '?', '!', '\n', '\r', '\t'])
            .Where(w => w.Length > 2).Distinct().ToList();

        foreach (var word in words)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(word));

            // Spread the 32-byte hash across multiple dimensions, accumulating
            for (int i = 0; i < Dimensions && i < hash.Length * 4; i++)
            {
                int byteIndex = i % hash.Length;
                // Scale byte to [-1, 1] centered: bytes below 128 become negative,
                // above 128 become positive.
                embedding[i] += (hash[byteIndex] / 128.0f - 1.0f);
            }
        }

        // Normalize to unit vector
        var magnitude = MathF.Sqrt(embedding.Sum(x => x * x));
        // Text with no word longer than two characters gives a zero vector, which is returned
        // unnormalized.
        if (magnitude > 0)
        {
            for (int i = 0; i < Dimensions; i++)
                embedding[i] /= magnitude;
        }

        return embedding;
    }
}
