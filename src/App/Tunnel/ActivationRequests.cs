namespace App.Tunnel;

/// <summary>
/// Body of the activation request. The device public key and the signature are the pair that
/// DeviceIdentity.SignData2 gives for the signed payload.
/// </summary>
internal sealed record DeviceRegistration<TKey, TCode, TDevice, TPlatform, TPublicKey, TTimestamp, TNonce, TSignature, TVersion, TDeviceName, TChannel, TBuild>(
    TKey LicenseKey,
    TCode ActivationCode,
    TDevice DeviceId,
    TPlatform Platform,
    TPublicKey DevicePublicKey,
    TTimestamp Timestamp,
    TNonce Nonce,
    TSignature Signature,
    TVersion ClientVersion,
    TDeviceName DeviceName,
    TChannel Channel,
    TBuild BuildNumber);

/// <summary>
/// Body of the validation request; Commit 0 asks the server to check the key without binding it.
/// </summary>
internal sealed record ActivationRequest<TKey, TDevice, TPlatform, TPublicKey, TTimestamp, TNonce, TSignature, TVersion, TCommit>(
    TKey LicenseKey,
    TDevice DeviceId,
    TPlatform Platform,
    TPublicKey DevicePublicKey,
    TTimestamp Timestamp,
    TNonce Nonce,
    TSignature Signature,
    TVersion ClientVersion,
    TCommit Commit);
