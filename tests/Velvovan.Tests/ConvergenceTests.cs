/*
 * Checks that ConvergenceDetector pairs trajectories of different teams in one org whose entry
 * zones differ while their destination zones match. Also covers how each pair is classified by
 * status and zone similarities, and the fall back to topic overlap when a zone embedding is
 * missing. Each test stores its trajectories in a temporary folder and reads them back through the
 * repository.
 */
using Velvovan.Convergence;
using Velvovan.Core.Models;
using Velvovan.Core.Services;

namespace Velvovan.Tests;

public class ConvergenceTests
{
    /// <summary>
    /// The zone embeddings are set after construction, and the overall embedding defaults to [1, 0,
    /// 0].
    /// </summary>
    private static CompressedTrajectory Make(string org, string team, float[]? entry, float[]? destination,
        TrajectoryStatus status = TrajectoryStatus.Completed, float[]? overall = null, params string[] topics)
    {
        var t = Trajectories.Make(org, team, overall ?? [1, 0, 0], status, topics);
        (t.EntryEmbedding, t.DestinationEmbedding) = (entry, destination);
        return t;
    }

    private static async Task<ConvergenceDetector> Detector(TempFolder dir, params CompressedTrajectory[] trajectories)
        => new(await Trajectories.StoreAllAsync(dir, trajectories), new FakeEmbeddingService());

    [Fact]
    public async Task Detect_FindsCrossTeamPairsThatStartApartAndEndTogether()
    {
        using var dir = new TempFolder();
        // a and b have orthogonal entries (cosine 0) and identical destinations (cosine 1).
        var a = Make("acme", "alpha", [1, 0, 0], [0, 0, 1]);
        var b = Make("acme", "beta", [0, 1, 0], [0, 0, 1], overall: [0.9f, 0.1f, 0]);
        // Same team as a: skipped. Same entry as b: too similar to count as convergence.
        var c = Make("acme", "alpha", [0, 1, 0], [0, 0, 1]);
        // A different org, so it is neither scanned nor paired; three acme trajectories are
        // scanned.
        var otherOrg = Make("globex", "gamma", [0, 1, 0], [0, 0, 1]);
        var detector = await Detector(dir, a, b, c, otherOrg);

        var report = await detector.DetectConvergenceAsync("acme");
        var single = await detector.CheckTrajectoryConvergenceAsync(b, "acme");

        Assert.Equal(3, report.TotalTrajectoriesScanned);
        var pair = Assert.Single(report.Convergences);
        Assert.Equal(new[] { a.Id, b.Id }.Order(), new[] { pair.TrajectoryA.TrajectoryId, pair.TrajectoryB.TrajectoryId }.Order());
        Assert.Equal(ConvergenceType.HiddenConvergence, pair.ConvergenceType);
        Assert.Equal((1f, 0f), (pair.DestinationSimilarity, pair.EntrySimilarity));
        // The asymmetry margin here equals destination 1 minus entry 0.
        Assert.Equal(1f, pair.AsymmetryMargin);
        var alert = Assert.Single(single);
        // In a single-trajectory check, the trajectory being checked is always TrajectoryA.
        Assert.Equal((b.Id, a.Id), (alert.TrajectoryA.TrajectoryId, alert.TrajectoryB.TrajectoryId));
        Assert.Equal(("beta", "alpha"), (alert.TrajectoryA.TeamId, alert.TrajectoryB.TeamId));
    }

    [Fact]
    public async Task Classify_AppliesTheTypeRulesInOrder()
    {
        using var dir = new TempFolder();
        // Cosine with [1, 0] is 0.78. The destinations [0.9, 0.4359] and [0.82, 0.5724] give 0.9
        // and 0.82.
        float[] entryClose = [0.78f, 0.6258f];
        // Each case has its own org, so only its own pair is compared. Active wins even at entry
        // 0. At entry 0.78, destination 0.9 gives ReinventingWheel and 0.82 gives RelatedWork.
        // Archived gives RelatedWork at the same numbers.
        var cases = new (string Org, TrajectoryStatus Status, float[] Entry, float[] Destination, ConvergenceType Expected)[]
        {
            ("collide", TrajectoryStatus.Active, [0, 1], [1, 0], ConvergenceType.ActiveCollision),
            ("wheel", TrajectoryStatus.Completed, entryClose, [0.9f, 0.4359f], ConvergenceType.ReinventingWheel),
            ("related", TrajectoryStatus.Completed, entryClose, [0.82f, 0.5724f], ConvergenceType.RelatedWork),
            ("archived", TrajectoryStatus.Archived, entryClose, [0.9f, 0.4359f], ConvergenceType.RelatedWork),
        };
        var pairs = cases.Select(c => (
            Current: Make(c.Org, "alpha", [1, 0], [1, 0], c.Status, [1, 0]),
            Other: Make(c.Org, "beta", c.Entry, c.Destination, c.Status, [1, 0]))).ToList();
        var detector = await Detector(dir, pairs.SelectMany(p => new[] { p.Current, p.Other }).ToArray());

        for (int i = 0; i < cases.Length; i++)
        {
            var found = Assert.Single(await detector.CheckTrajectoryConvergenceAsync(pairs[i].Current, cases[i].Org));
            Assert.Equal(cases[i].Expected, found.ConvergenceType);
        }
    }

    [Fact]
    public async Task Evaluate_FallsBackToTopicsWhenAnyZoneEmbeddingIsMissing()
    {
        using var dir = new TempFolder();
        // b has no zone embeddings. Its overall cosine with a is 1×0.9 + 0×0.43589 = 0.9.
        var a = Make("acme", "alpha", [1, 0], [1, 0], overall: [1, 0], topics: ["x", "y", "z"]);
        var b = Make("acme", "beta", null, null, overall: [0.9f, 0.43589f], topics: ["w", "y", "z"]);
        var detector = await Detector(dir, a, b);

        var pair = Assert.Single(await detector.CheckTrajectoryConvergenceAsync(a, "acme"));

        // Destination: overall 0.9 × 0.7 + (Jaccard 2/4 × 0.5 + same destination 0.5) × 0.3.
        Assert.Equal(0.855f, pair.DestinationSimilarity, 3);
        // Entry: {x, y} against {w, y}, one shared over the larger set.
        Assert.Equal(0.5f, pair.EntrySimilarity, 3);
        Assert.Equal(0.9f, pair.OverallSimilarity, 3);
        Assert.Equal(["y", "z"], pair.SharedTopics);
    }
}
