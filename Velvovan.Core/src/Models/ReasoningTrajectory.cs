namespace Velvovan.Core.Models;

/// <summary>
/// A prediction of where a conversation is likely heading,
/// based on comparison against known trajectories.
/// </summary>
public class TrajectoryPrediction
{
    /// <summary>
    /// Predicted topic transitions with probability estimates.
    /// </summary>
    public List<PredictedTopic> PredictedNextTopics { get; set; } = [];

    /// <summary>
    /// Confidence in the prediction (0.0–1.0).
    /// </summary>
    public float Confidence { get; set; }

    /// <summary>
    /// Similar trajectories that inform the prediction.
    /// </summary>
    public List<TrajectoryMatch> SimilarTrajectories { get; set; } = [];

    /// <summary>
    /// Content suggested for preloading.
    /// </summary>
    public List<string> SuggestedPreload { get; set; } = [];
}

/// <summary>
/// A Probability near 1.0 means the topic is more likely; EstimatedTurnsAway counts turns from the
/// current one.
/// </summary>
public class PredictedTopic
{
    public string Topic { get; set; } = string.Empty;
    public float Probability { get; set; }
    public int EstimatedTurnsAway { get; set; }
}

public class TrajectoryMatch
{
    public string TrajectoryId { get; set; } = string.Empty;
    /// <summary>
    /// Higher means more alike; the value is compared against the DetectionConfig thresholds.
    /// </summary>
    public float Similarity { get; set; }
    public string ReasoningPath { get; set; } = string.Empty;
    public string? DestinationTopic { get; set; }
}
