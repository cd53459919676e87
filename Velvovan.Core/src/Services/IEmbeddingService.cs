/*
 * Declares async calls that embed one text or many into float arrays, each cancellable by token.
 */
namespace Velvovan.Core.Services;

public interface IEmbeddingService
{
    Task<float[]> GetEmbeddingAsync(string text, CancellationToken ct = default);
    Task<List<float[]>> GetEmbeddingsAsync(IEnumerable<string> texts, CancellationToken ct = default);
}
