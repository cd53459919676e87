/*
 * Enumerates the four status values a trajectory can take.
 */
namespace Velvovan.Core.Models;

public enum TrajectoryStatus
{
    Active,
    Completed,
    Archived,
    Abandoned
}
