/*
 * Names the four kinds of convergence found between two trajectories.
 */
namespace Velvovan.Convergence;

public enum ConvergenceType { ActiveCollision, ReinventingWheel, HiddenConvergence, RelatedWork }
