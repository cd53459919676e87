using System.Text.RegularExpressions;
using Velvovan.Core.Models;
using Velvovan.Core.Services;

namespace Velvovan.Core.Analysis;

/// <summary>
/// Turn-level analysis: intent classification, topic detection, expertise estimation.
/// Keyword-based classification, optionally enhanced by an LLM.
/// </summary>
public class TurnAnalyzer
{
    // --- Keyword-based topic detection ---

    private static readonly Dictionary<string, string[]> TopicKeywords =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["architecture"] = ["architecture", "transformer", "attention", "layers", "model", "neural", "weights"],
            ["performance"] = ["token", "limit", "speed", "latency", "throughput", "budget", "cost", "timeout"],
            ["reasoning"] = ["reasoning", "thinking", "chain-of-thought", "CoT", "brute force", "compressed"],
            ["coding"] = ["code", "function", "class", "variable", "compile", "build", "debug", "error"],
            ["infrastructure"] = ["deploy", "server", "database", "cloud", "azure", "docker", "kubernetes"],
            ["meta"] = ["conversation", "chat", "you said", "what you mean", "how you work", "your limit"],
        };

    /// <summary>
    /// Analyze a conversation and enrich all turns with intent, topic, and expertise signals.
    /// </summary>
    public void AnalyzeConversation(Conversation conversation)
    {
        // Topic of the most recent turn that had one; turns with no topic leave it unchanged, so a
        // shift is measured across them.
        string? previousTopic = null;

        foreach (var turn in conversation.Turns)
        {
            // Every turn of every role goes through analysis here, so assistant turns can also be
            // marked as topic shifts.
            AnalyzeTurn(turn, previousTopic);

            // Track topic for shift detection
            if (turn.Topic is not null)
                previousTopic = turn.Topic;
        }

        // Set entry topic (first user turn's topic)
        conversation.EntryTopic = conversation.Turns
            .FirstOrDefault(t => t.Role == TurnRole.User && t.Topic is not null)?.Topic;
    }

    /// <summary>
    /// Enhance turn analysis with LLM — fills gaps that keyword detection missed.
    /// Only calls LLM for user turns with null topic or a follow-up intent.
    /// </summary>
    public async Task EnhanceWithLlmAsync(
        Conversation conversation, IConversationSummarizer summarizer, CancellationToken ct = default)
    {
        // Unlike the keyword pass, only user turns are checked for shifts here, though assistant
        // topics still move the baseline.
        string? previousTopic = null;

        foreach (var turn in conversation.Turns)
        {
            if (turn.Role != TurnRole.User)
            {
                // A non-user turn still updates the comparison topic, so the next user turn is
                // compared against it.
                if (turn.Topic is not null) previousTopic = turn.Topic;
                continue;
            }

            // Only use LLM for turns where keyword detection was weak
            if (turn.Topic is null || turn.Intent == TurnIntent.FollowUp)
            {
                // Content of 10 characters or fewer never reaches the model; such turns keep their
                // keyword results.
                if (turn.Content.Length > 10) // Skip very short turns
                {
                    // One model call per weak user turn, awaited in order, so cost and latency
                    // grow with the number of such turns.
                    var analysis = await summarizer.AnalyzeTurnAsync(turn.Content, ct);

                    // Override or fill gaps
                    if (turn.Topic is null && analysis.Topic is not null)
                        turn.Topic = analysis.Topic;
                    // A FollowUp answer from the model is ignored, so the intent only ever moves
                    // away from FollowUp.
                    if (turn.Intent == TurnIntent.FollowUp && analysis.Intent != TurnIntent.FollowUp)
                        turn.Intent = analysis.Intent;
                    // 0.5 is the neutral value from EstimateExpertise, so only a neutral keyword
                    // score is replaced; a real 0.5 from the model changes nothing.
                    if (turn.ExpertiseSignal == 0.5f && analysis.ExpertiseSignal != 0.5f)
                        turn.ExpertiseSignal = analysis.ExpertiseSignal;
                }
            }

            // Detect topic shifts using whatever topic we have (keyword or LLM)
            if (previousTopic is not null && turn.Topic is not null && turn.Topic != previousTopic)
            {
                // Shift flags from the keyword pass are never cleared here, only added.
                turn.IsTopicShift = true;
                turn.TopicShiftFrom = previousTopic;
            }

            if (turn.Topic is not null) previousTopic = turn.Topic;
        }

        // Only filled when the keyword pass found no entry topic, so an existing value always
        // wins.
        conversation.EntryTopic ??= conversation.Turns
            .FirstOrDefault(t => t.Role == TurnRole.User && t.Topic is not null)?.Topic;
    }

    /// <summary>
    /// Analyze a single turn: classify intent, detect topic, estimate expertise.
    /// </summary>
    public void AnalyzeTurn(Turn turn, string? previousTopic = null)
    {
        // Intent, topic and expertise are computed independently from the raw content; their order
        // does not matter.
        turn.Intent = ClassifyIntent(turn);
        turn.Topic = DetectTopic(turn);
        turn.ExpertiseSignal = EstimateExpertise(turn);

        // A turn with no topic is never a shift, and the first turn with a topic has no baseline.
        if (previousTopic is not null && turn.Topic is not null && turn.Topic != previousTopic)
        {
            turn.IsTopicShift = true;
            turn.TopicShiftFrom = previousTopic;
        }
    }

    // --- Intent classification ---

    private static TurnIntent ClassifyIntent(Turn turn)
    {
        // Trimmed so the StartsWith checks in the helpers ignore leading whitespace.
        var text = turn.Content.Trim();

        // Assistant turns skip all checks. The user checks below run in priority order: the first
        // match wins, so moving one changes results; "can you explain this?" is Clarification, not
        // Question.
        if (turn.Role == TurnRole.Assistant)
            return TurnIntent.FollowUp; // Assistant turns are follow-ups by default

        // Meta — self-referential talk about the system or conversation
        if (IsMetaQuestion(text)) return TurnIntent.Meta;

        // Correction — user corrects something
        if (IsCorrection(text)) return TurnIntent.Correction;

        // Clarification — asking what something means
        if (IsClarification(text)) return TurnIntent.Clarification;

        // Acknowledgment — short affirmations
        if (IsAcknowledgment(text)) return TurnIntent.Acknowledgment;

        // Exploration — open-ended "what if" or "I wonder"
        if (IsExploration(text)) return TurnIntent.Exploration;

        // Task request — build, create, do something
        if (IsTaskRequest(text)) return TurnIntent.TaskRequest;

        // Question — contains ? or starts with question words
        if (IsQuestion(text)) return TurnIntent.Question;

        // Default: follow-up (conversational continuation)
        return TurnIntent.FollowUp;
    }

    // --- Topic detection ---

    private static string? DetectTopic(Turn turn)
    {
        var text = turn.Content;

        // Find the most-referenced topic keyword
        string? bestTopic = null;
        // Strict greater-than keeps the earlier topic in dictionary order on a tie, and zero
        // matches yield null.
        int bestCount = 0;

        foreach (var (topic, keywords) in TopicKeywords)
        {
            // Substring match, so "error" also counts in "terror" and "class" in "classic"; each
            // keyword counts once however often it occurs.
            var count = keywords.Count(kw => text.Contains(kw, StringComparison.OrdinalIgnoreCase));
            if (count > bestCount)
            {
                bestCount = count;
                bestTopic = topic;
            }
        }

        return bestCount > 0 ? bestTopic : null;
    }

    // --- Expertise estimation ---

    private static readonly string[] ExpertiseHighSignals =
        ["architecture", "latent", "embedding", "autoregressive", "transformer", "fine-tune", "KV-cache", "attention mechanism"];
    private static readonly string[] ExpertiseLowSignals =
        ["what is", "explain", "I don't understand", "how do I", "beginner", "simple"];

    private static float EstimateExpertise(Turn turn)
    {
        // Non-user turns always get the neutral 0.5.
        if (turn.Role != TurnRole.User) return 0.5f;

        var text = turn.Content;
        int high = ExpertiseHighSignals.Count(s => text.Contains(s, StringComparison.OrdinalIgnoreCase));
        int low = ExpertiseLowSignals.Count(s => text.Contains(s, StringComparison.OrdinalIgnoreCase));

        // Net score clamps at both ends: e.g. 3 high and 0 low is 0.9, 0 high and 2 low is 0.1.
        return (high - low) switch
        {
            >= 2 => 0.9f,
            1 => 0.7f,
            0 => 0.5f,
            -1 => 0.3f,
            _ => 0.1f,
        };
    }

    // --- Intent helpers ---

    private static bool IsMetaQuestion(string text) =>
        text.Contains("how you work", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("your limit", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("our chat", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("conversation", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("how do we update you", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "no," and "no " must start the text; "no" anywhere else does not count.
    /// </summary>
    private static bool IsCorrection(string text) =>
        text.StartsWith("no,", StringComparison.OrdinalIgnoreCase) ||
        text.StartsWith("no ", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("I meant", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("that's wrong", StringComparison.OrdinalIgnoreCase);

    private static bool IsClarification(string text) =>
        text.Contains("what do you mean", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("can you explain", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("I don't understand", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whole words only, so "token" or "yesterday" do not count; the length limit keeps longer
    /// messages that merely contain "ok" or "yes" out of this bucket.
    /// </summary>
    private static bool IsAcknowledgment(string text) =>
        text.Length < 30 &&
            Regex.IsMatch(text, @"\b(ok|okay|thanks|got it|yes)\b", RegexOptions.IgnoreCase);

    private static bool IsExploration(string text) =>
        text.Contains("I wonder", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("what if", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("could we", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("in theory", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Plain substrings, so "make" also matches inside longer words; "let's build" is already
    /// covered by "build".
    /// </summary>
    private static bool IsTaskRequest(string text) =>
        text.Contains("build", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("create", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("make", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("implement", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("let's build", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A '?' anywhere counts, but question words only at the start.
    /// </summary>
    private static bool IsQuestion(string text) =>
        text.Contains('?') ||
        text.StartsWith("how", StringComparison.OrdinalIgnoreCase) ||
        text.StartsWith("what", StringComparison.OrdinalIgnoreCase) ||
        text.StartsWith("why", StringComparison.OrdinalIgnoreCase) ||
        text.StartsWith("where", StringComparison.OrdinalIgnoreCase);
}
