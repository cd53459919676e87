/*
 * Runs one behavioural contract against both vector index implementations, then checks that HNSW
 * search recall stays close to exact brute force. It also checks that each format's loader rejects
 * the other's snapshot. Every test builds its index from scratch, and each stream is rewound
 * before it is read back.
 */
using Velvovan.Core.Indexing;

namespace Velvovan.Tests;

public class IndexTests
{
    /// <summary>
    /// Each kind runs the whole shared theory once, so both implementations must satisfy identical
    /// expectations.
    /// </summary>
    public static TheoryData<string> Kinds => new() { "hnsw", "brute" };

    /// <summary>
    /// The fixed seed makes HNSW graph construction, and so its results, repeatable between runs.
    /// </summary>
    private static IVectorIndex Create(string kind) =>
        kind == "hnsw" ? new HnswVectorIndex(seed: 7) : new BruteForceVectorIndex();

    [Theory]
    [MemberData(nameof(Kinds))]
    public void Index_UpsertsSearchesFiltersRemovesClearsAndRoundTrips(string kind)
    {
        var index = Create(kind);
        float[] near = [3, 0.3f, 0];
        index.Upsert("a", [1, 0, 0]);
        index.Upsert("b", [0, 1, 0]);
        index.Upsert("c", [0, 0, 1]);
        index.Upsert("c", near);
        // Writing to the caller's array after Upsert must not change search results.
        near[0] = -3; // the index keeps its own copy

        // Scores are cosine, so query magnitude is ignored. "a" scores 1, and the replaced "c"
        // scores 3/sqrt(9.09) ≈ 0.995. "b" scores 0 and is cut by k=2.
        var top = index.Search([2, 0, 0], 2);
        Assert.Equal(["a", "c"], top.Select(m => m.Id));
        Assert.Equal(1f, top[0].Score, 4);
        // Four upserts but three ids, because re-upserting "c" replaced its vector.
        Assert.Equal(3, index.Count);
        // The filter drops "a". "b" still comes back with score 0, so results are not cut at zero
        // similarity.
        Assert.Equal(["c", "b"], index.Search([1, 0, 0], 3, id => id != "a").Select(m => m.Id));
        Assert.Empty(index.Search([1, 0, 0], 0));
        // A k of int.MaxValue must not overflow and simply returns every entry.
        Assert.Equal(["a", "c", "b"], index.Search([1, 0, 0], int.MaxValue).Select(m => m.Id));

        Assert.True(index.Remove("a"));
        Assert.False(index.Remove("a"));
        Assert.Equal(["c", "b"], index.Search([1, 0, 0], 3).Select(m => m.Id));

        using var stream = new MemoryStream();
        index.Save(stream);
        stream.Position = 0;
        var loaded = Create(kind);
        Assert.True(loaded.TryLoad(stream));
        Assert.Equal(2, loaded.Count);
        Assert.Equal(["c", "b"], loaded.Search([1, 0, 0], 3).Select(m => m.Id));
        loaded.Upsert("d", [1, 0, 0]);
        // "d" scores 1 and outranks "c" (≈0.995), so a loaded index accepts new entries and ranks
        // them with the old ones.
        Assert.Equal(["d", "c", "b"], loaded.Search([1, 0, 0], 3).Select(m => m.Id));

        loaded.Clear();
        Assert.Equal(0, loaded.Count);
        Assert.Empty(loaded.Search([1, 0, 0], 3));
    }

    [Fact]
    public void Hnsw_TopResultsAgreeWithBruteForce()
    {
        var random = new Random(11);
        // Components fall uniformly in [-1, 1). The shared seeded Random makes both the corpus and
        // the queries repeatable.
        float[] Vector() => Enumerable.Range(0, 16).Select(_ => (float)random.NextDouble() * 2 - 1).ToArray();
        var hnsw = new HnswVectorIndex(m: 8, efConstruction: 64, efSearch: 64, seed: 3);
        var brute = new BruteForceVectorIndex();
        for (int i = 0; i < 400; i++)
        {
            var v = Vector();
            hnsw.Upsert($"v{i}", v);
            brute.Upsert($"v{i}", v);
        }

        int found = 0;
        for (int q = 0; q < 20; q++)
        {
            var query = Vector();
            var expected = brute.Search(query, 5).Select(m => m.Id).ToHashSet();
            // Counts how many of HNSW's top 5 appear in the exact top 5. Twenty queries give at
            // most 100 hits.
            found += hnsw.Search(query, 5).Count(m => expected.Contains(m.Id));
        }

        // Requires at least 95% recall.
        Assert.True(found >= 95, $"recall {found}/100");
    }

    [Fact]
    public void TryLoad_ReturnsFalseOnAnotherFormatAndThrowsOnOtherHyperparameters()
    {
        // No seed is passed, so this checks the saved header rather than graph layout.
        var hnsw = new HnswVectorIndex(m: 4, efConstruction: 8, efSearch: 8);
        hnsw.Upsert("a", [1, 0]);
        using var hnswStream = new MemoryStream();
        hnsw.Save(hnswStream);
        var brute = new BruteForceVectorIndex();
        brute.Upsert("a", [1, 0]);
        using var bruteStream = new MemoryStream();
        brute.Save(bruteStream);

        bruteStream.Position = 0;
        Assert.False(new HnswVectorIndex().TryLoad(bruteStream));
        hnswStream.Position = 0;
        Assert.False(new BruteForceVectorIndex().TryLoad(hnswStream));
        hnswStream.Position = 0;
        // Same format but a different efSearch (9 against the saved 8) throws rather than
        // returning false. A mismatch here is treated as corrupt data, not a foreign format.
        Assert.Throws<InvalidDataException>(() => new HnswVectorIndex(m: 4, efConstruction: 8, efSearch: 9).TryLoad(hnswStream));
    }
}
