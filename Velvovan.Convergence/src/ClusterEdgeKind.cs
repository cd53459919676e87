/*
 * Declares the three kinds a cluster edge can have.
 */
namespace Velvovan.Convergence;

public enum ClusterEdgeKind
{
    /// <summary>
    /// Being value zero, Convergence is what default(ClusterEdgeKind) yields.
    /// </summary>
    Convergence,
    ActiveDuplicate,
    HistoricAnswer
}
