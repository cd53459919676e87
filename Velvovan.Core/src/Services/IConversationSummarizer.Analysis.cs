namespace Velvovan.Core.Services;

/// <summary>
/// Generates structured trajectory summaries from completed conversations using an LLM.
/// </summary>
public partial interface IConversationSummarizer
{
    /// <summary>Fast single-turn intent/topic/expertise analysis.</summary>
    Task<LlmTurnAnalysis> AnalyzeTurnAsync(string content, CancellationToken ct = default);

    /// <summary>
    /// Take accumulated insights from a topic's trajectories and synthesize
    /// them into one clean, up-to-date understanding.
    /// </summary>
    Task<string> SynthesizeTopicKnowledgeAsync(
        string topic,
        List<string> insights,
        List<string> summaries,
        CancellationToken ct = default);
}
