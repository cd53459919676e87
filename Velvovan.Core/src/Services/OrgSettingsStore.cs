/*
 * Keeps one OrgSettings object as indented camel-case JSON in "org-settings.json" under the given
 * data folder, and builds work-item links from such settings. LoadAsync falls back to a fresh
 * default OrgSettings when the file is absent or holds JSON null. SaveAsync stamps LastModifiedUtc
 * before writing, so the saved value is the time of the save. BuildWorkItemUrl does not touch the
 * file and works on whatever settings object it is given.
 */
using System.Text.Json;
using Velvovan.Core.Models;

namespace Velvovan.Core.Services;

public class OrgSettingsStore
{
    private readonly string _settingsPath;

    public OrgSettingsStore(string dataPath)
    {
        _settingsPath = Path.Combine(dataPath, "org-settings.json");
    }

    public async Task<OrgSettings> LoadAsync()
    {
        // A missing file is not an error: the caller gets defaults such as "local" embedding mode,
        // "Task" work items and automatic creation turned off.
        if (!File.Exists(_settingsPath))
            return new OrgSettings();

        var json = await File.ReadAllTextAsync(_settingsPath);
        // A file whose content is the JSON literal null deserializes to null, which also falls
        // back to defaults.
        return JsonSerializer.Deserialize<OrgSettings>(json, JsonOptions) ?? new OrgSettings();
    }

    public async Task SaveAsync(OrgSettings settings)
    {
        settings.LastModifiedUtc = DateTime.UtcNow;
        // The constructor does not create the data folder, so the first save creates it here
        // before writing.
        var dir = Path.GetDirectoryName(_settingsPath);
        if (dir != null && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(settings, JsonOptions);
        await File.WriteAllTextAsync(_settingsPath, json);
    }

    /// <summary>
    /// Returns a URL for the configured work item platform.
    /// </summary>
    public string BuildWorkItemUrl(OrgSettings settings, string? workItemId = null)
    {
        // Without a base URL every platform yields an empty string, so callers can treat an empty
        // result as "no link".
        if (string.IsNullOrEmpty(settings.WorkItemConfig.BaseUrl))
            return string.Empty;

        return settings.WorkItemPlatform switch
        {
            WorkItemPlatform.AzureDevOps =>
                workItemId != null
                    ? $"{settings.WorkItemConfig.BaseUrl.TrimEnd('/')}/{settings.WorkItemConfig.ProjectKey}/_workitems/edit/{workItemId}"
                    : $"{settings.WorkItemConfig.BaseUrl.TrimEnd('/')}/{settings.WorkItemConfig.ProjectKey}/_workitems",
            WorkItemPlatform.Jira =>
                workItemId != null
                    ? $"{settings.WorkItemConfig.BaseUrl.TrimEnd('/')}/browse/{workItemId}"
                    : $"{settings.WorkItemConfig.BaseUrl.TrimEnd('/')}/jira/software/projects/{settings.WorkItemConfig.ProjectKey}/board",
            WorkItemPlatform.GitHubIssues =>
                workItemId != null
                    ? $"{settings.WorkItemConfig.BaseUrl.TrimEnd('/')}/{settings.WorkItemConfig.ProjectKey}/issues/{workItemId}"
                    : $"{settings.WorkItemConfig.BaseUrl.TrimEnd('/')}/{settings.WorkItemConfig.ProjectKey}/issues",
            _ => string.Empty
        };
    }

    /// <summary>
    /// No JsonStringEnumConverter is set here, so WorkItemPlatform is written as its numeric value.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
