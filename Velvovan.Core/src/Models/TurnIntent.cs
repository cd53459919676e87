namespace Velvovan.Core.Models;

/// <summary>
/// PivotDeep and PivotBroad are never assigned by the keyword classifier.
/// </summary>
public enum TurnIntent
{
    TaskRequest,     // Build/do something
    Question,        // Seeking answer
    Exploration,     // Open-ended, going wide
    Clarification,   // Asking for explanation
    Correction,      // "No, I meant..."
    Meta,            // "How you work", "your limits"
    Acknowledgment,  // "Got it", "ok"
    FollowUp,        // Within-conversation continuation
    PivotDeep,       // Topic changes downward (specific)
    PivotBroad       // Topic changes upward (general)
}
