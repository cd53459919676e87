/*
 * Checks DuplicateDetector and AnswerReuseService against trajectories stored in a temporary
 * folder. Duplicates are found by embedding a query built from the conversation. Active overlaps
 * and historic answers are filtered by org, status and similarity threshold and reported with
 * cross-team flags and shared topics. The tests also cover reusable answers from other teams and
 * the grouping of similar completed trajectories into frequent questions. Vectors are either
 * written by hand, so the cosines can be worked out, or taken from one FakeEmbeddingService.
 */
using Velvovan.Convergence;
using Velvovan.Core.Models;
using Velvovan.Core.Services;

namespace Velvovan.Tests;

public class DuplicateAndReuseTests
{
    /// <summary>
    /// The tests rely on this service returning the same vector for the same text.
    /// </summary>
    private static readonly FakeEmbeddingService Embeddings = new();

    [Fact]
    public async Task CheckForDuplicatesAsync_FindsTheSameQuestionWithinTheOrg()
    {
        using var dir = new TempFolder();
        var conversation = Conversations.Make("acme", "alpha", "Why is the build cache stale?", "Clear it.", "And after the deploy?");
        // The expected query joins the first user question with the latest user turn.
        const string query = "Question: Why is the build cache stale?\nLatest: And after the deploy?";
        var same = Trajectories.Make("acme", "beta", await Embeddings.GetEmbeddingAsync(query));
        var unrelated = Trajectories.Make("acme", "gamma", await Embeddings.GetEmbeddingAsync("kubernetes pod scheduling quotas"));
        // Same vector as the match, but in another org, so it is expected to be ignored.
        var otherOrg = Trajectories.Make("globex", "beta", same.Embedding!);
        var repository = await Trajectories.StoreAllAsync(dir, same, unrelated, otherOrg);

        var report = await new DuplicateDetector(repository, Embeddings).CheckForDuplicatesAsync(conversation, "acme");

        Assert.True(report.HasDuplicates);
        Assert.Equal(query, report.QuerySummary);
        var match = Assert.Single(report.Matches);
        Assert.Equal((same.Id, "beta", TrajectoryStatus.Completed), (match.TrajectoryId, match.TeamId, match.Status));
        // The stored vector is the embedding of the query itself, hence a similarity of 1.
        Assert.Equal(1f, match.Similarity, 4);
    }

    [Fact]
    public async Task CheckForActiveOverlapsAsync_KeepsActiveMatchesAtOrAboveTheThreshold()
    {
        using var dir = new TempFolder();
        // 1/√2 ≈ 0.7071 is the cosine of [1, 0] and [1, 1]. The [1, 1.01] case falls just below
        // it, so the threshold is inclusive.
        var threshold = 1f / MathF.Sqrt(2f);
        var current = Trajectories.Make("acme", "alpha", [1, 0], TrajectoryStatus.Active, "coding", "infrastructure");
        var atThreshold = Trajectories.Make("acme", "beta", [1, 1], TrajectoryStatus.Active, "Coding");
        // Same team, cosine ≈ 0.995. It is kept but flagged as not cross-team, and it comes before
        // the 0.707 match because hits are ordered by similarity.
        var sameTeam = Trajectories.Make("acme", "alpha", [1, 0.1f], TrajectoryStatus.Active);
        // A completed trajectory is never an active overlap, even at cosine 1.
        var completed = Trajectories.Make("acme", "beta", [1, 0], TrajectoryStatus.Completed);
        var below = Trajectories.Make("acme", "beta", [1, 1.01f], TrajectoryStatus.Active);
        var otherOrg = Trajectories.Make("globex", "beta", [1, 0], TrajectoryStatus.Active);
        var repository = await Trajectories.StoreAllAsync(dir, current, atThreshold, sameTeam, completed, below, otherOrg);

        var overlaps = await new DuplicateDetector(repository, Embeddings, threshold).CheckForActiveOverlapsAsync(current, "acme");

        Assert.Equal([sameTeam.Id, atThreshold.Id], overlaps.Select(o => o.OtherTrajectoryId));
        Assert.Equal([false, true], overlaps.Select(o => o.IsCrossTeam));
        // "Coding" on the other trajectory matches the current "coding", and the test expects
        // "coding" in the result.
        Assert.Equal(["coding"], overlaps[1].SharedTopics);
        Assert.Equal("beta", overlaps[1].OtherTeamId);
    }

    [Fact]
    public async Task CheckForHistoricAnswersAsync_ReturnsOnlySimilarCompletedTrajectories()
    {
        using var dir = new TempFolder();
        var current = Trajectories.Make("acme", "alpha", [1, 0], TrajectoryStatus.Active, "coding");
        var crossTeam = Trajectories.Make("acme", "beta", [1, 0.1f], TrajectoryStatus.Completed, "coding");
        crossTeam.KeyInsights = ["clear the cache"];
        // Cosine with [1, 0.05] ≈ 0.9988, above crossTeam's ≈ 0.995, so this one is listed first.
        var sameTeam = Trajectories.Make("acme", "alpha", [1, 0.05f], TrajectoryStatus.Completed);
        var active = Trajectories.Make("acme", "beta", [1, 0], TrajectoryStatus.Active);
        // far is orthogonal (cosine 0) and active is not completed; both are expected to be left
        // out.
        var far = Trajectories.Make("acme", "gamma", [0, 1], TrajectoryStatus.Completed);
        var otherOrg = Trajectories.Make("globex", "beta", [1, 0], TrajectoryStatus.Completed);
        var repository = await Trajectories.StoreAllAsync(dir, current, crossTeam, sameTeam, active, far, otherOrg);

        var answers = await new DuplicateDetector(repository, Embeddings).CheckForHistoricAnswersAsync(current, "acme");

        Assert.Equal([sameTeam.Id, crossTeam.Id], answers.Select(a => a.AnswerTrajectoryId));
        Assert.Equal([false, true], answers.Select(a => a.IsCrossTeam));
        Assert.Equal(["clear the cache"], answers[1].AnswerKeyInsights);
        Assert.Equal(["coding"], answers[1].SharedTopics);
    }

    [Fact]
    public async Task FindReusableAnswersAsync_ReturnsCompletedAnswersOfOtherTeams()
    {
        using var dir = new TempFolder();
        const string question = "How do we clear the stale build cache?";
        var embedding = await Embeddings.GetEmbeddingAsync(question);
        // The local Make sets the turn count, and the vector defaults to the question's embedding.
        CompressedTrajectory Make(string org, string team, TrajectoryStatus status, int turns, float[]? vector = null)
        {
            var t = Trajectories.Make(org, team, vector ?? embedding, status);
            t.TurnCount = turns;
            return t;
        }
        var beta = Make("acme", "beta", TrajectoryStatus.Completed, 4);
        // Gamma's answer is less similar, so only beta's turns count as saved.
        var gamma = Make("acme", "gamma", TrajectoryStatus.Completed, 6, await Embeddings.GetEmbeddingAsync(question + " today"));
        // Left out: the Active beta trajectory, the excluded team alpha, the globex one, and
        // delta's unrelated text.
        var repository = await Trajectories.StoreAllAsync(dir, beta, gamma,
            Make("acme", "beta", TrajectoryStatus.Active, 9),
            Make("acme", "alpha", TrajectoryStatus.Completed, 9),
            Make("globex", "beta", TrajectoryStatus.Completed, 9),
            Make("acme", "delta", TrajectoryStatus.Completed, 9, await Embeddings.GetEmbeddingAsync("kubernetes pod scheduling quotas")));

        var report = await new AnswerReuseService(repository, Embeddings).FindReusableAnswersAsync(question, "acme", excludeTeamId: "alpha");

        Assert.True(report.HasReusableAnswers);
        Assert.Equal(new[] { beta.Id, gamma.Id }.Order(), report.Answers.Select(a => a.TrajectoryId).Order());
        Assert.Equal(4, report.EstimatedTurnsSaved);
        // beta and gamma are the two distinct teams with answers.
        Assert.Equal(2, report.UniqueTeamsWithAnswers);
    }

    [Fact]
    public async Task FindFrequentQuestionsAsync_GroupsSimilarCompletedTrajectories()
    {
        using var dir = new TempFolder();
        // The local Make sets the turn count and the tags.
        CompressedTrajectory Make(string team, float[] vector, int turns, TrajectoryStatus status = TrajectoryStatus.Completed, params string[] tags)
        {
            var t = Trajectories.Make("acme", team, vector, status);
            (t.TurnCount, t.Tags) = (turns, [.. tags]);
            return t;
        }
        // With 7 turns this is the longest trajectory, and the test expects it as the
        // representative.
        var longest = Make("gamma", [1, 0.1f], 7, tags: ["x", "y"]);
        // The three completed beta and gamma vectors lie close to [1, 0] (cosine 0.98 at worst)
        // and form one group. The orthogonal alpha vector and the Active alpha trajectory stay
        // out.
        var repository = await Trajectories.StoreAllAsync(dir,
            Make("beta", [1, 0], 3, tags: "x"), longest, Make("beta", [1, 0.2f], 2),
            Make("alpha", [0, 1], 5), Make("alpha", [1, 0], 5, TrajectoryStatus.Active));

        var frequent = Assert.Single(await new AnswerReuseService(repository, Embeddings).FindFrequentQuestionsAsync("acme"));

        Assert.Equal(3, frequent.Occurrences);
        Assert.Equal(longest.Id, frequent.RepresentativeTrajectoryId);
        Assert.Equal(["beta", "gamma"], frequent.TeamsInvolved.Order());
        // 3 + 7 + 2 turns = 12.
        Assert.Equal(12, frequent.TotalTurnsSpent);
        // The tags from all three members, combined: x and y.
        Assert.Equal(["x", "y"], frequent.Tags.Order());
    }
}
