namespace Velvovan.Core.Models;

/// <summary>
/// Org scope (organization, team, user, project) that conversations and trajectories belong to.
/// </summary>
public class OrganizationContext
{
    /// <summary>
    /// Shared value marking a scope that belongs to no real organisation.
    /// </summary>
    public const string LocalSentinel = "local";

    public string OrgId { get; set; } = string.Empty;
    public string TeamId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string? ProjectId { get; set; }
    /// <summary>
    /// Filled with the machine name only for the local scope.
    /// </summary>
    public string? MachineId { get; set; }

    /// <summary>
    /// Creates the local sentinel scope on the current machine.
    /// </summary>
    public static OrganizationContext CreateLocal() => new()
    {
        OrgId = LocalSentinel,
        TeamId = LocalSentinel,
        UserId = LocalSentinel,
        MachineId = Environment.MachineName
    };

    /// <summary>
    /// ProjectId and MachineId are ignored, so any local scope matches on any machine.
    /// </summary>
    public bool IsLocalSentinel =>
        OrgId == LocalSentinel && TeamId == LocalSentinel && UserId == LocalSentinel;
}
