namespace Velvovan.Core.Models;

/// <summary>
/// The core artifact — a compressed, searchable record of a reasoning trajectory.
/// This is the unit of retrieval. The collection of all trajectories is the Hall of Fame.
/// 
/// A trajectory is not a conversation summary. It captures the shape of reasoning:
/// where it started, what paths it explored, where it dead-ended, where it landed,
/// and what tools/insights it discovered along the way.
/// </summary>
public class CompressedTrajectory
{
    /// <summary>
    /// 32 hex digits with no dashes; it also forms the file name under the store.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ConversationId { get; set; } = string.Empty;
    /// <summary>
    /// Left at the default value unless the creator sets it.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// Org scope for this trajectory. Set at creation.
    /// All local development uses the "local" sentinel scope (all three IDs = "local").
    /// </summary>
    public OrganizationContext Org { get; set; } = OrganizationContext.CreateLocal();

    /// <summary>
    /// Ensures Org is never null — legacy trajectories that lack an org receive the local sentinel.
    /// Call this when deserializing from disk.
    /// </summary>
    public void EnsureLocalOrgIfMissing() => Org ??= OrganizationContext.CreateLocal();

    // --- Trajectory Shape ---

    /// <summary>
    /// High-dimensional embedding of the entire trajectory shape.
    /// </summary>
    public float[]? Embedding { get; set; }

    /// <summary>
    /// Embedding of the conversation entry point (first turn).
    /// </summary>
    public float[]? EntryEmbedding { get; set; }

    /// <summary>
    /// Embedding of the conversation destination (final turns).
    /// </summary>
    public float[]? DestinationEmbedding { get; set; }

    /// <summary>
    /// The sequence of intents (breadth, deepening, lateral, debugging, etc).
    /// </summary>
    public List<TurnIntent> IntentSequence { get; set; } = [];

    /// <summary>
    /// The sequence of topics explored (order matters — this is the base route).
    /// </summary>
    public List<string> TopicSequence { get; set; } = [];

    /// <summary>
    /// Overall expertise level of the conversation (0.0 = exploring, 1.0 = expert).
    /// </summary>
    public float AverageExpertiseLevel { get; set; }

    /// <summary>
    /// Total turns in the conversation.
    /// </summary>
    public int TurnCount { get; set; }

    /// <summary>
    /// Number of topic shifts in the trajectory.
    /// </summary>
    public int TopicShiftCount { get; set; }

    // --- Route Strategy (why this path was taken) ---

    /// <summary>
    /// The reasoning path that produced this destination.
    /// Captures the strategic shape, not just what was discussed.
    /// </summary>
    public string ReasoningPath { get; set; } = string.Empty;

    /// <summary>
    /// Tags describing the nature of the route (e.g., "dead-end-at-line-3", "eureka-moment").
    /// </summary>
    public List<string> Tags { get; set; } = [];

    /// <summary>
    /// The final destination topic (what the conversation arrived at).
    /// </summary>
    public string? DestinationTopic { get; set; }

    // --- Content ---

    /// <summary>
    /// Compressed summary of what was discussed — the essential content.
    /// </summary>
    public string ContentSummary { get; set; } = string.Empty;

    /// <summary>
    /// Key insights discovered along the route.
    /// </summary>
    public List<string> KeyInsights { get; set; } = [];

    /// <summary>
    /// Code artifacts or tools referenced or created.
    /// </summary>
    public List<string> CodeArtifacts { get; set; } = [];

    /// <summary>
    /// Verbatim thinking worth preserving for reuse.
    /// </summary>
    public List<string> VerbatimQuotes { get; set; } = [];

    // --- Deduplication & Importance ---

    /// <summary>
    /// Importance score for this trajectory.
    /// Higher = more important to preserve when deduplicating.
    /// </summary>
    public float ImportanceScore { get; set; }

    // Last time this trajectory was returned as a relevant match for a query.
    public DateTimeOffset? LastReferencedAt { get; set; }

    // --- State ---

    /// <summary>
    /// Status of the trajectory — in progress (still being recorded) or completed.
    /// </summary>
    public TrajectoryStatus Status { get; set; } = TrajectoryStatus.Completed;
}
