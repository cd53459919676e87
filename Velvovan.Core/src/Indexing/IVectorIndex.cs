namespace Velvovan.Core.Indexing;

/// <summary>
/// Approximate nearest-neighbor (ANN) index over cosine similarity.
/// </summary>
public interface IVectorIndex
{
    /// <summary>
    /// Number of stored vectors.
    /// </summary>
    int Count { get; }
    /// <summary>
    /// Upsert replaces any vector already stored under the same id.
    /// </summary>
    void Upsert(string id, float[] vector);
    bool Remove(string id);

    /// <summary>
    /// The filter receives an id; ids it rejects are left out of the results.
    /// </summary>
    IReadOnlyList<VectorMatch> Search(float[] query, int topK, Func<string, bool>? filter = null);
    void Clear();

    /// <summary>Persist to <paramref name="stream"/> in the index's native on-disk format.</summary>
    void Save(Stream stream);

    /// <summary>Load from <paramref name="stream"/>; returns false if the stream is not in this index's format.</summary>
    bool TryLoad(Stream stream);
}
