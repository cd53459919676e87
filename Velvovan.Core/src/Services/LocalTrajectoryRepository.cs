using Velvovan.Core.Indexing;
using Velvovan.Core.Models;

namespace Velvovan.Core.Services;

/// <summary>
/// Wraps the local TrajectoryStore + vector index into the repository interface.
/// JSON file storage for metadata + embeddings; HNSW-backed approximate
/// nearest-neighbor search in memory.
///
/// On first use after startup, the index is loaded from a serialized snapshot
/// if one exists (avoiding a full rebuild over every JSON file). The snapshot is
/// rewritten periodically as trajectories are added and on flush.
/// </summary>
public class LocalTrajectoryRepository : ITrajectoryRepository
{
    private readonly TrajectoryStore _store;
    private readonly IVectorIndex _index;
    private readonly string? _snapshotPath;
    /// <summary>
    /// Once this is set the index is never reloaded; later writes rely on StoreAsync upserting into
    /// the live index.
    /// </summary>
    private bool _indexReady;

    // Coalesce snapshot persistence: the in-memory index is authoritative, so the
    // snapshot is written every N upserts and on flush rather than per change.
    // Trajectories missing from an older snapshot are re-inserted from the JSON
    // store when the index is initialized.
    private readonly SemaphoreSlim _indexInit = new(1, 1);
    private int _upsertsSinceFlush;
    private const int FlushEveryNUpserts = 50;

    public LocalTrajectoryRepository(TrajectoryStore store, IVectorIndex? index = null, string? snapshotPath = null)
    {
        _store = store;
        _index = index ?? new HnswVectorIndex();
        // The snapshot defaults into the store's data directory, so the path is never null here,
        // even though the checks below allow for it.
        _snapshotPath = snapshotPath ?? Path.Combine(store.DataPath, "_vector-index.bin");
    }

    public async Task StoreAsync(CompressedTrajectory trajectory, CancellationToken ct = default)
    {
        await _store.StoreAsync(trajectory, ct);

        // Keep the index warm so subsequent searches don't have to reload everything.
        if (trajectory.Embedding != null)
        {
            await EnsureIndexAsync(ct);
            _index.Upsert(trajectory.Id, trajectory.Embedding);
            // After the store write the counter resets, so a snapshot is written roughly every 50
            // upserts; concurrent callers may both cross the threshold and both save.
            if (Interlocked.Increment(ref _upsertsSinceFlush) >= FlushEveryNUpserts)
            {
                Interlocked.Exchange(ref _upsertsSinceFlush, 0);
                TrySaveSnapshot();
            }
        }
    }

    public Task<CompressedTrajectory?> LoadAsync(string trajectoryId, CancellationToken ct = default)
        => _store.LoadAsync(trajectoryId, ct);

    public Task<List<CompressedTrajectory>> LoadAllAsync(CancellationToken ct = default)
        => _store.LoadAllAsync(ct);

    public async Task<List<CompressedTrajectory>> LoadByOrgAsync(string orgId, CancellationToken ct = default)
    {
        var all = await _store.LoadAllAsync(ct);
        return all.Where(t => t.Org?.OrgId == orgId).ToList();
    }

    public async Task<List<CompressedTrajectory>> LoadByTeamAsync(string orgId, string teamId, CancellationToken ct = default)
    {
        var all = await _store.LoadAllAsync(ct);
        return all.Where(t => t.Org?.OrgId == orgId && t.Org?.TeamId == teamId).ToList();
    }

    public async Task<List<CompressedTrajectory>> LoadActiveAsync(string orgId, CancellationToken ct = default)
    {
        var all = await _store.LoadAllAsync(ct);
        return all.Where(t => t.Status == TrajectoryStatus.Active && t.Org?.OrgId == orgId).ToList();
    }

    public async Task<List<CompressedTrajectory>> SearchSimilarAsync(
        float[] embedding,
        int topK,
        string? orgId = null,
        CancellationToken ct = default)
    {
        await EnsureIndexAsync(ct);

        // Tenant isolation is enforced inside the index by the predicate (the HNSW
        // pre-filter never surfaces other tenants' ids). When scoping to an org we
        // oversample so a small org still yields topK within-org results from a big
        // index.
        HashSet<string>? allowedIds = null;
        if (orgId != null)
        {
            // Builds the org allow-list from a full scan of the store on every scoped search.
            var orgMatches = await LoadByOrgAsync(orgId, ct);
            allowedIds = orgMatches.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);

            // A tenant with no trajectories has nothing to recall from.
            if (allowedIds.Count == 0)
                return new List<CompressedTrajectory>();
        }

        // When scoping to an org, oversample via a fixed multiplier (4×); the
        // predicate skips other-tenant candidates.
        var overSample = allowedIds != null
            ? (int)Math.Min(Math.Max(topK * 4L, 32), int.MaxValue)
            : topK;

        var matches = _index.Search(
            embedding,
            overSample,
            allowedIds == null ? null : id => allowedIds.Contains(id));

        var results = new List<CompressedTrajectory>(Math.Min(topK, matches.Count));
        foreach (var m in matches)
        {
            if (results.Count >= topK) break;
            var t = await _store.LoadAsync(m.Id, ct);
            // Ids whose JSON record is gone or lacks an embedding are skipped, which can leave
            // fewer than topK results.
            if (t != null && t.Embedding != null)
                results.Add(t);
        }

        return results;
    }

    public Task<int> CountAsync(CancellationToken ct = default) => _store.CountAsync(ct);

    public async Task UpdateStatusAsync(string trajectoryId, TrajectoryStatus status, CancellationToken ct = default)
    {
        var traj = await _store.LoadAsync(trajectoryId, ct);
        if (traj == null) return;
        // The stored file and its cached copy are rewritten in place, so no second index entry is
        // added; the vector index is not touched, so status changes do not alter search
        // membership.
        traj.Status = status;
        await _store.UpdateAsync(traj, ct);
    }

    // Index initialization is serialized: the first caller loads the snapshot
    // (or rebuilds from the store) while concurrent callers wait for it.
    private async Task EnsureIndexAsync(CancellationToken ct)
    {
        // A fast path without the lock; the check is repeated under the semaphore so only one
        // caller builds the index.
        if (_indexReady) return;
        await _indexInit.WaitAsync(ct);
        try
        {
            if (_indexReady) return;

            var loaded = TryLoadSnapshot();

            // Always reconcile with the store: upsert every stored embedding so
            // trajectories the snapshot doesn't know about are added to the index.
            var all = await _store.LoadAllAsync(ct);

            // After a successful load the store is still scanned in full and every embedding is
            // upserted again, so startup cost still scales with the store size.
            if (loaded)
            {
                foreach (var t in all)
                {
                    if (t.Embedding != null)
                    {
                        _index.Upsert(t.Id, t.Embedding);
                    }
                }
            }
            else
            {
                foreach (var t in all)
                {
                    if (t.Embedding != null)
                        _index.Upsert(t.Id, t.Embedding);
                }
                // A rebuilt index is snapshotted immediately, so the next startup can load it.
                TrySaveSnapshot();
            }

            _indexReady = true;
        }
        finally
        {
            _indexInit.Release();
        }
    }

    public Task FlushAsync(CancellationToken ct = default)
    {
        // Persist the in-memory index as-is. Cheap no-op failure path
        // (TrySaveSnapshot swallows), so call at shutdown/quiet points
        // — not per-request.
        TrySaveSnapshot();
        return Task.CompletedTask;
    }

    private bool TryLoadSnapshot()
    {
        if (_snapshotPath == null || !File.Exists(_snapshotPath))
            return false;

        try
        {
            using var stream = File.OpenRead(_snapshotPath);
            return _index.TryLoad(stream);
        }
        catch
        {
            // A stale/corrupt snapshot just triggers a rebuild from JSON — never a hard failure.
            try { File.Delete(_snapshotPath); } catch { }
            // The index is cleared because a partial load may have left entries behind before the
            // rebuild.
            _index.Clear();
            return false;
        }
    }

    private void TrySaveSnapshot()
    {
        if (_snapshotPath == null) return;
        try
        {
            // The snapshot is written to a temporary file and then moved over the target, so a
            // crash mid-write leaves the previous snapshot intact.
            var tmpPath = _snapshotPath + ".tmp";
            using (var stream = File.Create(tmpPath))
                _index.Save(stream);
            File.Move(tmpPath, _snapshotPath, overwrite: true);
        }
        catch
        {
            // Best effort: a failed snapshot write just means a slower next startup.
        }
    }
}
