namespace Velvovan.Core.Licensing;

/// <summary>
/// License details issued to a single developer.
/// </summary>
public sealed record LicensePayload(
    int Version,
    string LicenseKey,
    string Tier,
    string IssuedTo,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    int MaxDevelopers,
    string MachineFingerprint
);
