using Velvovan.Core.Analysis;
using Velvovan.Core.Models;
using Velvovan.Core.Services;

namespace Velvovan.Convergence;

/// <summary>
/// Predicts the likely next topics/intents in an ongoing conversation by leveraging
/// historical trajectory data to find similar patterns and extrapolate forward.
///
/// WHY THIS EXISTS:
/// The collective unconscious concept says patterns exist independent of individuals.
/// If many users have previously traversed similar cognitive topology, the new user's
/// likely next moves can be predicted. This enables proactive context preloading —
/// Velvovan can anticipate what you'll need before you realize it.
/// </summary>
public class TrajectoryPredictor
{
    private readonly TrajectoryStore _store;
    private readonly IEmbeddingService _embeddingService;
    private readonly TurnAnalyzer _analyzer = new();
    /// <summary>
    /// Caps both how many trajectories are scored into results and the vote pool used as the
    /// probability denominator.
    /// </summary>
    private readonly int _topK; // How many similar historical trajectories to consider

    public TrajectoryPredictor(
        TrajectoryStore store,
        IEmbeddingService embeddingService,
        int topK = 5)
    {
        _store = store;
        _embeddingService = embeddingService;
        _topK = topK;
    }

    /// <summary>
    /// Given a conversation in progress, predict what topics and intents are likely
    /// to come next based on similar historical conversations.
    /// </summary>
    public async Task<TrajectoryPrediction> PredictAsync(
        Conversation currentConversation,
        CancellationToken ct = default)
    {
        // Analyze the current conversation
        _analyzer.AnalyzeConversation(currentConversation);

        // Build current conversation summary for embedding comparison
        var currentSummary = BuildCurrentSummary(currentConversation);
        var currentEmbedding = await _embeddingService.GetEmbeddingAsync(currentSummary, ct);

        // Load all historical trajectories
        var allTrajectories = await _store.LoadAllAsync(ct);
        // The store being empty yields a zero-confidence result with empty lists rather than an
        // exception further down.
        if (allTrajectories.Count == 0)
        {
            return new TrajectoryPrediction
            {
                Confidence = 0f,
                PredictedNextTopics = new(),
                SimilarTrajectories = new(),
                SuggestedPreload = new()
            };
        }

        // Score trajectories by similarity to current conversation
        var scored = allTrajectories
            .Where(t => t.Embedding != null)
            .Select(t => new
            {
                Trajectory = t,
                Score = ComputeSimilarity(currentConversation, currentEmbedding, t)
            })
            .OrderByDescending(x => x.Score)
            .Take(_topK)
            .ToList();

        // Build similarity info for transparency
        var similarTrajectories = scored.Select(s => new TrajectoryMatch
        {
            TrajectoryId = s.Trajectory.Id,
            ReasoningPath = s.Trajectory.ReasoningPath,
            Similarity = s.Score,
            DestinationTopic = s.Trajectory.DestinationTopic
        }).ToList();

        // Extrapolate from the top matches: what came after their match point?
        var predictedTopics = PredictNextTopics(currentConversation, scored.Select(s => s.Trajectory).ToList());

        // Generate preload suggestions
        var preloadSuggestions = InferPreloadSuggestions(predictedTopics);

        // Candidates are already sorted by score, so the best match's blended score becomes the
        // confidence; with no embedded trajectories it stays 0.
        var confidence = scored.Count > 0 ? scored[0].Score : 0f;

        return new TrajectoryPrediction
        {
            Confidence = confidence,
            PredictedNextTopics = predictedTopics,
            SimilarTrajectories = similarTrajectories,
            SuggestedPreload = preloadSuggestions
        };
    }

    /// <summary>
    /// Build a conversation summary that captures the current trajectory —
    /// topics visited, intents seen, and the general trajectory shape.
    /// This gets embedded for similarity comparison.
    /// </summary>
    private static string BuildCurrentSummary(Conversation conversation)
    {
        // Distinct here is case-sensitive, unlike the topic sets used for scoring, so the summary
        // may list casing variants.
        var topics = conversation.Turns
            .Where(t => t.Topic != null)
            .Select(t => t.Topic!)
            .Distinct()
            .ToList();

        var parts = new List<string>
        {
            $"Topics so far: {string.Join(", ", topics)}"
        };

        // Include the first and most recent user messages for context
        var firstUser = conversation.Turns.FirstOrDefault(t => t.Role == TurnRole.User);
        if (firstUser != null)
            parts.Add($"Started with: {Truncate(firstUser.Content, 200)}");

        var latestUser = conversation.Turns.LastOrDefault(t => t.Role == TurnRole.User);
        // Reference comparison skips the latest line when it is the same turn as the first,
        // avoiding a duplicated single message.
        if (latestUser != null && latestUser != firstUser)
            parts.Add($"Latest: {Truncate(latestUser.Content, 200)}");

        return string.Join("\n", parts);
    }

    /// <summary>
    /// Compute similarity between the current conversation and a stored trajectory.
    /// Combines embedding cosine similarity with intent sequence alignment.
    /// </summary>
    private float ComputeSimilarity(
        Conversation current,
        float[] currentEmbedding,
        CompressedTrajectory stored)
    {
        // Embedding similarity (cosine) — captures semantic similarity
        var embeddingSim = CosineSimilarity(currentEmbedding, stored.Embedding);

        // Intent sequence alignment — captures reasoning pattern similarity
        var intentSim = ComputeIntentSequenceSimilarity(current, stored);

        // Topic overlap — captures subject matter overlap
        var topicOverlap = ComputeTopicOverlap(current, stored);

        // Weighted combination: semantics + structure + topics
        return embeddingSim * 0.5f + intentSim * 0.3f + topicOverlap * 0.2f;
    }

    /// <summary>
    /// Compare the intent sequence of the current conversation against a stored one.
    /// Intents are compared position by position over the shorter of the two sequences;
    /// the result is the fraction of positions that match.
    /// </summary>
    private static float ComputeIntentSequenceSimilarity(Conversation current, CompressedTrajectory stored)
    {
        var currentIntents = current.Turns
            .Where(t => t.Role == TurnRole.User)
            .Select(t => t.Intent)
            .ToList();

        // Either sequence empty yields 0, which also keeps the division below from hitting zero.
        if (currentIntents.Count == 0 || stored.IntentSequence.Count == 0)
            return 0f;

        // Positions are aligned from the start, so a shorter current conversation is judged only
        // on its prefix: intents [A,B] against stored [A,C,D] compare 2 positions and give 0.5.
        var compareLength = Math.Min(currentIntents.Count, stored.IntentSequence.Count);
        var matchCount = 0;

        for (int i = 0; i < compareLength; i++)
        {
            if (currentIntents[i] == stored.IntentSequence[i])
                matchCount++;
        }

        return (float)matchCount / compareLength;
    }

    /// <summary>
    /// How many of the current conversation's topics appear in the stored trajectory?
    /// Simple set intersection over the total unique topics.
    /// </summary>
    private static float ComputeTopicOverlap(Conversation current, CompressedTrajectory stored)
    {
        var currentTopics = current.Turns
            .Where(t => t.Topic != null)
            .Select(t => t.Topic!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Empty topics on either side score 0 and prevent a zero divisor.
        if (currentTopics.Count == 0 || stored.TopicSequence.Count == 0)
            return 0f;

        var storedSet = stored.TopicSequence.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Dividing by the larger set keeps the score in 0..1 and penalises size mismatch: 2 shared
        // topics out of 3 current and 5 stored gives 2/5 = 0.4, not 2/3.
        return (float)currentTopics.Intersect(storedSet, StringComparer.OrdinalIgnoreCase).Count() / Math.Max(currentTopics.Count, storedSet.Count);
    }

    /// <summary>
    /// Given matching historical trajectories, extrapolate what topics came after
    /// the point where the current conversation aligns.
    /// </summary>
    private static List<PredictedTopic> PredictNextTopics(
        Conversation current,
        List<CompressedTrajectory> topMatches)
    {
        var currentTopics = current.Turns
            .Where(t => t.Topic != null)
            .Select(t => t.Topic!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // For each matching trajectory, find where the overlap ends and what comes next
        var votes = new Dictionary<string, (int count, float weightedCount, int totalTurnsAway)>(StringComparer.OrdinalIgnoreCase);

        foreach (var match in topMatches)
        {
            // Find where in the stored trajectory the current topics last appear
            var matchPoint = FindMatchPoint(currentTopics, match.TopicSequence);
            // A topic that recurs later in the same trajectory votes once, at its nearest place.
            var voted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Everything after the match point is a prediction
            for (int i = matchPoint; i < match.TopicSequence.Count; i++)
            {
                var predictedTopic = match.TopicSequence[i];
                // Comparison follows the set's case-insensitive comparer, so differently cased
                // visited topics are skipped too.
                if (currentTopics.Contains(predictedTopic))
                    continue; // Don't predict what's already been visited recently
                if (!voted.Add(predictedTopic))
                    continue;

                if (!votes.ContainsKey(predictedTopic))
                    votes[predictedTopic] = (0, 0f, 0);

                var (count, weighted, totalAway) = votes[predictedTopic];
                // Distances are summed here and divided by the vote count when results are built.
                votes[predictedTopic] = (count + 1, weighted + 1f, totalAway + (i - matchPoint));
            }
        }

        return votes
            .OrderByDescending(kv => kv.Value.count)
            .ThenByDescending(kv => kv.Value.weightedCount)
            .Take(5)
            .Select(kv => new PredictedTopic
            {
                Topic = kv.Key,
                Probability = (float)kv.Value.count / topMatches.Count,
                EstimatedTurnsAway = Math.Max(1, kv.Value.totalTurnsAway / Math.Max(1, kv.Value.count))
            })
            .ToList();
    }

    /// <summary>
    /// Find where a set of current topics last appear in a stored topic sequence.
    /// Returns the index after the last match, or 0 if nothing matches.
    /// </summary>
    private static int FindMatchPoint(HashSet<string> currentTopics, List<string> storedSequence)
    {
        // Starting at 0 means a trajectory sharing no current topic contributes its whole sequence
        // as predictions.
        var lastMatchIdx = 0;
        for (int i = 0; i < storedSequence.Count; i++)
        {
            if (currentTopics.Contains(storedSequence[i]))
                lastMatchIdx = i + 1;
        }
        return lastMatchIdx;
    }

    /// <summary>
    /// Generate context preloading suggestions based on predicted topics.
    /// These are hints for Velvovan — "consider loading context about X" —
    /// so that when the user asks about it, the response is faster.
    /// </summary>
    private static List<string> InferPreloadSuggestions(List<PredictedTopic> predictedTopics)
    {
        var suggestions = new List<string>();

        // Only topics above 0.3 become hints, so with the default of 5 matches a topic needs at
        // least 2 votes.
        foreach (var pred in predictedTopics.Where(t => t.Probability > 0.3f))
        {
            suggestions.Add($"Preload context for topic: {pred.Topic} (estimated {pred.EstimatedTurnsAway} turns away)");
        }

        return suggestions;
    }

    private static float CosineSimilarity(float[] a, float[] b)
    {
        // Embeddings of different lengths score 0 rather than throwing, and a zero vector also
        // scores 0 through the denominator check.
        if (a.Length != b.Length) return 0f;
        float dot = 0, normA = 0, normB = 0;
        for (int i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }
        var denom = MathF.Sqrt(normA) * MathF.Sqrt(normB);
        return denom != 0 ? dot / denom : 0f;
    }

    private static string Truncate(string text, int maxLength)
        => text.Length <= maxLength ? text : text[..maxLength] + "...";
}
