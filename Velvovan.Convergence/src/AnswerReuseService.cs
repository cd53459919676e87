/*
 * Answers two questions about an org's stored trajectories using embedding cosine similarity and
 * one shared threshold. FindReusableAnswersAsync embeds the incoming question and asks the
 * repository for the 20 nearest trajectories in the org. It then keeps the completed ones whose
 * recomputed similarity meets the threshold and summarizes them in a ReuseReport.
 * FindFrequentQuestionsAsync loads the whole org, greedily groups the completed trajectories with
 * the same threshold and turns each large-enough group into a FrequentQuestion. Because the
 * threshold is fixed at construction, changing it moves reuse matches and cluster boundaries
 * together.
 */
using Velvovan.Core.Models;
using Velvovan.Core.Services;

namespace Velvovan.Convergence;

/// <summary>
/// Given a question, finds whether semantically similar questions have been
/// answered before, by comparing embeddings of completed trajectories.
///
/// This lets Velvovan avoid repeating the same multi-turn reasoning chain
/// when an answer already exists somewhere in the org.
/// </summary>
public class AnswerReuseService
{
    private readonly ITrajectoryRepository _repository;
    private readonly IEmbeddingService _embeddingService;
    /// <summary>
    /// Inclusive minimum cosine similarity for two embeddings to count as the same question, used
    /// both for reuse filtering and for clustering. It defaults to 0.82.
    /// </summary>
    private readonly float _reuseThreshold;

    public AnswerReuseService(
        ITrajectoryRepository repository,
        IEmbeddingService embeddingService,
        float reuseThreshold = 0.82f)
    {
        _repository = repository;
        _embeddingService = embeddingService;
        _reuseThreshold = reuseThreshold;
    }

    /// <summary>
    /// Given a proposed question/query, find completed trajectories that answered
    /// a semantically similar question. Returns them ordered by similarity, most similar first.
    /// </summary>
    public async Task<ReuseReport> FindReusableAnswersAsync(
        string question,
        string orgId,
        string? excludeTeamId = null,
        CancellationToken ct = default)
    {
        var embedding = await _embeddingService.GetEmbeddingAsync(question, ct);
        // Each candidate returned here is rescored below with CosineSimilarity against the
        // question embedding, so at most 20 answers can ever reach the report.
        var similar = await _repository.SearchSimilarAsync(embedding, topK: 20, orgId, ct);

        var reusable = new List<ReusableAnswer>();

        foreach (var traj in similar)
        {
            // A candidate without a stored embedding cannot be rescored, and one that is not
            // completed has no answer to reuse, so both are skipped.
            if (traj.Embedding == null) continue;
            if (traj.Status != TrajectoryStatus.Completed) continue;
            // A trajectory with no Org yields a null TeamId, which never equals a non-null
            // excludeTeamId, so team-less trajectories are kept.
            if (excludeTeamId != null && traj.Org?.TeamId == excludeTeamId) continue;

            var similarity = CosineSimilarity(embedding, traj.Embedding);
            // With the default 0.82, a score of 0.81 is dropped and 0.82 is kept.
            if (similarity < _reuseThreshold) continue;

            reusable.Add(new ReusableAnswer
            {
                TrajectoryId = traj.Id,
                Similarity = similarity,
                SourceTeamId = traj.Org?.TeamId ?? "unknown",
                ReasoningPath = traj.ReasoningPath,
                DestinationTopic = traj.DestinationTopic,
                TopicSequence = traj.TopicSequence,
                TurnCount = traj.TurnCount,
                ResolvedAt = traj.CreatedAt,
                Tags = traj.Tags
            });
        }

        // OrderByDescending is a stable sort, so answers with equal similarity keep the
        // repository's order.
        var answers = reusable.OrderByDescending(r => r.Similarity).ToList();
        // Reusing the most similar answer saves the turns that answer took.
        var bestCost = answers.Count > 0 ? answers[0].TurnCount : 0;

        // Every team-less answer carries the SourceTeamId "unknown", so together those answers add
        // exactly one to UniqueTeamsWithAnswers.
        return new ReuseReport
        {
            Question = question,
            HasReusableAnswers = reusable.Count > 0,
            Answers = answers,
            EstimatedTurnsSaved = bestCost,
            UniqueTeamsWithAnswers = reusable.Select(r => r.SourceTeamId).Distinct().Count()
        };
    }

    /// <summary>
    /// Find the most "frequently asked" questions in the org, grouped by
    /// semantic similarity. These are candidates for pre-computed caching in downstream
    /// RAG databases to reduce token spend at the edges.
    /// </summary>
    public async Task<List<FrequentQuestion>> FindFrequentQuestionsAsync(
        string orgId,
        int minOccurrences = 2,
        CancellationToken ct = default)
    {
        // ClusterBySimilarity compares pairs, so the clustering work grows quadratically with the
        // number of completed trajectories that have embeddings.
        var allTrajectories = await _repository.LoadByOrgAsync(orgId, ct);
        var completed = allTrajectories
            .Where(t => t.Status == TrajectoryStatus.Completed && t.Embedding != null)
            .ToList();

        // Groups smaller than minOccurrences are discarded; with the default 2, only singletons
        // are dropped. The remaining groups are ranked by size, then by total turns spent.
        return ClusterBySimilarity(completed, _reuseThreshold)
            .Where(cluster => cluster.Count >= minOccurrences)
            .Select(cluster =>
            {
                // The member with the most turns stands for the group. On a tie, the earliest
                // member in cluster order wins because the sort is stable.
                var representative = cluster.OrderByDescending(t => t.TurnCount).First();
                // Members lacking an Org or TeamId are left out of TeamsInvolved rather than
                // mapped to a placeholder.
                var teams = cluster.Where(t => t.Org?.TeamId != null).Select(t => t.Org!.TeamId!).Distinct().ToList();

                return new FrequentQuestion
                {
                    RepresentativeTrajectoryId = representative.Id,
                    ReasoningPath = representative.ReasoningPath,
                    DestinationTopic = representative.DestinationTopic,
                    Occurrences = cluster.Count,
                    TeamsInvolved = teams,
                    TotalTurnsSpent = cluster.Sum(t => t.TurnCount),
                    Tags = cluster.SelectMany(t => t.Tags).Distinct().ToList()
                };
            })
            .OrderByDescending(fq => fq.Occurrences)
            .ThenByDescending(fq => fq.TotalTurnsSpent)
            .ToList();
    }

    /// <summary>
    /// Greedy single pass: each unassigned trajectory seeds a group and pulls in every unassigned
    /// trajectory whose similarity to the seed, not to the other members, meets the threshold. The
    /// result therefore depends on input order. For example, if A–B and B–C pass but A–C fails and
    /// A comes first, the groups are {A,B} and {C}. Every trajectory lands in exactly one group,
    /// singletons included. Entries that share an Id count as already assigned after the first.
    /// </summary>
    private static List<List<CompressedTrajectory>> ClusterBySimilarity(
        List<CompressedTrajectory> trajectories,
        float threshold)
    {
        var assigned = new HashSet<string>();
        var clusters = new List<List<CompressedTrajectory>>();

        foreach (var traj in trajectories)
        {
            if (assigned.Contains(traj.Id)) continue;

            var cluster = new List<CompressedTrajectory> { traj };
            assigned.Add(traj.Id);

            foreach (var other in trajectories)
            {
                // This skips the seed itself and anything already grouped. A seed without an
                // embedding pulls nobody in and stays a group of one.
                if (assigned.Contains(other.Id) || other.Embedding == null || traj.Embedding == null)
                    continue;

                if (CosineSimilarity(traj.Embedding, other.Embedding) >= threshold)
                {
                    cluster.Add(other);
                    assigned.Add(other.Id);
                }
            }

            clusters.Add(cluster);
        }

        return clusters;
    }

    /// <summary>
    /// Returns a value in [-1, 1], or 0 when the lengths differ or either vector has zero
    /// magnitude, so such pairs never meet a positive threshold. For example, [1,0] and [1,1] give
    /// 1 / (1 × √2) ≈ 0.707.
    /// </summary>
    private static float CosineSimilarity(float[] a, float[] b)
    {
        if (a.Length != b.Length) return 0;
        float dot = 0, magA = 0, magB = 0;
        for (int i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            magA += a[i] * a[i];
            magB += b[i] * b[i];
        }

        var denom = MathF.Sqrt(magA) * MathF.Sqrt(magB);
        return denom == 0 ? 0 : dot / denom;
    }
}

public class ReuseReport
{
    public string Question { get; set; } = string.Empty;
    public bool HasReusableAnswers { get; set; }
    public List<ReusableAnswer> Answers { get; set; } = [];
    public int EstimatedTurnsSaved { get; set; }
    public int UniqueTeamsWithAnswers { get; set; }
}

public class ReusableAnswer
{
    public string TrajectoryId { get; set; } = string.Empty;
    public float Similarity { get; set; }
    public string SourceTeamId { get; set; } = string.Empty;
    public string ReasoningPath { get; set; } = string.Empty;
    public string? DestinationTopic { get; set; }
    public List<string> TopicSequence { get; set; } = [];
    public int TurnCount { get; set; }
    public DateTimeOffset ResolvedAt { get; set; }
    public List<string> Tags { get; set; } = [];
}

public class FrequentQuestion
{
    public string RepresentativeTrajectoryId { get; set; } = string.Empty;
    public string ReasoningPath { get; set; } = string.Empty;
    public string? DestinationTopic { get; set; }
    public int Occurrences { get; set; }
    public List<string> TeamsInvolved { get; set; } = [];
    public int TotalTurnsSpent { get; set; }
    public List<string> Tags { get; set; } = [];
}
