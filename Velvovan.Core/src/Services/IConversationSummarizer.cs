using Velvovan.Core.Models;

namespace Velvovan.Core.Services;

/// <summary>
/// LLM-based conversation content summarization.
/// A focused pass that produces summary + key insights.
/// </summary>
public partial interface IConversationSummarizer
{
    /// <summary>
    /// Summarize a completed conversation into a structured trajectory.
    /// Implementations receive the full turn list; the compressor calls this only when there are at
    /// least two turns.
    /// </summary>
    Task<ConversationSummaryResult> SummarizeAsync(
        IReadOnlyList<Turn> turns,
        CancellationToken ct = default);
}

/// <summary>
/// Result of structured summarization — just the fields that need LLM understanding.
/// </summary>
public class ConversationSummaryResult
{
    /// <summary>
    /// Dense prose summary of what was discussed (2-4 sentences).
    /// Must be rich enough that someone revisiting this conversation
    /// understands the contents!
    /// </summary>
    public string ContentSummary { get; set; } = string.Empty;

    /// <summary>
    /// Specific findings, opinions, or conclusions from the assistant
    /// during this conversation. 3-5 bullet points to pull out specific important
    /// details, decisions, or conclusions that were discussed.
    /// </summary>
    public List<string> KeyInsights { get; set; } = new();
}
