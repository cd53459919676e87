/*
 * Shared helpers for the tests: throwaway folders, a summarizer double that records what it is
 * asked, and builders for conversations and trajectories with fixed org and user ids. A test gets
 * a TempFolder, builds data with these factories, and disposes the folder when it finishes.
 */
using Velvovan.Core.Models;
using Velvovan.Core.Services;

namespace Velvovan.Tests;

/// <summary>
/// A temporary folder removed when the test ends.
/// </summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A GUID in "N" format gives each instance its own folder, so parallel tests never share
    /// files.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "velvovan-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The folder is created in the constructor, so it exists before any store is pointed at it.
    /// </summary>
    public TempFolder() => Directory.CreateDirectory(Path);

    public void Dispose()
    {
        // Only IOException is swallowed, so files still held open do not fail a passing test.
        // Other exceptions still propagate.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// The test's own summarizer: records what it was asked and answers from fixed fields.
/// </summary>
public sealed class RecordingSummarizer : IConversationSummarizer
{
    /// <summary>
    /// Each turn's text is recorded in call order, so tests can check exactly which turns were
    /// sent.
    /// </summary>
    public List<string> AnalyzedTurns { get; } = [];
    public int SummarizeCalls { get; private set; }
    /// <summary>
    /// These defaults are the values the turn-analysis tests expect to overwrite a turn's fields.
    /// </summary>
    public LlmTurnAnalysis Analysis { get; set; } = new() { Topic = "llm-topic", Intent = TurnIntent.Question, ExpertiseSignal = 0.8f };

    public Task<ConversationSummaryResult> SummarizeAsync(IReadOnlyList<Turn> turns, CancellationToken ct = default)
    {
        SummarizeCalls++;
        // The summary embeds the turn count, so a test can see how many turns were passed in.
        return Task.FromResult(new ConversationSummaryResult
        {
            ContentSummary = $"Summary of {turns.Count} turns.",
            KeyInsights = ["first insight", "second insight"],
        });
    }

    public Task<LlmTurnAnalysis> AnalyzeTurnAsync(string content, CancellationToken ct = default)
    {
        AnalyzedTurns.Add(content);
        return Task.FromResult(Analysis);
    }

    public Task<string> SynthesizeTopicKnowledgeAsync(string topic, List<string> insights, List<string> summaries, CancellationToken ct = default)
        => Task.FromResult(string.Join("; ", insights));
}

public static class Conversations
{
    /// <summary>
    /// Alternating user and assistant turns, starting with the user, under the given org and team.
    /// </summary>
    public static Conversation Make(string orgId, string teamId, params string[] turns)
    {
        var conversation = new Conversation
        {
            Org = new OrganizationContext { OrgId = orgId, TeamId = teamId, UserId = teamId + "-user" },
        };
        // Even positions are user turns. For example, three texts give user, assistant, user.
        for (int i = 0; i < turns.Length; i++)
            conversation.AddTurn(i % 2 == 0 ? TurnRole.User : TurnRole.Assistant, turns[i]);
        return conversation;
    }
}

public static class Trajectories
{
    /// <summary>
    /// Status defaults to Completed. The destination is the last topic given, or null when no
    /// topics are passed.
    /// </summary>
    public static CompressedTrajectory Make(string orgId, string teamId, float[] embedding,
        TrajectoryStatus status = TrajectoryStatus.Completed, params string[] topics) => new()
    {
        Org = new OrganizationContext { OrgId = orgId, TeamId = teamId, UserId = teamId + "-user" },
        Embedding = embedding,
        Status = status,
        TopicSequence = [.. topics],
        DestinationTopic = topics.LastOrDefault(),
    };

    /// <summary>
    /// A repository over a store in <paramref name="dir"/>, holding the given trajectories.
    /// </summary>
    public static async Task<LocalTrajectoryRepository> StoreAllAsync(TempFolder dir, params CompressedTrajectory[] trajectories)
    {
        // Trajectories are stored through the repository, not the store directly, so the
        // repository's vector index holds them too.
        var repository = new LocalTrajectoryRepository(new TrajectoryStore(dir.Path));
        foreach (var t in trajectories) await repository.StoreAsync(t);
        return repository;
    }
}
