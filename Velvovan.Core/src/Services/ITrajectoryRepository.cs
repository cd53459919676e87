using Velvovan.Core.Models;

namespace Velvovan.Core.Services;

/// <summary>
/// Abstraction over trajectory persistence + search.
/// Local: JSON files + in-memory vector index.
/// Pluggable trajectory storage.
/// </summary>
public interface ITrajectoryRepository
{
    /// <summary>
    /// Trajectories are scoped by organisation and optionally team; team lookups also take the
    /// organisation id.
    /// </summary>
    Task StoreAsync(CompressedTrajectory trajectory, CancellationToken ct = default);
    Task<CompressedTrajectory?> LoadAsync(string trajectoryId, CancellationToken ct = default);
    Task<List<CompressedTrajectory>> LoadAllAsync(CancellationToken ct = default);
    Task<List<CompressedTrajectory>> LoadByOrgAsync(string orgId, CancellationToken ct = default);
    Task<List<CompressedTrajectory>> LoadByTeamAsync(string orgId, string teamId, CancellationToken ct = default);
    /// <summary>
    /// Active presumably means TrajectoryStatus.Active within that organisation.
    /// </summary>
    Task<List<CompressedTrajectory>> LoadActiveAsync(string orgId, CancellationToken ct = default);

    /// <summary>
    /// Search by similarity against the given embedding.
    /// When <paramref name="orgId"/> is set, only trajectories in that org are considered —
    /// enforced at the repository level so other tenants' data never enters the search.
    /// A null orgId leaves the similarity search unscoped by organisation.
    /// </summary>
    Task<List<CompressedTrajectory>> SearchSimilarAsync(float[] embedding, int topK,
        string? orgId = null, CancellationToken ct = default);

    Task<int> CountAsync(CancellationToken ct = default);
    Task UpdateStatusAsync(string trajectoryId, TrajectoryStatus status, CancellationToken ct = default);
}
