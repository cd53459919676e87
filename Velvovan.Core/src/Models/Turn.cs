namespace Velvovan.Core.Models;

/// <summary>
/// A single turn in a conversation — the atomic unit of reasoning navigation.
/// </summary>
public class Turn
{
    /// <summary>
    /// Zero-based position within Conversation.Turns when set by AddTurn.
    /// </summary>
    public int Index { get; set; }
    public TurnRole Role { get; set; }
    public string Content { get; set; } = string.Empty;
    public DateTimeOffset Timestamp { get; set; }

    /// <summary>
    /// What domain this turn is about.
    /// </summary>
    public string? Topic { get; set; }

    /// <summary>
    /// The intent of this turn — what direction is the conversation moving?
    /// </summary>
    public TurnIntent Intent { get; set; }

    /// <summary>
    /// Signal that this turn represents a level of expertise.
    /// 0.0 = beginner question, 1.0 = expert statement.
    /// </summary>
    public float ExpertiseSignal { get; set; }

    /// <summary>
    /// Whether this turn caused a topic shift.
    /// </summary>
    public bool IsTopicShift { get; set; }

    /// <summary>
    /// Topic this turn shifted away from, if any.
    /// </summary>
    public string? TopicShiftFrom { get; set; }
}
