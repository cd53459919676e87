/*
 * Checks that ConvergenceClusterer joins trajectories linked by convergence pairs, active overlaps
 * and historic answers into clusters, and drops and orders those clusters. Also checks that
 * TrajectoryPredictor turns the topics of similar stored trajectories into predicted next topics
 * with probabilities and preload hints. The trajectories are built in memory or stored in a
 * temporary folder, and the embeddings come from FakeEmbeddingService.
 */
using Velvovan.Convergence;
using Velvovan.Core.Models;
using Velvovan.Core.Services;

namespace Velvovan.Tests;

public class ClusteringAndPredictionTests
{
    /// <summary>
    /// Every member is in org "acme" with the same embedding [1, 0]. Creation times are one minute
    /// apart in input order, so index order is also creation order.
    /// </summary>
    private static List<CompressedTrajectory> Members(params (string Team, string Destination, TrajectoryStatus Status)[] specs) =>
        specs.Select((s, i) =>
        {
            var t = Trajectories.Make("acme", s.Team, [1, 0], s.Status, s.Destination);
            t.CreatedAt = DateTimeOffset.UnixEpoch.AddMinutes(i);
            return t;
        }).ToList();

    /// <summary>
    /// Only the two ids and the destination similarity are set; every other field keeps its
    /// default.
    /// </summary>
    private static ConvergencePair Pair(CompressedTrajectory a, CompressedTrajectory b, float similarity) => new()
    {
        TrajectoryA = new ConvergenceInfo { TrajectoryId = a.Id },
        TrajectoryB = new ConvergenceInfo { TrajectoryId = b.Id },
        DestinationSimilarity = similarity,
    };

    [Fact]
    public void Cluster_JoinsConvergencesOverlapsAndHistoricAnswers()
    {
        // The first two differ only in case of team and destination. The test expects a single
        // team "alpha" and destination "cache". The fourth member, gamma, has no edge and is left
        // out of the cluster.
        var t = Members(("alpha", "cache", TrajectoryStatus.Completed), ("Alpha", "Cache", TrajectoryStatus.Active),
            ("beta", "db", TrajectoryStatus.Active), ("gamma", "x", TrajectoryStatus.Completed));

        var clusters = ConvergenceClusterer.Cluster(t,
            [Pair(t[0], t[1], 0.9f)],
            [(t[1].Id, new ActiveOverlap { OtherTrajectoryId = t[2].Id, Similarity = 0.8f })],
            [(t[2].Id, new HistoricAnswer { AnswerTrajectoryId = t[0].Id, Similarity = 0.7f })]);

        var cluster = Assert.Single(clusters);
        Assert.Equal([t[0].Id, t[1].Id, t[2].Id], cluster.Members.Select(m => m.Id));
        Assert.Equal([ClusterEdgeKind.Convergence, ClusterEdgeKind.ActiveDuplicate, ClusterEdgeKind.HistoricAnswer], cluster.Edges.Select(e => e.Kind));
        Assert.Equal(["alpha", "beta"], cluster.TeamIds);
        Assert.Equal("cache", cluster.DominantDestination);
        // Average of the three edges: (0.9 + 0.8 + 0.7) / 3 = 0.8.
        Assert.Equal(0.8f, cluster.AverageEdgeSimilarity, 4);
        Assert.True(cluster.HasActiveMember);
        Assert.True(cluster.HasCompletedMember);
    }

    [Fact]
    public void Cluster_DropsSmallGroupsAndOrdersBySizeThenSimilarity()
    {
        var t = Members(Enumerable.Range(0, 8).Select(i => ("team" + i, "d" + i, TrajectoryStatus.Completed)).ToArray());
        // Three chains: t0–t1–t2 at 0.8, t3–t4–t5 at 0.95, and the pair t6–t7 at 0.99.
        ConvergencePair[] pairs =
        [
            Pair(t[0], t[1], 0.8f), Pair(t[1], t[2], 0.8f),
            Pair(t[3], t[4], 0.95f), Pair(t[4], t[5], 0.95f),
            Pair(t[6], t[7], 0.99f),
        ];

        var byDefault = ConvergenceClusterer.Cluster(t, pairs);
        var withPairs = ConvergenceClusterer.Cluster(t, pairs, minClusterSize: 2);

        // By default the two-member group is dropped. Of the equal-sized groups, the one with
        // higher similarity (t3's) comes first.
        Assert.Equal([t[3].Id, t[0].Id], byDefault.Select(c => c.Members[0].Id));
        // With the minimum set to 2, the pair t6–t7 comes last despite its 0.99, because size
        // ranks before similarity.
        Assert.Equal([t[3].Id, t[0].Id, t[6].Id], withPairs.Select(c => c.Members[0].Id));
        Assert.False(byDefault[0].HasActiveMember);
    }

    [Fact]
    public async Task PredictAsync_PredictsTopicsAfterTheMatchPoint()
    {
        using var dir = new TempFolder();
        var store = new TrajectoryStore(dir.Path);
        var embeddings = new FakeEmbeddingService();
        var predictor = new TrajectoryPredictor(store, embeddings);
        var conversation = Conversations.Make("acme", "alpha", "Why does this code fail to compile?");

        // With nothing stored, the confidence is zero and no topics are predicted.
        var empty = await predictor.PredictAsync(conversation);
        Assert.Equal(0f, empty.Confidence);
        Assert.Empty(empty.PredictedNextTopics);

        // Three completed trajectories, each embedded from its joined topic names and opening with
        // a Question intent.
        foreach (var topics in new[] { new[] { "coding", "infrastructure", "performance" }, ["coding", "infrastructure"], ["architecture"] })
        {
            var t = Trajectories.Make("acme", "beta", await embeddings.GetEmbeddingAsync(string.Join(" ", topics)), TrajectoryStatus.Completed, topics);
            t.IntentSequence = [TurnIntent.Question];
            await store.StoreAsync(t);
        }
        var prediction = await predictor.PredictAsync(conversation);

        Assert.True(prediction.Confidence > 0);
        Assert.Equal(3, prediction.SimilarTrajectories.Count);
        var next = prediction.PredictedNextTopics;
        // "infrastructure" follows "coding" in two of the three sequences, giving probability 2/3
        // and one turn away.
        Assert.Equal(("infrastructure", 2f / 3, 1), (next[0].Topic, next[0].Probability, next[0].EstimatedTurnsAway));
        Assert.Equal(["architecture", "performance"], next.Skip(1).Select(p => p.Topic).Order());
        Assert.All(next.Skip(1), p => Assert.Equal(1f / 3, p.Probability));
        Assert.Equal("Preload context for topic: infrastructure (estimated 1 turns away)", prediction.SuggestedPreload[0]);
        Assert.Equal(3, prediction.SuggestedPreload.Count);
    }
}
