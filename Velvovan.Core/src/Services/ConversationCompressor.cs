using Velvovan.Core.Models;
using Velvovan.Core.Analysis;

namespace Velvovan.Core.Services;

/// <summary>
/// Compresses a conversation into a trajectory embedding plus reasoning path.
/// Real-world implementation: extracts a topic→topic sequence and embeds it.
/// </summary>
public class ConversationCompressor
{
    private readonly IEmbeddingService _embeddingService;
    private readonly IConversationSummarizer? _summarizer;
    private readonly TurnAnalyzer _analyzer = new();

    public ConversationCompressor(IEmbeddingService embeddingService, IConversationSummarizer? summarizer = null)
    {
        _embeddingService = embeddingService;
        _summarizer = summarizer;
    }

    public async Task<CompressedTrajectory> CompressAsync(Conversation conversation, CancellationToken ct = default)
    {
        // Step 1: Analyze turns — heuristic fallback, then LLM enhancement if available
        _analyzer.AnalyzeConversation(conversation);

        if (_summarizer != null)
        {
            await _analyzer.EnhanceWithLlmAsync(conversation, _summarizer, ct);
        }

        // Only user turns contribute intents, so assistant turns never appear in IntentSequence,
        // tags or the reasoning-path intent suffix.
        var intentSequence = conversation.Turns
            .Where(t => t.Role == TurnRole.User)
            .Select(t => t.Intent)
            .ToList();

        // Step 2: Extract topic sequence (ordered, deduplicated transitions)
        var topicSequence = ExtractTopicSequence(conversation);

        // Step 3: Build reasoning path (the "trajectory" through topic space)
        var reasoningPath = BuildReasoningPath(conversation, topicSequence);

        // Step 3b: Content extraction — summarize what was actually discussed
        var contentSummary = string.Empty;
        var keyInsights = new List<string>();

        // A single-turn conversation skips summarization, leaving ContentSummary empty and
        // KeyInsights empty, which also removes those parts from every embedding input.
        if (_summarizer != null && conversation.Turns.Count >= 2)
        {
            var summaryResult = await _summarizer.SummarizeAsync(conversation.Turns, ct);
            contentSummary = summaryResult.ContentSummary;
            keyInsights = summaryResult.KeyInsights;
        }

        // Step 3c: Code artifact extraction — mechanically extract code blocks
        var codeArtifacts = CodeArtifactExtractor.ExtractCodeBlocks(conversation.Turns);

        // Step 3d: Verbatim quote extraction — surface actual user/assistant language
        var verbatimQuotes = CodeArtifactExtractor.ExtractVerbatimQuotes(conversation.Turns);

        // Step 4: Build embedding input — combine topics + path + content summary
        var userTurnsAll = conversation.Turns.Where(t => t.Role == TurnRole.User).ToList();
        var firstUserMessage = userTurnsAll.FirstOrDefault()?.Content;
        // The last message is taken only when there are at least two user turns, so a one-question
        // conversation never repeats its opening as its ending.
        var lastUserMessage = userTurnsAll.Count > 1 ? userTurnsAll[^1].Content : null;
        // The middle index is Count / 2; with 5 user turns that is index 2, and with 3 it is index
        // 1, so it never coincides with the first or last turn.
        var midUserMessage = userTurnsAll.Count > 2
            ? userTurnsAll[userTurnsAll.Count / 2].Content
            : null;
        var embeddingInput = BuildEmbeddingInput(
            topicSequence, reasoningPath, contentSummary, keyInsights,
            firstUserMessage, midUserMessage, lastUserMessage);
        var entryText = BuildEntryZoneInput(topicSequence, firstUserMessage);
        var destText = BuildDestinationZoneInput(
            topicSequence, contentSummary, keyInsights, lastUserMessage);

        // The three embeddings are requested one after another; any failure from the embedding
        // service aborts the whole compression with nothing returned.
        var embedding = await _embeddingService.GetEmbeddingAsync(embeddingInput, ct);
        var entryEmbedding = await _embeddingService.GetEmbeddingAsync(entryText, ct);
        var destEmbedding = await _embeddingService.GetEmbeddingAsync(destText, ct);

        // Step 5: Metadata signals
        var avgExpertise = userTurnsAll.Count > 0
            ? userTurnsAll.Average(t => t.ExpertiseSignal)
            : 0.5f;

        // Counts topic shifts over all turns, both user and assistant, unlike the expertise
        // average, which covers user turns only.
        var topicShiftCount = conversation.Turns.Count(t => t.IsTopicShift);

        // Step 6: Generate tags from analysis
        var tags = GenerateTags(conversation, intentSequence, topicSequence, avgExpertise);

        // Step 7: Compute importance score (0.0–1.0)
        var importanceScore = ComputeImportance(
            conversation, topicSequence, avgExpertise, keyInsights);

        return new CompressedTrajectory
        {
            ConversationId = conversation.Id,
            CreatedAt = DateTimeOffset.UtcNow,
            Org = conversation.Org,
            IntentSequence = intentSequence,
            TopicSequence = topicSequence,
            ReasoningPath = reasoningPath,
            ContentSummary = contentSummary,
            KeyInsights = keyInsights,
            Embedding = embedding,
            EntryEmbedding = entryEmbedding,
            DestinationEmbedding = destEmbedding,
            AverageExpertiseLevel = avgExpertise,
            TurnCount = conversation.Turns.Count,
            TopicShiftCount = topicShiftCount,
            DestinationTopic = topicSequence.LastOrDefault(),
            Tags = tags,
            ImportanceScore = importanceScore,
            CodeArtifacts = codeArtifacts,
            VerbatimQuotes = verbatimQuotes
        };
    }

    /// <summary>
    /// Only consecutive repeats are collapsed, so A, A, B, A yields A → B → A; a revisited topic is
    /// kept as a new step. Turns with a null topic are skipped without resetting the last topic.
    /// </summary>
    private static List<string> ExtractTopicSequence(Conversation conversation)
    {
        var topics = new List<string>();
        string? lastTopic = null;

        foreach (var turn in conversation.Turns)
        {
            if (turn.Topic != null && turn.Topic != lastTopic)
            {
                topics.Add(turn.Topic);
                lastTopic = turn.Topic;
            }
        }

        return topics;
    }

    private static string BuildReasoningPath(Conversation conversation, List<string> topicSequence)
    {
        // An empty sequence means no turn had a topic; in that case the intent suffix is never
        // added.
        if (topicSequence.Count == 0)
            return "single-topic conversation";

        var path = string.Join(" → ", topicSequence);

        // Add intent trajectory if significant
        var intents = conversation.Turns
            .Where(t => t.Role == TurnRole.User)
            .ToList();

        // The suffix compares only the first and last user intents, so a change in the middle that
        // returns to the starting intent adds nothing.
        if (intents.Count >= 2)
        {
            var startIntent = intents.First().Intent;
            var endIntent = intents.Last().Intent;
            if (startIntent != endIntent)
            {
                path += $" (from {startIntent} to {endIntent})";
            }
        }

        return path;
    }

    /// <summary>
    /// This overload derives the same first, mid and last user messages as CompressAsync and then
    /// delegates, so both paths build identical text.
    /// </summary>
    private static string BuildEmbeddingInput(Conversation conversation, List<string> topicSequence,
        string reasoningPath, string contentSummary, List<string> keyInsights)
    {
        var userTurns = conversation.Turns.Where(t => t.Role == TurnRole.User).ToList();
        var firstUserMessage = userTurns.FirstOrDefault()?.Content;
        var lastUserMessage = userTurns.Count > 1 ? userTurns[^1].Content : null;
        var midUserMessage = userTurns.Count > 2 ? userTurns[userTurns.Count / 2].Content : null;

        return BuildEmbeddingInput(topicSequence, reasoningPath, contentSummary, keyInsights,
            firstUserMessage, midUserMessage, lastUserMessage);
    }

    /// <summary>
    /// Build the text used to generate the embedding vector.
    /// Public so it can be unit-tested independently.
    /// Uses content summary + key insights when available (document-like embeddings),
    /// with first+mid+last user messages to bridge the abstraction gap.
    /// </summary>
    public static string BuildEmbeddingInput(
        IEnumerable<string> topicSequence,
        string reasoningPath,
        string? contentSummary,
        IEnumerable<string> keyInsights,
        string? firstUserMessage = null,
        string? midUserMessage = null,
        string? lastUserMessage = null)
    {
        // Null topic and insight sequences are treated as empty, so the Topics line is always
        // present even when it lists nothing.
        var topics = topicSequence?.ToList() ?? [];
        var insights = keyInsights?.ToList() ?? new List<string>();
        var parts = new List<string>
        {
            "Topics: " + string.Join(", ", topics),
            "Path: " + reasoningPath
        };

        // Content summary is the primary semantic signal
        if (!string.IsNullOrWhiteSpace(contentSummary))
        {
            parts.Add("Summary: " + contentSummary);
        }

        // Key insights pack dense factual content
        if (insights.Count > 0)
        {
            parts.Add("Key insights: " + string.Join("; ", insights));
        }

        // Add user messages to help bridge the query/trajectory embedding space gap.
        // Queries are first-person questions; embedding first+mid+last instead of last
        // alone ensures the trajectory represents what the user actually cared about
        // across a long conversation (not just how it ended).
        if (!string.IsNullOrWhiteSpace(firstUserMessage))
        {
            parts.Add("Started with: " + Truncate(firstUserMessage, 200));
        }

        if (!string.IsNullOrWhiteSpace(midUserMessage))
        {
            parts.Add("Mid-conversation: " + Truncate(midUserMessage, 150));
        }

        // The ending is omitted when it is ordinally identical to the opening, so the same text is
        // not weighted twice.
        if (!string.IsNullOrWhiteSpace(lastUserMessage) &&
            !string.Equals(lastUserMessage, firstUserMessage, StringComparison.Ordinal))
        {
            parts.Add("Ended with: " + Truncate(lastUserMessage, 200));
        }

        return string.Join("\n", parts);
    }

    /// <summary>
    /// Input text for the ENTRY zone embedding — topics + starting user message.
    /// Captures the zone-1 aspects (where the user started) that the monolithic
    /// embedding dilutes under topic+path+summary+msg repetition.
    /// </summary>
    public static string BuildEntryZoneInput(IEnumerable<string>? topicSequence, string? firstUserMessage)
    {
        // Only the first two topics mark the entry zone, while the destination zone takes the last
        // three; with topics A → B → C → D, entry sees A, B and destination sees B, C, D.
        var topics = (topicSequence ?? Enumerable.Empty<string>()).Take(2).ToList();
        var parts = new List<string>
        {
            "Entry topics: " + string.Join(", ", topics)
        };
        if (!string.IsNullOrWhiteSpace(firstUserMessage))
        {
            parts.Add("Started with: " + Truncate(firstUserMessage, 250));
        }
        return string.Join("\n", parts);
    }

    /// <summary>
    /// Input text for the DESTINATION zone embedding — summary + insights + last
    /// messages. Captures what the conversation became rather than what prompted it.
    /// </summary>
    public static string BuildDestinationZoneInput(
        IEnumerable<string>? topicSequence,
        string? contentSummary,
        IEnumerable<string>? keyInsights,
        string? lastUserMessage)
    {
        var topics = topicSequence?.ToList() ?? [];
        var relevantTopics = topics.TakeLast(3).ToList();
        var insights = keyInsights?.ToList() ?? new List<string>();
        var parts = new List<string>
        {
            "Destination topics: " + string.Join(", ", relevantTopics)
        };
        if (!string.IsNullOrWhiteSpace(contentSummary))
        {
            parts.Add("Summary: " + contentSummary);
        }
        if (insights.Count > 0)
        {
            parts.Add("Key insights: " + string.Join("; ", insights));
        }
        if (!string.IsNullOrWhiteSpace(lastUserMessage))
        {
            parts.Add("Ended with: " + Truncate(lastUserMessage, 250));
        }
        return string.Join("\n", parts);
    }

    /// <summary>
    /// Compute importance score (0.0–1.0) from conversation signals.
    /// Higher scores = richer, more valuable conversations (architectural decisions,
    /// long multi-turn threads with key insights) vs quick coding one-liners or chitchat.
    /// </summary>
    private static float ComputeImportance(
        Conversation conversation, List<string> topics,
        float avgExpertise, List<string> keyInsights)
    {
        // The component caps add up to 1.0 (0.25 + 0.20 + 0.20 + 0.20 + 0.15). For example, 8
        // turns with 2 topics, 1 clarification, 2 insights and expertise 0.6 gives 0.25 + 0.16 +
        // 0.08 + 0.12 + 0.09 = 0.70.
        var score = 0f;

        // 1. Turn depth: 0–0.25 (saturates at 5 turns)
        score += Math.Min(conversation.Turns.Count / 20f, 0.25f);

        // 2. Topic diversity: 0–0.20 (saturates at 3 topics)
        score += Math.Min(topics.Count * 0.08f, 0.20f);

        // 3. Substantive intents (Clarification, Correction): 0–0.20
        var substantiveIntents = conversation.Turns.Count(t =>
            t.Intent == TurnIntent.Clarification ||
            t.Intent == TurnIntent.Correction);
        // Counts intents on every turn, not just user turns, so assistant turns labelled
        // Clarification or Correction raise the score.
        score += Math.Min(substantiveIntents * 0.08f, 0.20f);

        // 4. Key insights from LLM analysis: 0–0.20 (saturates at 4 insights)
        score += Math.Min(keyInsights.Count * 0.06f, 0.20f);

        // 5. Expertise boost: 0–0.15 (expert users raise the bar — more at stake)
        score += avgExpertise * 0.15f;

        // The final clamp only has an effect if avgExpertise falls outside 0–1.
        return Math.Min(score, 1.0f);
    }

    private static List<string> GenerateTags(Conversation conversation,
        List<TurnIntent> intents, List<string> topics, float avgExpertise)
    {
        var tags = new List<string>();

        // Expertise-based tags
        if (avgExpertise > 0.7f) tags.Add("expert-user");
        else if (avgExpertise < 0.3f) tags.Add("beginner-user");

        // Intent-based tags
        if (intents.Contains(TurnIntent.Meta))
            tags.Add("meta-discussion");
        if (intents.Contains(TurnIntent.Exploration))
            tags.Add("curiosity-driven");
        if (intents.Count(i => i == TurnIntent.TaskRequest) > 0)
            tags.Add("task-oriented");

        // Topic diversity tags
        if (topics.Count >= 3)
            tags.Add("multi-topic");
        // Both a single topic and zero topics fall outside the multi-topic tag; only exactly one
        // topic is tagged focused.
        if (topics.Count == 1)
            tags.Add("focused");

        // Length tags
        if (conversation.Turns.Count > 10)
            tags.Add("deep-conversation");
        // Turns 5 through 10 receive neither length tag.
        if (conversation.Turns.Count <= 4)
            tags.Add("quick-exchange");

        // Reasoning mode
        if (intents.Any(i => i == TurnIntent.TaskRequest) && intents.Any(i => i == TurnIntent.Exploration || i == TurnIntent.Meta))
            tags.Add("practical-to-theoretical");
        else if (intents.Any(i => i == TurnIntent.TaskRequest))
            tags.Add("purely-practical");
        else if (intents.Any(i => i == TurnIntent.Exploration || i == TurnIntent.Meta))
            tags.Add("purely-theoretical");

        return tags;
    }

    /// <summary>
    /// The result can be up to three characters longer than maxLength because of the appended
    /// ellipsis.
    /// </summary>
    private static string Truncate(string text, int maxLength)
        => text.Length <= maxLength ? text : text[..maxLength] + "...";
}
