using Velvovan.Core.Models;
using Velvovan.Core.Services;

namespace Velvovan.Convergence;

/// <summary>
/// Identifies cross-team convergence — the same problem solved from different angles.
/// </summary>
public class ConvergenceDetector
{
    private readonly ITrajectoryRepository _repository;
    private readonly IEmbeddingService _embeddingService;
    private readonly float _convergenceThreshold;
    private readonly float _divergenceFloor;
    private readonly int _candidateFanout;

    public ConvergenceDetector(
        ITrajectoryRepository repository,
        IEmbeddingService embeddingService,
        float convergenceThreshold = 0.8f,   // Min destination similarity to count as converged
        float divergenceFloor = 0.8f,        // Entry similarity must stay below this
        int candidateFanout = 20)
    {
        _repository = repository;
        _embeddingService = embeddingService;
        _convergenceThreshold = convergenceThreshold;
        _divergenceFloor = divergenceFloor;
        _candidateFanout = candidateFanout;
    }

    /// <summary>
    /// Detects convergence across all trajectory pairs within an organization.
    /// Two reasoning paths have "converged" when:
    /// - They start from different knowledge anchors (low entry similarity)
    /// - They arrive at the same destination (high destination similarity)
    /// - They originate from different teams
    /// </summary>
    public async Task<ConvergenceReport> DetectConvergenceAsync(
        string orgId,
        CancellationToken ct = default)
    {
        // Only trajectories with an overall embedding are searched from, and only they count
        // towards TotalTrajectoriesScanned.
        var allTrajectories = await _repository.LoadByOrgAsync(orgId, ct);
        var withEmbeddings = allTrajectories
            .Where(t => t.Embedding is not null)
            .ToList();

        var convergences = new List<ConvergencePair>();
        // Holds one key per unordered pair, so each pair is judged once even though it can turn up
        // from both sides of the search.
        var seenPairs = new HashSet<string>(StringComparer.Ordinal); // O(1) dedup

        foreach (var trajectory in withEmbeddings)
        {
            // Cancellation is checked once per trajectory, before its search, so a cancel stops
            // the scan between searches.
            ct.ThrowIfCancellationRequested();

            // Find semantically similar trajectories within the organization
            var similarTrajectories = await _repository.SearchSimilarAsync(
                trajectory.Embedding!,
                topK: _candidateFanout,
                orgId: orgId,
                ct);

            // Candidates come from the repository search capped at _candidateFanout, so a matching
            // pair that neither side ranks in its top results is never judged.
            foreach (var similar in similarTrajectories)
            {
                if (similar.Id == trajectory.Id) continue;              // Skip self
                if (similar.Embedding is null) continue;
                // A null Org or TeamId compares as a value: two trajectories with no team are
                // treated as the same team and skipped, while one with no team and one with a team
                // count as cross-team.
                if (trajectory.Org?.TeamId == similar.Org?.TeamId) continue; // Cross-team ONLY

                // O(1) deduplication check against HashSet
                var pairKey = string.CompareOrdinal(trajectory.Id, similar.Id) < 0
                    ? $"{trajectory.Id}|{similar.Id}"
                    : $"{similar.Id}|{trajectory.Id}";

                // The key is recorded before evaluation, so a pair that fails the thresholds is
                // not judged again from the other side. The similarities are symmetric, so the
                // second look would give the same result.
                if (!seenPairs.Add(pairKey)) continue;

                // Whichever trajectory drove the search becomes TrajectoryA. This order is not
                // normalised like the key.
                var pair = EvaluateConvergence(trajectory, similar);
                if (pair is not null)
                {
                    convergences.Add(pair);
                }
            }
        }

        // Ranked by how much closer the destinations are than the starting points; ties go to the
        // higher destination similarity.
        return new ConvergenceReport
        {
            OrgId = orgId,
            DetectedAt = DateTimeOffset.UtcNow,
            Convergences = convergences
                .OrderByDescending(c => c.AsymmetryMargin)
                .ThenByDescending(c => c.DestinationSimilarity)
                .ToList(),
            TotalTrajectoriesScanned = withEmbeddings.Count,
        };
    }

    /// <summary>
    /// Checks whether a newly-completed trajectory converges with any existing ones.
    /// Called after each trajectory is stored, for real-time convergence alerts.
    /// </summary>
    public async Task<List<ConvergencePair>> CheckTrajectoryConvergenceAsync(
        CompressedTrajectory current,
        string orgId,
        CancellationToken ct = default)
    {
        // Without an overall embedding there is nothing to search with, so no alerts are raised.
        if (current.Embedding is null)
            return new List<ConvergencePair>();

        var similarTrajectories = await _repository.SearchSimilarAsync(
            current.Embedding,
            topK: _candidateFanout,
            orgId: orgId,
            ct);

        // Only one trajectory is compared against its neighbours, so no pair key set is needed
        // here; the current trajectory is always TrajectoryA.
        var convergences = new List<ConvergencePair>();

        foreach (var other in similarTrajectories)
        {
            if (other.Id == current.Id) continue;                       // Skip self
            if (other.Embedding is null) continue;
            if (other.Org?.TeamId == current.Org?.TeamId) continue;     // Cross-team only

            var pair = EvaluateConvergence(current, other);
            if (pair is not null)
            {
                convergences.Add(pair);
            }
        }

        return convergences
            .OrderByDescending(c => c.AsymmetryMargin)
            .ThenByDescending(c => c.DestinationSimilarity)
            .ToList();
    }

    /// <summary>
    /// Core convergence detection logic.
    /// When entry and destination embeddings are available, both are compared by cosine similarity.
    /// Otherwise destination similarity blends the overall embedding similarity with the overlap
    /// of the last topics, and entry similarity is the overlap of the first topics.
    ///
    /// Entry Embedding represents the initial reasoning state of the question ONLY.
    /// Destination Embedding represents the knowledge node where reasoning resolved.
    /// Divergent entries + Convergent destinations = cross-team convergence signal.
    /// </summary>
    private ConvergencePair? EvaluateConvergence(
        CompressedTrajectory a,
        CompressedTrajectory b)
    {
        // Both routes fill all three scores, so the threshold checks below work the same for
        // either.
        float destSimilarity;
        float entrySimilarity;
        float overallSimilarity;

        // The embedding route runs only when all four entry and destination vectors are present;
        // any single missing one sends the pair to the topic-based fallback.
        if (a.DestinationEmbedding is not null && b.DestinationEmbedding is not null &&
            a.EntryEmbedding is not null && b.EntryEmbedding is not null)
        {
            destSimilarity = CosineSimilarity(a.DestinationEmbedding, b.DestinationEmbedding);
            entrySimilarity = CosineSimilarity(a.EntryEmbedding, b.EntryEmbedding);

            // When the overall embeddings are missing, the overall score takes the destination
            // score instead of zero.
            overallSimilarity = a.Embedding is not null && b.Embedding is not null
                ? CosineSimilarity(a.Embedding, b.Embedding)
                : destSimilarity;
        }
        else
        {
            // Callers only pass trajectories whose overall embeddings are non-null, which this
            // fallback relies on.
            overallSimilarity = CosineSimilarity(a.Embedding, b.Embedding);
            var computedDest = ComputeDestinationSimilarity(a, b);
            // Weighted 70/30. For example, overall 0.9 and topic-based 0.5 give 0.63 + 0.15 =
            // 0.78, just under the default threshold of 0.8.
            destSimilarity = overallSimilarity * 0.7f + computedDest * 0.3f;
            entrySimilarity = ComputeEntrySimilarity(a, b);
        }

        // Destination similarity must meet the convergence threshold
        if (destSimilarity < _convergenceThreshold)
            return null;

        // Entry similarity must be below the divergence floor:
        // reasoning paths are genuinely divergent in their origin
        if (entrySimilarity >= _divergenceFloor)
            return null;

        // For example, destination 0.9 and entry 0.3 give a margin of 0.6. The checks above keep
        // it above threshold minus floor, which is 0 with the defaults.
        var asymmetry = destSimilarity - entrySimilarity;

        return new ConvergencePair
        {
            TrajectoryA = new ConvergenceInfo
            {
                TrajectoryId = a.Id,
                TeamId = a.Org?.TeamId ?? "unknown",
                UserId = a.Org?.UserId ?? "unknown",
                ReasoningPath = a.ReasoningPath,
                EntryTopic = a.TopicSequence.FirstOrDefault() ?? "unknown",
                DestinationTopic = a.DestinationTopic ?? "unknown",
                Status = a.Status,
            },
            TrajectoryB = new ConvergenceInfo
            {
                TrajectoryId = b.Id,
                TeamId = b.Org?.TeamId ?? "unknown",
                UserId = b.Org?.UserId ?? "unknown",
                ReasoningPath = b.ReasoningPath,
                EntryTopic = b.TopicSequence.FirstOrDefault() ?? "unknown",
                DestinationTopic = b.DestinationTopic ?? "unknown",
                Status = b.Status,
            },
            DestinationSimilarity = destSimilarity,
            EntrySimilarity = entrySimilarity,
            OverallSimilarity = overallSimilarity,
            AsymmetryMargin = asymmetry,
            SharedTopics = a.TopicSequence.Intersect(b.TopicSequence, StringComparer.OrdinalIgnoreCase).ToList(),
            ConvergenceType = ClassifyConvergenceType(a, b, entrySimilarity, destSimilarity)
        };
    }

    /// <summary>
    /// Computes destination similarity using knowledge anchor comparison.
    /// Compares the final 3 TopicSequence elements (the destination zone) between two trajectories,
    /// combined equally with whether their destination topics match.
    /// This is the fallback when destination embeddings are not available.
    /// </summary>
    private static float ComputeDestinationSimilarity(
        CompressedTrajectory a,
        CompressedTrajectory b)
    {
        // TakeLast returns fewer elements for short sequences, and the set drops repeats
        // case-insensitively, so a set can hold one to three topics.
        var aDest = a.TopicSequence.TakeLast(3).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var bDest = b.TopicSequence.TakeLast(3).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // An empty topic sequence on either side scores 0 even when the destination topics match.
        if (aDest.Count == 0 || bDest.Count == 0) return 0f;

        // Jaccard overlap. For example, {x, y, z} and {y, z, w} give 2 / 4 = 0.5.
        var jaccard = (float)aDest.Intersect(bDest, StringComparer.OrdinalIgnoreCase).Count()
                      / aDest.Union(bDest, StringComparer.OrdinalIgnoreCase).Count();

        // A missing destination topic on either side counts as a mismatch.
        var topicMatch = 0f;
        if (a.DestinationTopic is not null && b.DestinationTopic is not null)
        {
            topicMatch = string.Equals(a.DestinationTopic, b.DestinationTopic, StringComparison.OrdinalIgnoreCase) ? 1f : 0f;
        }

        // Equal halves. With a Jaccard of 0.5 and matching topics the score is 0.75; the result
        // stays within 0 to 1.
        return jaccard * 0.5f + topicMatch * 0.5f;
    }

    /// <summary>
    /// Computes entry similarity using knowledge anchor comparison.
    /// Compares the first 2 TopicSequence elements (the entry zone) between two trajectories.
    /// This is the fallback when entry embeddings are not available.
    /// </summary>
    private static float ComputeEntrySimilarity(
        CompressedTrajectory a,
        CompressedTrajectory b)
    {
        // Uses up to the first two topics, so a one-topic sequence gives a one-element set.
        var aEntry = a.TopicSequence.Take(2).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var bEntry = b.TopicSequence.Take(2).ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (aEntry.Count == 0 || bEntry.Count == 0) return 0f;

        // Dividing by the larger set, not the union, makes {a, b} against {b} score 1 / 2 = 0.5
        // rather than 1 / 3.
        return (float)aEntry.Intersect(bEntry, StringComparer.OrdinalIgnoreCase).Count()
               / Math.Max(aEntry.Count, bEntry.Count);
    }

    private static ConvergenceType ClassifyConvergenceType(
        CompressedTrajectory a,
        CompressedTrajectory b,
        float entrySimilarity,
        float destinationSimilarity)
    {
        // The rules run in order and the first match wins. Two trajectories still Active (in
        // analysis) are always ActiveCollision, whatever their scores.
        var bothActive = a.Status == TrajectoryStatus.Active && b.Status == TrajectoryStatus.Active;
        var oneResolved = a.Status == TrajectoryStatus.Completed || b.Status == TrajectoryStatus.Completed;

        if (bothActive) return ConvergenceType.ActiveCollision;
        // Destination similarity must be strictly above 0.8, so a pair at exactly the default
        // threshold of 0.8 passes detection but falls through to the later rules.
        if (entrySimilarity < 0.75f && destinationSimilarity > 0.8f) return ConvergenceType.HiddenConvergence;
        // This is reached only when the hidden-convergence test failed, that is, when entry
        // similarity is at least 0.75 or destination similarity is at most 0.8.
        if (oneResolved && destinationSimilarity > 0.85f) return ConvergenceType.ReinventingWheel;
        return ConvergenceType.RelatedWork;
    }

    /// <summary>
    /// Computes cosine similarity between two vectors.
    /// Returns 0 when the lengths differ or either vector has zero norm.
    /// </summary>
    private static float CosineSimilarity(float[] a, float[] b)
    {
        // Vectors of different lengths score 0 instead of throwing, so they never reach the
        // thresholds.
        if (a.Length != b.Length) return 0f;

        float dot = 0, normA = 0, normB = 0;
        for (int i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }

        var denominator = MathF.Sqrt(normA) * MathF.Sqrt(normB);
        // A zero-norm vector scores 0. Otherwise the result lies between -1 and 1.
        return denominator == 0 ? 0f : dot / denominator;
    }
}

/// <summary>
/// Convergences are ordered by descending asymmetry margin and then by destination similarity.
/// </summary>
public class ConvergenceReport
{
    public string OrgId { get; set; } = string.Empty;
    public DateTimeOffset DetectedAt { get; set; }
    public List<ConvergencePair> Convergences { get; set; } = new();
    public int TotalTrajectoriesScanned { get; set; }
}

/// <summary>
/// A pair of trajectories that converge on the same destination from different angles.
/// The asymmetry margin is how much more similar their destinations are than their starting points.
/// </summary>
public class ConvergencePair
{
    public ConvergenceInfo TrajectoryA { get; set; } = new();
    public ConvergenceInfo TrajectoryB { get; set; } = new();
    public float DestinationSimilarity { get; set; }
    public float EntrySimilarity { get; set; }
    public float OverallSimilarity { get; set; }
    public float AsymmetryMargin { get; set; }
    public List<string> SharedTopics { get; set; } = new();
    public ConvergenceType ConvergenceType { get; set; }
}

/// <summary>
/// Missing team or user ids hold "unknown" rather than null. EntryTopic is the first topic, or
/// "unknown" if there is none.
/// </summary>
public class ConvergenceInfo
{
    public string TrajectoryId { get; set; } = string.Empty;
    public string TeamId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string ReasoningPath { get; set; } = string.Empty;
    public string EntryTopic { get; set; } = string.Empty;
    public string DestinationTopic { get; set; } = string.Empty;
    public TrajectoryStatus Status { get; set; }
}
