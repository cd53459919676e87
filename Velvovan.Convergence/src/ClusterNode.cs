namespace Velvovan.Convergence;

/// <summary>
/// Categories for how two conversations or efforts relate.
/// </summary>
public enum ConvergenceType { ActiveCollision, ReinventingWheel, HiddenConvergence, RelatedWork }
/// <summary>
/// Kinds of link between nodes in a cluster.
/// </summary>
public enum ClusterEdgeKind
{
    Convergence,
    ActiveDuplicate,
    HistoricAnswer
}
