/*
 * Tests file-based trajectory storage and the repository built on it. The store keeps one JSON
 * file per trajectory plus an index file, and must stay consistent under concurrent writes. The
 * repository adds org, team and status queries and vector search scoped by org, and persists its
 * vector index as a snapshot. That snapshot is read on reopen, and rebuilt from stored files when
 * it is corrupt.
 */
using System.Text.Json;
using Velvovan.Convergence;
using Velvovan.Core.Indexing;
using Velvovan.Core.Models;
using Velvovan.Core.Services;

namespace Velvovan.Tests;

public class StorageTests
{
    [Fact]
    public async Task TrajectoryStore_StoresLoadsUpdatesAndIndexes()
    {
        using var dir = new TempFolder();
        var store = new TrajectoryStore(dir.Path);
        var first = Trajectories.Make("acme", "alpha", [1, 0], TrajectoryStatus.Active, "coding");
        var second = Trajectories.Make("acme", "beta", [0, 1], TrajectoryStatus.Completed, "performance");

        await store.StoreAsync(first);
        await store.StoreAsync(second);
        first.DestinationTopic = "changed";
        await store.UpdateAsync(first);

        // The update replaced the stored copy rather than adding a second one, since the count
        // below is still 2.
        Assert.Equal("changed", (await store.LoadAsync(first.Id))!.DestinationTopic);
        Assert.Null(await store.LoadAsync("missing"));
        Assert.Equal(2, await store.CountAsync());
        var index = await store.GetIndexAsync();
        // The index lists entries in store order and carries each trajectory's team id.
        Assert.Equal([first.Id, second.Id], index.Select(e => e.Id));
        Assert.Equal(["alpha", "beta"], index.Select(e => e.TeamId));
        // A fresh store over the same folder reads back from disk alone. The order is not
        // asserted, so both sides are sorted.
        var reopened = await new TrajectoryStore(dir.Path).LoadAllAsync();
        Assert.Equal(new[] { first.Id, second.Id }.Order(), reopened.Select(t => t.Id).Order());
        Assert.Equal("changed", reopened.Single(t => t.Id == first.Id).DestinationTopic);

        // Threads storing at once into a store that has not yet read its large index each keep their
        // entry, in memory and on disk.
        for (int round = 0; round < 5; round++)
        {
            using var busy = new TempFolder();
            // The seeded index holds 1000 entries carrying only ids, so reading it takes long
            // enough for concurrent stores to overlap.
            await File.WriteAllTextAsync(Path.Combine(busy.Path, "_index.json"),
                JsonSerializer.Serialize(Enumerable.Range(0, 1000).Select(i => new TrajectoryIndexEntry { Id = $"earlier-{i}" })));
            var shared = new TrajectoryStore(busy.Path);
            await Task.WhenAll(Enumerable.Range(0, 50).Select(_ => Task.Run(() => shared.StoreAsync(Trajectories.Make("acme", "gamma", [1, 1])))));
            // 1000 seeded entries plus 50 new ones. A lost index update would show as a smaller
            // count, here or in a fresh store.
            Assert.Equal(1050, await shared.CountAsync());
            Assert.Equal(1050, await new TrajectoryStore(busy.Path).CountAsync());
        }
    }

    [Fact]
    public async Task TrajectoryStore_LoadAllSkipsUnderscoreFilesAndCorruptJson()
    {
        using var dir = new TempFolder();
        var store = new TrajectoryStore(dir.Path);
        var kept = Trajectories.Make("acme", "alpha", [1, 0]);
        await store.StoreAsync(kept);
        // Unparseable JSON and underscore-prefixed files in the folder must be skipped, not fail
        // the whole load.
        await File.WriteAllTextAsync(Path.Combine(dir.Path, "broken.json"), "{ not json");
        await File.WriteAllTextAsync(Path.Combine(dir.Path, "_other.json"), "{}");

        var all = await new TrajectoryStore(dir.Path).LoadAllAsync();

        Assert.Equal([kept.Id], all.Select(t => t.Id));
    }

    [Fact]
    public async Task Repository_StoresLoadsScopesSearchesAndReloadsAfterFlush()
    {
        using var dir = new TempFolder();
        var alpha = Trajectories.Make("acme", "alpha", [1, 0, 0], TrajectoryStatus.Active);
        var beta = Trajectories.Make("acme", "beta", [0.9f, 0.1f, 0], TrajectoryStatus.Completed);
        var other = Trajectories.Make("globex", "alpha", [1, 0, 0], TrajectoryStatus.Active);
        // Two trajectories share org "acme". A third has the same vector as alpha but sits under
        // org "globex", which tests org scoping.
        var repository = await Trajectories.StoreAllAsync(dir, alpha, beta, other);

        Assert.Equal(alpha.Id, (await repository.LoadAsync(alpha.Id))!.Id);
        Assert.Equal(3, (await repository.LoadAllAsync()).Count);
        Assert.Equal(new[] { alpha.Id, beta.Id }.Order(), (await repository.LoadByOrgAsync("acme")).Select(t => t.Id).Order());
        Assert.Equal([beta.Id], (await repository.LoadByTeamAsync("acme", "beta")).Select(t => t.Id));
        // Only alpha qualifies: beta is Completed, and the other active trajectory belongs to
        // "globex".
        Assert.Equal([alpha.Id], (await repository.LoadActiveAsync("acme")).Select(t => t.Id));
        // Scoped to acme, the identical globex vector never comes back.
        Assert.Equal([alpha.Id, beta.Id], (await repository.SearchSimilarAsync([1, 0, 0], 5, "acme")).Select(t => t.Id));
        // Without an org, all three come back.
        Assert.Equal(3, (await repository.SearchSimilarAsync([1, 0, 0], 5)).Count);
        // With k of int.MaxValue, the scoped search still returns only acme's two entries.
        Assert.Equal(2, (await repository.SearchSimilarAsync([1, 0, 0], int.MaxValue, "acme")).Count);
        Assert.Empty(await repository.SearchSimilarAsync([1, 0, 0], 5, "nobody"));

        await repository.UpdateStatusAsync(alpha.Id, TrajectoryStatus.Completed);
        // The status change is visible through the status query straight away, with no reload.
        Assert.Empty(await repository.LoadActiveAsync("acme"));

        await repository.FlushAsync();
        // Flushing writes the vector index snapshot next to the trajectory files.
        Assert.True(File.Exists(Path.Combine(dir.Path, "_vector-index.bin")));
        var reopened = new LocalTrajectoryRepository(new TrajectoryStore(dir.Path));
        // Beta's cosine to the query is 0.9/sqrt(0.82) ≈ 0.994, so alpha (1.0) stays first after
        // the index is reopened from the snapshot.
        Assert.Equal([alpha.Id, beta.Id], (await reopened.SearchSimilarAsync([1, 0, 0], 2, "acme")).Select(t => t.Id));
    }

    [Fact]
    public async Task Repository_UpdateStatusKeepsOneCopyOfTheTrajectory()
    {
        using var dir = new TempFolder();
        var stored = new float[][] { [1, 0], [0, 1], [1, 1] }.Select(e => Trajectories.Make("acme", "alpha", e)).ToArray();
        var repository = await Trajectories.StoreAllAsync(dir, stored);
        // Loading everything first fills the repository's view, so the update below runs against
        // already loaded data.
        await repository.LoadAllAsync();

        await repository.UpdateStatusAsync(stored[0].Id, TrajectoryStatus.Archived);

        // The status update must not add a second record for the same id, either to the count or
        // to the loaded list.
        Assert.Equal(3, await repository.CountAsync());
        var all = await repository.LoadAllAsync();
        Assert.Equal(3, all.Count);
        Assert.Equal(TrajectoryStatus.Archived, all.Single(t => t.Id == stored[0].Id).Status);
        // Clustering the reloaded list must produce no clusters.
        Assert.Empty(ConvergenceClusterer.Cluster(all));
    }

    [Fact]
    public async Task Repository_RebuildsFromTheStoreWhenTheSnapshotIsCorrupt()
    {
        using var dir = new TempFolder();
        var repository = new LocalTrajectoryRepository(new TrajectoryStore(dir.Path));
        var stored = Trajectories.Make("acme", "alpha", [0, 1]);
        await repository.StoreAsync(stored);
        var snapshot = Path.Combine(dir.Path, "_vector-index.bin");
        // The HNSW magic and version, then nothing: a truncated snapshot.
        await File.WriteAllBytesAsync(snapshot, [.. BitConverter.GetBytes(0x4B484E53u), .. BitConverter.GetBytes(1)]);

        var reopened = new LocalTrajectoryRepository(new TrajectoryStore(dir.Path), new HnswVectorIndex());

        // A new repository with a fresh HNSW index still finds the trajectory, so the unreadable
        // snapshot did not stop the search.
        Assert.Equal([stored.Id], (await reopened.SearchSimilarAsync([0, 1], 1)).Select(t => t.Id));
        using var stream = File.OpenRead(snapshot);
        // The snapshot file now loads cleanly, so the repository wrote a valid snapshot over the
        // truncated one.
        Assert.True(new HnswVectorIndex().TryLoad(stream));
    }
}
