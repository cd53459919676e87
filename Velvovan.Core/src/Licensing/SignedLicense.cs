namespace Velvovan.Core.Licensing;

/// <summary>
/// Signed license: a payload plus its base64 ECDSA signature.
///
/// The payload is canonically serialized (camelCase, no indentation)
/// before being passed to ECDsa.SignData / VerifyData with
/// HashAlgorithmName.SHA256.
/// </summary>
public sealed record SignedLicense(LicensePayload Payload, string Signature);
