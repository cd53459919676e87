namespace Velvovan.Core.Models;

/// <summary>
/// A single conversation session — a journey through reasoning space.
/// </summary>
public class Conversation
{
    /// <summary>
    /// 32 hex digits with no dashes, generated per new instance.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Org scope for this conversation. Set at creation.
    /// All local development uses the "local" sentinel scope (all three IDs = "local").
    /// </summary>
    public OrganizationContext Org { get; set; } = OrganizationContext.CreateLocal();

    /// <summary>
    /// Ensures Org is never null — legacy conversations that lack an org receive the local sentinel.
    /// Call this when deserializing from disk.
    /// </summary>
    public void EnsureLocalOrgIfMissing() => Org ??= OrganizationContext.CreateLocal();
    /// <summary>
    /// Each turn's Index equals its position only while turns are added through AddTurn and never
    /// removed.
    /// </summary>
    public List<Turn> Turns { get; set; } = [];
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public string? EntryTopic { get; set; }

    /// <summary>
    /// Where this conversation came from, or null for generic.
    /// </summary>
    public string? Source { get; set; }

    /// <summary>
    /// Adds a turn with a specific role. The turn is timestamped UTC and given the next
    /// sequential index.
    /// </summary>
    public void AddTurn(TurnRole role, string content)
    {
        // The index is taken from the count before adding, so the first turn gets 0.
        Turns.Add(new Turn
        {
            Index = Turns.Count,
            Role = role,
            Content = content,
            Timestamp = DateTimeOffset.UtcNow
        });
    }
}
