using Velvovan.Core.Models;
using Velvovan.Core.Services;

namespace Velvovan.Convergence;

/// <summary>
/// Detects when someone is asking a question that has already been answered.
/// Uses the resolved trajectory store as an answer cache with provenance —
/// every match shows WHO resolved it, WHEN, and HOW.
/// </summary>
public class DuplicateDetector
{
    private readonly ITrajectoryRepository _repository;
    private readonly IEmbeddingService _embeddingService;
    private readonly float _duplicateThreshold;

    public DuplicateDetector(
        ITrajectoryRepository repository,
        IEmbeddingService embeddingService,
        float duplicateThreshold = 0.85f)
    {
        _repository = repository;
        _embeddingService = embeddingService;
        _duplicateThreshold = duplicateThreshold;
    }

    /// <summary>
    /// Checks a user's current conversation for duplicates against the knowledge base.
    /// Returns matches with provenance showing who resolved the answer and when.
    /// </summary>
    public async Task<DuplicateReport> CheckForDuplicatesAsync(
        Conversation currentConversation,
        string orgId,
        CancellationToken ct = default)
    {
        // The conversation is embedded afresh here; stored trajectory embeddings are not reused
        // for the query.
        var queryText = BuildQueryText(currentConversation);
        var embedding = await _embeddingService.GetEmbeddingAsync(queryText, ct);

        // Only the 10 nearest trajectories, of any status, are considered; more matches above the
        // threshold are not reported.
        var matches = await _repository.SearchSimilarAsync(
            embedding,
            topK: 10,
            orgId: orgId,
            ct);

        var duplicates = new List<DuplicateMatch>();

        foreach (var match in matches)
        {
            // Similarity is recomputed locally against the stored embedding, so the threshold
            // applies to this cosine score and not to any score ranking the search.
            if (match.Embedding is null) continue;

            var similarity = CosineSimilarity(embedding, match.Embedding);
            // The threshold is inclusive: a similarity exactly at _duplicateThreshold is kept.
            if (similarity < _duplicateThreshold) continue;

            duplicates.Add(new DuplicateMatch
            {
                TrajectoryId = match.Id,
                Similarity = similarity,
                TeamId = match.Org?.TeamId ?? "unknown",
                UserId = match.Org?.UserId ?? "unknown",
                ReasoningPath = match.ReasoningPath,
                DestinationTopic = match.DestinationTopic,
                WhenResolved = match.CreatedAt,
                Status = match.Status,
            });
        }

        return new DuplicateReport
        {
            HasDuplicates = duplicates.Count > 0,
            Matches = duplicates.OrderByDescending(d => d.Similarity).ToList(),
            QuerySummary = queryText,
        };
    }

    /// <summary>
    /// Checks whether a trajectory in analysis (still active) matches any existing
    /// active trajectories. This catches concurrent work — "Team B started debugging
    /// the same issue Team A is currently working on."
    /// </summary>
    public async Task<List<ActiveOverlap>> CheckForActiveOverlapsAsync(
        CompressedTrajectory currentTrajectory,
        string orgId,
        CancellationToken ct = default)
    {
        // A trajectory without an embedding cannot be compared, so it yields no overlaps.
        if (currentTrajectory.Embedding is null)
            return new List<ActiveOverlap>();

        // This loads every active trajectory in the organisation and compares each one directly,
        // so the cost grows linearly with active work and no top-K cap applies.
        var activeTrajectories = await _repository.LoadActiveAsync(orgId, ct);
        var overlaps = new List<ActiveOverlap>();

        foreach (var other in activeTrajectories)
        {
            if (other.Id == currentTrajectory.Id) continue;             // Don't compare to self
            if (other.Embedding is null) continue;

            var similarity = CosineSimilarity(currentTrajectory.Embedding, other.Embedding);
            if (similarity < _duplicateThreshold) continue;

            // Same-team overlaps are kept and only flagged. A null team on both sides counts as
            // the same team.
            var isCrossTeam = currentTrajectory.Org?.TeamId != other.Org?.TeamId;

            overlaps.Add(new ActiveOverlap
            {
                OtherTrajectoryId = other.Id,
                OtherTeamId = other.Org?.TeamId ?? "unknown",
                OtherUserId = other.Org?.UserId ?? "unknown",
                Similarity = similarity,
                IsCrossTeam = isCrossTeam,
                OtherReasoningPath = other.ReasoningPath,
                OtherTopicSequence = other.TopicSequence,
                SharedTopics = currentTrajectory.TopicSequence
                    .Intersect(other.TopicSequence, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
            });
        }

        return overlaps.OrderByDescending(o => o.Similarity).ToList();
    }

    /// <summary>
    /// Checks whether a currently-active trajectory matches HISTORIC resolved trajectories.
    /// This is the real-time surfacing path: as a conversation unfolds, each new trajectory
    /// is compared against the most similar resolved trajectories. When a high-similarity
    /// match is found, the system can surface the historic answer proactively.
    /// Returns matches with full provenance.
    /// </summary>
    public async Task<List<HistoricAnswer>> CheckForHistoricAnswersAsync(
        CompressedTrajectory currentTrajectory,
        string orgId,
        int topK = 20,
        CancellationToken ct = default)
    {
        if (currentTrajectory.Embedding is null)
            return new List<HistoricAnswer>();

        // Search all trajectories, then filter for resolved-only (historic answers)
        var allMatches = await _repository.SearchSimilarAsync(
            currentTrajectory.Embedding,
            topK,
            orgId,
            ct);

        var historicAnswers = new List<HistoricAnswer>();

        foreach (var match in allMatches)
        {
            if (match.Id == currentTrajectory.Id) continue;             // Not self
            if (match.Embedding is null) continue;
            // Only Completed (resolved) trajectories count; Active and other statuses are dropped.
            if (match.Status != TrajectoryStatus.Completed) continue;    // Historic only

            var similarity = CosineSimilarity(currentTrajectory.Embedding, match.Embedding);
            if (similarity < _duplicateThreshold) continue;

            var isCrossTeam = currentTrajectory.Org?.TeamId != match.Org?.TeamId;

            historicAnswers.Add(new HistoricAnswer
            {
                AnswerTrajectoryId = match.Id,
                AnswerTeamId = match.Org?.TeamId ?? "unknown",
                AnswerUserId = match.Org?.UserId ?? "unknown",
                Similarity = similarity,
                IsCrossTeam = isCrossTeam,
                AnswerReasoningPath = match.ReasoningPath,
                AnswerDestinationTopic = match.DestinationTopic,
                AnswerCreatedAt = match.CreatedAt,
                AnswerKeyInsights = match.KeyInsights,
                SharedTopics = currentTrajectory.TopicSequence
                    .Intersect(match.TopicSequence, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
            });
        }

        return historicAnswers.OrderByDescending(a => a.Similarity).ToList();
    }

    private static string BuildQueryText(Conversation conversation)
    {
        var userMessages = conversation.Turns
            .Where(t => t.Role == TurnRole.User)
            .Select(t => t.Content)
            .ToList();

        // With no user turns both parts are empty. With exactly one user turn it appears only as
        // the question and Latest stays empty, so it is not repeated.
        var first = userMessages.FirstOrDefault() ?? "";
        var last = userMessages.Count > 1 ? userMessages.Last() : "";

        // Each part is capped at 300 characters plus "..." when cut, so the query text is bounded
        // whatever the conversation length.
        return $"Question: {Truncate(first, 300)}\nLatest: {Truncate(last, 300)}";
    }

    private static float CosineSimilarity(float[] a, float[] b)
    {
        if (a.Length != b.Length) return 0f;

        float dot = 0, normA = 0, normB = 0;
        for (int i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }

        var denominator = MathF.Sqrt(normA) * MathF.Sqrt(normB);
        return denominator == 0 ? 0f : dot / denominator;
    }

    private static string Truncate(string text, int maxLength)
    {
        // A cut string is maxLength + 3 characters long because of the appended ellipsis.
        return text.Length <= maxLength ? text : text[..maxLength] + "...";
    }
}

public class DuplicateReport
{
    public bool HasDuplicates { get; set; }
    public List<DuplicateMatch> Matches { get; set; } = new();
    public string QuerySummary { get; set; } = string.Empty;
}

public class DuplicateMatch
{
    public string TrajectoryId { get; set; } = string.Empty;
    public float Similarity { get; set; }
    public string TeamId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string ReasoningPath { get; set; } = string.Empty;
    public string? DestinationTopic { get; set; }
    public DateTimeOffset WhenResolved { get; set; }
    public TrajectoryStatus Status { get; set; }
}

/// <summary>
/// An active trajectory overlap — two or more teams currently reasoning
/// toward the same destination. This is the "early warning" signal.
/// </summary>
public class ActiveOverlap
{
    public string OtherTrajectoryId { get; set; } = string.Empty;
    public string OtherTeamId { get; set; } = string.Empty;
    public string OtherUserId { get; set; } = string.Empty;
    public float Similarity { get; set; }
    public bool IsCrossTeam { get; set; }
    public string OtherReasoningPath { get; set; } = string.Empty;
    public List<string> OtherTopicSequence { get; set; } = new();
    public List<string> SharedTopics { get; set; } = new();
}

/// <summary>
/// A surfaced historic answer — a resolved trajectory that matches the user's
/// current question. This is what gets pushed to the user in real time.
/// </summary>
public class HistoricAnswer
{
    public string AnswerTrajectoryId { get; set; } = string.Empty;
    public string AnswerTeamId { get; set; } = string.Empty;
    public string AnswerUserId { get; set; } = string.Empty;
    public float Similarity { get; set; }
    public bool IsCrossTeam { get; set; }
    public string AnswerReasoningPath { get; set; } = string.Empty;
    public string? AnswerDestinationTopic { get; set; }
    public DateTimeOffset AnswerCreatedAt { get; set; }
    public List<string> AnswerKeyInsights { get; set; } = new();
    public List<string> SharedTopics { get; set; } = new();
}
