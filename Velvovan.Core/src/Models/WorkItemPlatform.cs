/*
 * Work-item platforms a record can point to, including none.
 */
namespace Velvovan.Core.Models;

public enum WorkItemPlatform
{
    None,
    AzureDevOps,
    Jira,
    GitHubIssues
}
