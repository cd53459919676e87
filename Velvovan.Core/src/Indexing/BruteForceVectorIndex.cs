/*
 * Stores id-to-vector pairs in one lock-guarded dictionary and answers nearest-match queries by
 * scoring every stored vector. Upsert and Search both pass vectors through VectorMath.Normalize.
 * Search ranks entries by dot product and keeps the best topK in a list sorted by InsertSorted.
 * Save and TryLoad write and read the whole dictionary in a length-prefixed binary layout.
 */
using System.Text;

namespace Velvovan.Core.Indexing;

/// <summary>
/// Simple in-memory vector store.
/// </summary>
public sealed class BruteForceVectorIndex : IVectorIndex
{
    private readonly Dictionary<string, float[]> _vectors = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    public int Count
    {
        get { lock (_lock) return _vectors.Count; }
    }

    public void Upsert(string id, float[] vector)
    {
        // Normalizing before taking the lock keeps the locked section to a single assignment, and
        // an existing id is overwritten.
        var normalized = VectorMath.Normalize(vector);
        lock (_lock)
        {
            _vectors[id] = normalized;
        }
    }

    public bool Remove(string id)
    {
        lock (_lock)
        {
            return _vectors.Remove(id);
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _vectors.Clear();
        }
    }

    public IReadOnlyList<VectorMatch> Search(float[] query, int topK, Func<string, bool>? filter = null)
    {
        // Zero or negative topK returns an empty result without normalizing the query or taking
        // the lock.
        if (topK <= 0) return Array.Empty<VectorMatch>();
        var q = VectorMath.Normalize(query);

        // Snapshot under lock, then score outside of it.
        KeyValuePair<string, float[]>[] snapshot;
        lock (_lock)
        {
            snapshot = new KeyValuePair<string, float[]>[_vectors.Count];
            int i = 0;
            foreach (var kv in _vectors) snapshot[i++] = kv;
        }

        // Maintain a sorted-descending list of up to topK entries via insertion.
        var results = new List<VectorMatch>(Math.Min(topK, snapshot.Length) + 1);
        foreach (var kv in snapshot)
        {
            if (filter != null && !filter(kv.Key)) continue;
            // A vector whose length differs from the query's is skipped rather than scored, so it
            // never appears in the results.
            if (kv.Value.Length != q.Length) continue;
            float score = VectorMath.DotProduct(q, kv.Value);

            // Until topK entries are held, every candidate is inserted. After that, a candidate
            // must strictly beat the lowest kept score, so on a tie the earlier entry stays.
            // Example with topK 2 and scores 0.9, 0.5, 0.7: the list becomes [0.9], then [0.9,
            // 0.5], then 0.7 displaces 0.5 to give [0.9, 0.7].
            if (results.Count < topK)
            {
                InsertSorted(results, new VectorMatch(kv.Key, score));
            }
            else if (score > results[^1].Score)
            {
                results.RemoveAt(results.Count - 1);
                InsertSorted(results, new VectorMatch(kv.Key, score));
            }
        }
        return results;
    }

    private static void InsertSorted(List<VectorMatch> list, VectorMatch m)
    {
        // Binary search for insertion index (descending by score).
        int idx = list.BinarySearch(m, ScoreDescendingComparer.Instance);
        // BinarySearch returns the bitwise complement of the insertion point when no equal score
        // exists, and on an equal score it returns that element's index, so the new match lands
        // beside it.
        if (idx < 0) idx = ~idx;
        list.Insert(idx, m);
    }

    private sealed class ScoreDescendingComparer : IComparer<VectorMatch>
    {
        public static readonly ScoreDescendingComparer Instance = new();
        /// <summary>
        /// The arguments are swapped so that higher scores sort first.
        /// </summary>
        public int Compare(VectorMatch? x, VectorMatch? y) =>
            y!.Score.CompareTo(x!.Score);
    }

    // Persistence: simple length-prefixed little-endian binary format.
    // [uint magic][int version][int count] repeat { [int idLen][utf8][int dims][floats] }
    private const uint Magic = 0x4B524246; // "KRBF"
    private const int Version = 1;

    public void Save(Stream stream)
    {
        using var bw = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        // The lock is held for the whole write so that the count written matches the entries that
        // follow it.
        lock (_lock)
        {
            bw.Write(Magic);
            bw.Write(Version);
            bw.Write(_vectors.Count);
            foreach (var kv in _vectors)
            {
                var idBytes = Encoding.UTF8.GetBytes(kv.Key);
                bw.Write(idBytes.Length);
                bw.Write(idBytes);
                bw.Write(kv.Value.Length);
                for (int i = 0; i < kv.Value.Length; i++) bw.Write(kv.Value[i]);
            }
        }
    }

    public bool TryLoad(Stream stream)
    {
        using var br = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        // A mismatched leading value returns false after four bytes have already been consumed
        // from the stream.
        if (br.ReadUInt32() != Magic) return false;
        int version = br.ReadInt32();
        if (version != Version) throw new InvalidDataException($"Unsupported brute index version {version}");
        int count = br.ReadInt32();
        // Entries are read before the index is touched, so a truncated stream throws and leaves
        // the earlier data in place.
        var loaded = new Dictionary<string, float[]>(StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            int idLen = br.ReadInt32();
            var idBytes = br.ReadBytes(idLen);
            var id = Encoding.UTF8.GetString(idBytes);
            int dims = br.ReadInt32();
            var vec = new float[dims];
            for (int d = 0; d < dims; d++) vec[d] = br.ReadSingle();
            // If an id repeats in the stream, the last vector read for it is kept.
            loaded[id] = vec;
        }
        lock (_lock)
        {
            _vectors.Clear();
            foreach (var kv in loaded) _vectors[kv.Key] = kv.Value;
        }
        return true;
    }
}
