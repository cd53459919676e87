/*
 * Merges trajectories into groups by treating each supplied pair result as an edge and joining its
 * endpoints with a union-find keyed by trajectory Id. Convergence pairs, active overlaps and
 * historic answers are all folded in the same way, and each keeps its kind and similarity on a
 * ClusterEdge. Only trajectories touched by at least one edge are grouped, and groups below
 * minClusterSize are dropped. Each remaining group is summarized with its members in creation
 * order, its internal edges, its teams, its most common destination and its average edge
 * similarity.
 */
using Velvovan.Core.Models;

namespace Velvovan.Convergence;

/// <summary>
/// Groups the output of <see cref="ConvergenceDetector"/> and
/// <see cref="DuplicateDetector"/> (active overlaps, historic answers) into connected clusters so a
/// streak of related sessions shows up as one group rather than
/// a quadratic sweep of pairs.
/// </summary>
public static class ConvergenceClusterer
{
    /// <summary>
    /// Build clusters from trajectories plus any pair results the
    /// caller wants to fold in. Clusters are ordered by member count,
    /// largest first, then by average edge similarity.
    /// </summary>
    public static List<ConvergenceCluster> Cluster(
        IReadOnlyList<CompressedTrajectory> trajectories,
        IEnumerable<ConvergencePair>? convergences = null,
        IEnumerable<(string LiveId, ActiveOverlap Overlap)>? activeOverlaps = null,
        IEnumerable<(string QuestionId, HistoricAnswer Answer)>? historicAnswers = null,
        int minClusterSize = 3)
    {
        // ToDictionary throws on duplicate keys, so the trajectory list must hold unique Ids.
        var byId = trajectories.ToDictionary(t => t.Id, StringComparer.Ordinal);
        var parent = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var t in trajectories) parent[t.Id] = t.Id;

        string Find(string x)
        {
            // Uses path halving: each step repoints a node at its grandparent, which shortens
            // later lookups on the same chain.
            while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
            return x;
        }
        void Union(string a, string b)
        {
            // An edge naming an Id outside the trajectory list merges nothing, but it is still
            // recorded below, and it still marks its known endpoint as connected in the membership
            // scan.
            if (!parent.ContainsKey(a) || !parent.ContainsKey(b)) return;
            var ra = Find(a); var rb = Find(b);
            // There is no union by rank; which root becomes the parent does not change group
            // membership.
            if (ra != rb) parent[ra] = rb;
        }

        var edges = new List<ClusterEdge>();

        if (convergences != null)
        {
            foreach (var c in convergences)
            {
                Union(c.TrajectoryA.TrajectoryId, c.TrajectoryB.TrajectoryId);
                edges.Add(new ClusterEdge(
                    c.TrajectoryA.TrajectoryId,
                    c.TrajectoryB.TrajectoryId,
                    ClusterEdgeKind.Convergence,
                    c.DestinationSimilarity));
            }
        }

        if (activeOverlaps != null)
        {
            foreach (var (liveId, overlap) in activeOverlaps)
            {
                Union(liveId, overlap.OtherTrajectoryId);
                edges.Add(new ClusterEdge(
                    liveId,
                    overlap.OtherTrajectoryId,
                    ClusterEdgeKind.ActiveDuplicate,
                    overlap.Similarity));
            }
        }

        if (historicAnswers != null)
        {
            foreach (var (questionId, answer) in historicAnswers)
            {
                Union(questionId, answer.AnswerTrajectoryId);
                edges.Add(new ClusterEdge(
                    questionId,
                    answer.AnswerTrajectoryId,
                    ClusterEdgeKind.HistoricAnswer,
                    answer.Similarity));
            }
        }

        var membersByRoot = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var id in parent.Keys)
        {
            // Trajectories with no edge at all are left out, so unrelated trajectories never form
            // groups. This check scans the full edge list for every Id.
            if (!edges.Any(e => e.AId == id || e.BId == id)) continue;
            var root = Find(id);
            if (!membersByRoot.TryGetValue(root, out var list))
            {
                list = new List<string>();
                membersByRoot[root] = list;
            }
            list.Add(id);
        }

        var clusters = new List<ConvergenceCluster>();
        foreach (var (_, memberIds) in membersByRoot)
        {
            // With the default 3, a lone pair A–B is dropped, while a chain A–B, B–C forms a group
            // of three.
            if (memberIds.Count < minClusterSize) continue;

            var members = memberIds.Select(id => byId[id])
                .OrderBy(t => t.CreatedAt)
                .ToList();
            var memberIdSet = memberIds.ToHashSet(StringComparer.Ordinal);
            // Keeps only edges whose two endpoints are both in this group. Edges to Ids outside
            // the trajectory list therefore never appear in a cluster.
            var clusterEdges = edges.Where(e =>
                    memberIdSet.Contains(e.AId) && memberIdSet.Contains(e.BId))
                .ToList();

            // Team Ids are compared case-insensitively, and all members without a team collapse
            // into a single "unknown" entry.
            clusters.Add(new ConvergenceCluster
            {
                Members = members,
                Edges = clusterEdges,
                TeamIds = members
                    .Select(m => m.Org?.TeamId ?? "unknown")
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                DominantDestination = PickDominantDestination(members),
                AverageEdgeSimilarity = clusterEdges.Count == 0
                    ? 0f
                    : clusterEdges.Average(e => e.Similarity),
                HasActiveMember = members.Any(m => m.Status == TrajectoryStatus.Active),
                HasCompletedMember = members.Any(m => m.Status == TrajectoryStatus.Completed)
            });
        }

        return clusters
            .OrderByDescending(c => c.Members.Count)
            .ThenByDescending(c => c.AverageEdgeSimilarity)
            .ToList();
    }

    /// <summary>
    /// Returns the most frequent destination, compared case-insensitively, with missing
    /// destinations counted as "unknown". On a tie, the group whose destination appears first in
    /// member order wins, because GroupBy keeps first-appearance order and the sort is stable.
    /// Every member list passed here holds at least one trajectory, so First has a group to return.
    /// </summary>
    private static string PickDominantDestination(List<CompressedTrajectory> members)
    {
        return members
            .Select(m => m.DestinationTopic ?? "unknown")
            .GroupBy(d => d, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .First()
            .Key;
    }
}

public class ConvergenceCluster
{
    public List<CompressedTrajectory> Members { get; set; } = [];
    public List<ClusterEdge> Edges { get; set; } = [];
    public List<string> TeamIds { get; set; } = [];
    public string DominantDestination { get; set; } = string.Empty;
    public float AverageEdgeSimilarity { get; set; }
    public bool HasActiveMember { get; set; }
    public bool HasCompletedMember { get; set; }
}

/// <summary>
/// One pair result between two trajectory Ids. AId and BId keep the order the source supplied, and
/// grouping treats the edge as undirected.
/// </summary>
public record ClusterEdge(
    string AId,
    string BId,
    ClusterEdgeKind Kind,
    float Similarity);
