/*
 * Covers persistence of org settings, work-item URL building for each platform, and license
 * signing. Settings are saved as JSON into a directory that does not exist yet, then read back.
 * URL cases are table-driven. License tests sign a payload bound to this machine's fingerprint,
 * round-trip it through storage, and verify it against matching, foreign and malformed keys and
 * signatures.
 */
using Velvovan.Core.Licensing;
using Velvovan.Core.Models;
using Velvovan.Core.Services;

namespace Velvovan.Tests;

public class SettingsAndLicenceTests
{
    [Fact]
    public async Task OrgSettingsStore_LoadsDefaultsWhenMissingAndRoundTripsASave()
    {
        using var dir = new TempFolder();
        // The "nested" subfolder does not exist yet. The file read in the last assertion shows
        // that saving creates it.
        var store = new OrgSettingsStore(Path.Combine(dir.Path, "nested"));
        // With no file present, loading yields defaults, such as a 0.85 convergence threshold.
        Assert.Equal(0.85, (await store.LoadAsync()).Detection.ConvergenceThreshold);

        var settings = new OrgSettings { OrgId = "acme", WorkItemPlatform = WorkItemPlatform.Jira };
        settings.Embedding.Mode = "ollama";
        settings.Teams.Add(new TeamConfig { TeamId = "alpha" });
        await store.SaveAsync(settings);

        var loaded = await store.LoadAsync();
        Assert.Equal("acme", loaded.OrgId);
        Assert.Equal(WorkItemPlatform.Jira, loaded.WorkItemPlatform);
        Assert.Equal("ollama", loaded.Embedding.Mode);
        Assert.Equal("alpha", loaded.Teams.Single().TeamId);
        // Property names are written in camelCase, so the raw file contains "orgId".
        Assert.Contains("\"orgId\"", await File.ReadAllTextAsync(Path.Combine(dir.Path, "nested", "org-settings.json")));
    }

    [Theory]
    [InlineData(WorkItemPlatform.AzureDevOps, "https://dev.azure.com/acme/", "5", "https://dev.azure.com/acme/velv/_workitems/edit/5")]
    [InlineData(WorkItemPlatform.AzureDevOps, "https://dev.azure.com/acme", null, "https://dev.azure.com/acme/velv/_workitems")]
    [InlineData(WorkItemPlatform.Jira, "https://acme.atlassian.net", "VELV-5", "https://acme.atlassian.net/browse/VELV-5")]
    [InlineData(WorkItemPlatform.Jira, "https://acme.atlassian.net", null, "https://acme.atlassian.net/jira/software/projects/velv/board")]
    [InlineData(WorkItemPlatform.GitHubIssues, "https://github.com/acme", "5", "https://github.com/acme/velv/issues/5")]
    [InlineData(WorkItemPlatform.GitHubIssues, "https://github.com/acme/", null, "https://github.com/acme/velv/issues")]
    [InlineData(WorkItemPlatform.GitHubIssues, "", "5", "")]
    [InlineData(WorkItemPlatform.None, "https://example.com", "5", "")]
    public void BuildWorkItemUrl_FollowsEachPlatformsLayout(WorkItemPlatform platform, string baseUrl, string? id, string expected)
    {
        var settings = new OrgSettings
        {
            WorkItemPlatform = platform,
            WorkItemConfig = new WorkItemConfig { BaseUrl = baseUrl, ProjectKey = "velv" },
        };

        // The store's folder plays no part in URL building, so the system temp path serves.
        Assert.Equal(expected, new OrgSettingsStore(Path.GetTempPath()).BuildWorkItemUrl(settings, id));
    }

    /// <summary>
    /// Only the tier can vary, so the tamper test changes exactly one signed field. The fingerprint
    /// is this machine's, which ties the payload to the test host.
    /// </summary>
    private static LicensePayload Payload(string tier = "team") => new(
        1, "KEY-1", tier, "dev@acme.test", DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddYears(1),
        5, LicenseSigner.ComputeMachineFingerprint());

    [Fact]
    public void LicenseSigner_SignsVerifiesAndRoundTripsStorage()
    {
        var (publicKey, privateKey) = LicenseSigner.GenerateKeypair();

        var signed = LicenseSigner.Sign(Payload(), privateKey);
        var restored = LicenseSigner.DeserializeFromStorage(LicenseSigner.SerializeForStorage(signed));

        // Record equality after serialize and deserialize shows that storage loses no field,
        // signature included.
        Assert.Equal(signed, restored);
        Assert.True(LicenseSigner.Verify(restored, publicKey));
        // The fingerprint is exactly 32 uppercase hex characters, and recomputing it gives the
        // same value.
        Assert.Matches("^[0-9A-F]{32}$", restored.Payload.MachineFingerprint);
        Assert.Equal(LicenseSigner.ComputeMachineFingerprint(), restored.Payload.MachineFingerprint);
    }

    [Fact]
    public void LicenseSigner_RejectsTamperedPayloadOtherKeyAndBlankKey()
    {
        var (publicKey, privateKey) = LicenseSigner.GenerateKeypair();
        var signed = LicenseSigner.Sign(Payload(), privateKey);

        // Changing just the tier after signing must invalidate the signature.
        Assert.False(LicenseSigner.Verify(signed with { Payload = Payload("enterprise") }, publicKey));
        Assert.False(LicenseSigner.Verify(signed, LicenseSigner.GenerateKeypair().publicKeyBase64));
        // A blank public key or a non-base64 signature must make Verify return false, not throw.
        Assert.False(LicenseSigner.Verify(signed, " "));
        Assert.False(LicenseSigner.Verify(signed with { Signature = "not base64" }, publicKey));
    }
}
