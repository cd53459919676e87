using Velvovan.Core.Models;

namespace Velvovan.Core.Services;

/// <summary>
/// LLM-based turn-by-turn analysis result.
/// </summary>
public class LlmTurnAnalysis
{
    /// <summary>
    /// Specific topic label for the turn (e.g. "react-hooks", "database-indexing").
    /// </summary>
    public string? Topic { get; set; }

    /// <summary>
    /// Semantic intent category.
    /// </summary>
    public TurnIntent Intent { get; set; }

    /// <summary>
    /// Expertise signal (0.0 = beginner, 1.0 = expert).
    /// </summary>
    public float ExpertiseSignal { get; set; }
}
