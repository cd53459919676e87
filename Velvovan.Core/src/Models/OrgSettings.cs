namespace Velvovan.Core.Models;

/// <summary>
/// Loaded and saved as a whole by OrgSettingsStore; every section starts non-null with defaults.
/// </summary>
public class OrgSettings
{
    public string OrgId { get; set; } = string.Empty;
    public string OrgDisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Which work item platform to create tickets on.
    /// </summary>
    public WorkItemPlatform WorkItemPlatform { get; set; }

    public WorkItemConfig WorkItemConfig { get; set; } = new();
    public EmbeddingConfig Embedding { get; set; } = new();
    public DetectionConfig Detection { get; set; } = new();

    /// <summary>
    /// Team configurations.
    /// </summary>
    public List<TeamConfig> Teams { get; set; } = [];

    /// <summary>
    /// Overwritten with the current UTC time on every save.
    /// </summary>
    public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Used by BuildWorkItemUrl; an empty BaseUrl turns off all link building.
/// </summary>
public class WorkItemConfig
{
    /// <summary>BaseUrl for the platform: org URL (ADO), workspace URL (Jira), owner URL (GitHub).</summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Project scoping:
    /// ADO: project name within the org. Jira: project key (e.g. "PROJ"). GitHub: repo name.
    /// </summary>
    public string ProjectKey { get; set; } = string.Empty;

    /// <summary>
    /// API token. ADO: PAT. Jira: "base64(email:api_token)" for Basic auth. GitHub: PAT or fine-grained token.
    /// </summary>
    public string ApiToken { get; set; } = string.Empty;

    /// <summary>
    /// Work item type or issue type to create.
    /// ADO: "Task", "Bug", "User Story". Jira: "Bug", "Task", "Story", "Epic".
    /// </summary>
    public string DefaultWorkItemType { get; set; } = "Task";

    /// <summary>
    /// When true, a real work item is created on the configured provider.
    /// When false (default), no external call is made.
    /// </summary>
    public bool AutoCreateWorkItems { get; set; } = false;
}

public class EmbeddingConfig
{
    /// <summary>
    /// Embedding mode, e.g. "local", "azure" or "ollama".
    /// </summary>
    public string Mode { get; set; } = "local";

    /// <summary>
    /// Azure embedding endpoint URL. Used when Mode is "azure".
    /// </summary>
    public string AzureEndpoint { get; set; } = string.Empty;

    /// <summary>
    /// Azure embedding deployment name.
    /// </summary>
    public string AzureDeployment { get; set; } = "text-embedding-3-small";

    /// <summary>
    /// Ollama endpoint. Used when Mode is "ollama".
    /// </summary>
    public string OllamaEndpoint { get; set; } = "http://localhost:11434";

    /// <summary>
    /// Ollama embedding model. Used when Mode is "ollama".
    /// </summary>
    public string OllamaModel { get; set; } = "nomic-embed-text";
}

public class DetectionConfig
{
    /// <summary>
    /// How often to check for duplicates/convergence (seconds).
    /// </summary>
    public int CheckIntervalSeconds { get; set; } = 60;

    /// <summary>
    /// Similarity threshold (0.0–1.0) for deduplication.
    /// Trajectories above this are considered duplicates.
    /// </summary>
    public double DuplicateThreshold { get; set; } = 0.8;

    /// <summary>
    /// Similarity threshold (0.0–1.0) for convergence.
    /// </summary>
    public double ConvergenceThreshold { get; set; } = 0.85;

    /// <summary>
    /// Similarity threshold (0.0–1.0) for suggesting reuse.
    /// </summary>
    public double ReuseThreshold { get; set; } = 0.8;
}

public class TeamConfig
{
    public string TeamId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Null when the team has no area path set.
    /// </summary>
    public string? WorkItemAreaPath { get; set; }
}
