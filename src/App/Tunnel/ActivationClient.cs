/*
 * Talks to the license service for three operations, each built the same way. The trimmed key is
 * length-checked, then a Unix-millisecond timestamp, a 40-character lowercase hex nonce and the
 * device ID are joined with the SHA-256 hex of the key into a payload that
 * DeviceIdentity.SignData2 signs. ApplySignedHeaders puts the same device ID, timestamp, nonce and
 * signature on the request. ActivateAsync and CheckLicenseAsync hand the request to
 * SendRequestAsync, which turns the JSON reply into a PlanStatus, while ValidateAsync reads its
 * own reply into an ActivationResult. Network, timeout and JSON failures come back as failed
 * results carrying a message rather than as exceptions.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Pipes;

namespace App.Tunnel;

/// <summary>
/// HTTP client for the desktop license activation API.
/// </summary>
internal static class ActivationClient
{
    private const string BaseUrl = "https://license-server.example";

    private const string ClientPlatform = "Windows-устройство";

    /// <summary>
    /// One client is shared by every request. Its 15-second timeout surfaces as a
    /// TaskCanceledException, which SendRequestAsync and ValidateAsync catch and turn into a
    /// failure message.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// Activates a desktop license key on this device.
    /// </summary>
    public static async Task<PlanStatus> ActivateAsync(string licenseKey)
    {
        // Trimming comes before the length check, so a key padded with spaces still passes if its
        // core is 5 to 64 characters. The key must not be null, since Trim is called on it.
        licenseKey = licenseKey.Trim();
        if (licenseKey.Length is < 5 or > 64)
        {
            return PlanStatus.CreateInvalid(Text2.LocalizedText.FB());
        }

        // The same timestamp string goes into the signed payload, the body and the headers, so all
        // three must stay equal.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        // Twenty random bytes become 40 lowercase hex characters. A fresh nonce per call makes
        // each signed payload differ, even for two calls in the same millisecond.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        var deviceId = DeviceIdentity.DeviceId;

        // The payload carries only the SHA-256 hex of the key, not the key itself. The order of
        // the joined parts is what gets signed, so reordering them changes the signature.
        var signaturePayload = string.Join(
            Text2.LocalizedText.Dd(),
            Text2.LocalizedText.Fb(),
            Text2.LocalizedText.FC(),
            Text2.LocalizedText.DF() + deviceId,
            Text2.LocalizedText.Fc(),
            Text2.LocalizedText.Df() + timestamp,
            Text2.LocalizedText.DG() + nonce,
            Text2.LocalizedText.Dg() + Sha256(licenseKey));

        // SignData2 returns a pair. The first item goes into the body as the request hash; the
        // second is the signature, sent in both the body and a header.
        var (requestHash, signature) = DeviceIdentity.SignData2(signaturePayload);

        // This is a positional record. The key fills the first two slots, followed by the device
        // ID, the request hash, and the timestamp, nonce and signature that match the signed
        // headers.
        var body = new DeviceRegistration<string, string, string, string, string, string, string, string, string, string, string, int>(
            licenseKey,
            licenseKey,
            deviceId,
            Text2.LocalizedText.FD(),
            requestHash,
            timestamp,
            nonce,
            signature,
            Text2.LocalizedText.cL(),
            Text2.LocalizedText.Fd(),
            Text2.LocalizedText.FE(),
            20261026);

        using var request = new HttpRequestMessage(HttpMethod.Post, Text2.LocalizedText.Fe());
        request.Content = JsonContent.Create(body);
        ApplySignedHeaders(request, deviceId, timestamp, nonce, signature);

        return await SendRequestAsync(request);
    }

    /// <summary>
    /// Checks an existing license using it as the bearer credential.
    /// </summary>
    public static async Task<PlanStatus> CheckLicenseAsync(string licenseKey)
    {
        // Only blank input is rejected here; unlike ActivateAsync, there is no length range.
        licenseKey = licenseKey.Trim();
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return PlanStatus.CreateInvalid(Text2.LocalizedText.ey());
        }

        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        var deviceId = DeviceIdentity.DeviceId;

        // Built like the activation payload, but with other leading parts and without the Fc()
        // element, since this GET request has no body.
        var signaturePayload = string.Join(
            Text2.LocalizedText.Dd(),
            Text2.LocalizedText.eZ(),
            Text2.LocalizedText.ez(),
            Text2.LocalizedText.DF() + deviceId,
            Text2.LocalizedText.Df() + timestamp,
            Text2.LocalizedText.DG() + nonce,
            Text2.LocalizedText.Dg() + Sha256(licenseKey));

        // Only the signature is kept, because without a body there is nowhere to send the request
        // hash.
        var signature = DeviceIdentity.SignData2(signaturePayload).Item2;

        using var request = new HttpRequestMessage(HttpMethod.Get, Text2.LocalizedText.FA());
        // The raw key travels in the Authorization header under the Fa() scheme, while the
        // signature covers only its hash.
        request.Headers.Authorization = new AuthenticationHeaderValue(Text2.LocalizedText.Fa(), licenseKey);
        ApplySignedHeaders(request, deviceId, timestamp, nonce, signature);

        return await SendRequestAsync(request);
    }

    /// <summary>
    /// Validates a key against the server without storing any session.
    /// </summary>
    public static async Task<ActivationResult> ValidateAsync(string key)
    {
        key = key.Trim();
        // Accepts 7 to 32 characters after trimming, a narrower range than ActivateAsync's 5 to
        // 64. For example, an 8-character key passes both checks, but a 40-character key passes
        // only activation's.
        if (key.Length is < 7 or > 32)
        {
            return ActivationResult.Failure(Text2.LocalizedText.Fm());
        }

        // Unlike the PlanStatus path, signing runs inside the try here. A CryptographicException
        // from SignData2, and IO or access errors, are therefore also turned into failures.
        try
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
            var deviceId = DeviceIdentity.DeviceId;

            var signaturePayload = string.Join(
                Text2.LocalizedText.Dd(),
                Text2.LocalizedText.Fb(),
                Text2.LocalizedText.FN(),
                Text2.LocalizedText.DF() + deviceId,
                Text2.LocalizedText.Fc(),
                Text2.LocalizedText.Df() + timestamp,
                Text2.LocalizedText.DG() + nonce,
                Text2.LocalizedText.Dg() + Sha256(key));

            var (requestHash, signature) = DeviceIdentity.SignData2(signaturePayload);

            // Unlike DeviceRegistration, this record has a single key slot, and the last
            // positional field is 0.
            var body = new ActivationRequest<string, string, string, string, string, string, string, string, int>(
                key,
                deviceId,
                Text2.LocalizedText.FD(),
                requestHash,
                timestamp,
                nonce,
                signature,
                Text2.LocalizedText.cL(),
                0);

            using var request = new HttpRequestMessage(HttpMethod.Post, Text2.LocalizedText.Fn());
            request.Content = JsonContent.Create(body);

            ApplySignedHeaders(request, deviceId, timestamp, nonce, signature);

            using var response = await HttpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            // The body is parsed before the status is checked. An error reply that is not JSON
            // therefore ends in the JsonException handler rather than in MapHttpFailureReason.
            using var document = JsonDocument.Parse(content);
            var root = document.RootElement;

            // A root that is not an object, such as an array or a bare string, fails here before
            // any field is read.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return ActivationResult.Failure(Text2.LocalizedText.FO());
            }

            if (!response.IsSuccessStatusCode)
            {
                // The server's error code comes from FF(), falling back to Ff() and then to bU().
                // A code with no match maps to the generic message containing the status number.
                return ActivationResult.Failure(
                    MapHttpFailureReason(
                        GetString(root, Text2.LocalizedText.FF(), GetString(root, Text2.LocalizedText.Ff(), Text2.LocalizedText.bU())),
                        (int)response.StatusCode));
            }

            // A 2xx reply still fails unless the du() property is JSON true; a missing or
            // non-boolean field counts as false.
            if (!GetBool(root, Text2.LocalizedText.du(), false))
            {
                return ActivationResult.Failure(
                    MapHttpFailureReason(
                        GetString(root, Text2.LocalizedText.FF(), GetString(root, Text2.LocalizedText.Ff(), Text2.LocalizedText.bU())),
                        (int)response.StatusCode));
            }

            var expiresAtText = GetString(root, Text2.LocalizedText.Fo(), Text2.LocalizedText.bU());
            var accessMode = GetInt(root, Text2.LocalizedText.FP(), 0);

            // All three conditions must hold: the expiry parses, it lies in the future, and the
            // access mode is 1, 2 or 5. For example, mode 3 with a valid future expiry still
            // fails.
            if (!DateTimeOffset.TryParse(expiresAtText, out var expiresAt)
                || expiresAt <= DateTimeOffset.UtcNow
                || accessMode is not (1 or 2 or 5))
            {
                return ActivationResult.Failure(Text2.LocalizedText.Fp());
            }

            // Success carries no plan data, and nothing from the reply is kept.
            return new ActivationResult(true, Text2.LocalizedText.bU());
        }
        catch (HttpRequestException)
        {
            return ActivationResult.Failure(Text2.LocalizedText.Fk());
        }
        catch (TaskCanceledException)
        {
            return ActivationResult.Failure(Text2.LocalizedText.FQ());
        }
        catch (JsonException)
        {
            return ActivationResult.Failure(Text2.LocalizedText.Fq());
        }
        catch (CryptographicException)
        {
            return ActivationResult.Failure(Text2.LocalizedText.FR());
        }
        catch (IOException)
        {
            return ActivationResult.Failure(Text2.LocalizedText.Fr());
        }
        catch (UnauthorizedAccessException)
        {
            return ActivationResult.Failure(Text2.LocalizedText.FS());
        }
    }

    /// <summary>
    /// Sends the request, parses the JSON reply and checks it in stages, each stage with its own
    /// failure message. The first failed check decides which message the caller gets.
    /// </summary>
    private static async Task<PlanStatus> SendRequestAsync(HttpRequestMessage request)
    {
        try
        {
            using var response = await HttpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            using var document = JsonDocument.Parse(content);
            var root = document.RootElement;

            if (!response.IsSuccessStatusCode)
            {
                return PlanStatus.CreateInvalid(
                    MapHttpFailureReason(
                        GetString(root, Text2.LocalizedText.FF(), GetString(root, Text2.LocalizedText.Ff(), Text2.LocalizedText.bU())),
                        (int)response.StatusCode));
            }

            var accessGranted = GetBool(root, Text2.LocalizedText.FG(), false);
            var metadataValidated = GetBool(root, Text2.LocalizedText.Fg(), false);
            // Both the FG() and Fg() flags must be JSON true; a missing flag on either side gives
            // the same message.
            if (!accessGranted || !metadataValidated)
            {
                return PlanStatus.CreateInvalid(Text2.LocalizedText.FH());
            }

            // A missing or non-string secret falls back to FI(), so the success path still has a
            // string.
            var responseSecret = GetString(root, Text2.LocalizedText.Fh(), Text2.LocalizedText.FI());
            var accessMode = GetInt(root, Text2.LocalizedText.Fi(), 0);
            DateTimeOffset? expiresAt = DateTimeOffset.TryParse(
                GetString(root, Text2.LocalizedText.FJ(), Text2.LocalizedText.bU()),
                out var parsedExpiresAt)
                ? parsedExpiresAt
                : null;

            // An unknown mode and an unparseable expiry share one message. An expired date is
            // checked afterwards so that it gets its own message.
            if (accessMode is not (1 or 2 or 5) || expiresAt is null)
            {
                return PlanStatus.CreateInvalid(Text2.LocalizedText.Fj());
            }

            if (expiresAt <= DateTimeOffset.UtcNow)
            {
                return PlanStatus.CreateInvalid(Text2.LocalizedText.FK());
            }

            // Inventory is parsed from the same root with the validated mode. This must happen
            // before the JsonDocument is disposed at the end of the using scope, since root is
            // invalid afterwards.
            return new PlanStatus(true, responseSecret, accessMode, expiresAt, Text2.LocalizedText.bU()) { Inventory = DeviceGroup.Parse(root, accessMode) };
        }
        catch (HttpRequestException)
        {
            return PlanStatus.CreateInvalid(Text2.LocalizedText.Fk());
        }
        catch (TaskCanceledException)
        {
            return PlanStatus.CreateInvalid(Text2.LocalizedText.FL());
        }
        catch (JsonException)
        {
            return PlanStatus.CreateInvalid(Text2.LocalizedText.Fl());
        }
        catch (CryptographicException)
        {
            return PlanStatus.CreateInvalid(Text2.LocalizedText.FM());
        }
    }

    /// <summary>
    /// Adds the signed-request headers without validation, so values are sent as given. Every
    /// caller must pass the same device ID, timestamp and nonce it put into the signed payload. The
    /// cL() value here is also the one placed in both request bodies.
    /// </summary>
    private static void ApplySignedHeaders(
        HttpRequestMessage request,
        string deviceId,
        string timestamp,
        string nonce,
        string signature)
    {
        request.Headers.TryAddWithoutValidation(Text2.LocalizedText.ci(), deviceId);
        request.Headers.TryAddWithoutValidation(Text2.LocalizedText.cJ(), timestamp);
        request.Headers.TryAddWithoutValidation(Text2.LocalizedText.cj(), nonce);
        request.Headers.TryAddWithoutValidation(Text2.LocalizedText.cK(), signature);
        request.Headers.TryAddWithoutValidation(Text2.LocalizedText.ck(), Text2.LocalizedText.cL());
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(Text2.LocalizedText.cl()));
    }

    /// <summary>
    /// Compares the server code against a fixed list in order and returns the first matching
    /// message; cM() and cm() both map to cS(). Any other code produces a message built around the
    /// HTTP status, for example 429 placed between cx() and cY().
    /// </summary>
    private static string MapHttpFailureReason(string code, int statusCode)
    {
        if (code == Text2.LocalizedText.cM() || code == Text2.LocalizedText.cm())
        {
            return Text2.LocalizedText.cS();
        }

        if (code == Text2.LocalizedText.cN())
        {
            return Text2.LocalizedText.cs();
        }

        if (code == Text2.LocalizedText.cn())
        {
            return Text2.LocalizedText.cT();
        }

        if (code == Text2.LocalizedText.cO())
        {
            return Text2.LocalizedText.ct();
        }

        if (code == Text2.LocalizedText.co())
        {
            return Text2.LocalizedText.cU();
        }

        if (code == Text2.LocalizedText.cP())
        {
            return Text2.LocalizedText.cu();
        }

        if (code == Text2.LocalizedText.cp())
        {
            return Text2.LocalizedText.cV();
        }

        if (code == Text2.LocalizedText.cQ())
        {
            return Text2.LocalizedText.cv();
        }

        if (code == Text2.LocalizedText.cq())
        {
            return Text2.LocalizedText.cW();
        }

        if (code == Text2.LocalizedText.cR())
        {
            return Text2.LocalizedText.cw();
        }

        if (code == Text2.LocalizedText.cr())
        {
            return Text2.LocalizedText.cX();
        }

        return $"{Text2.LocalizedText.cx()}{statusCode}{Text2.LocalizedText.cY()}";
    }

    /// <summary>
    /// Returns the lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters whatever the
    /// input length.
    /// </summary>
    private static string Sha256(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Returns fallback when the root is not an object, the property is absent, or its value is not
    /// a JSON string. Numbers are not converted to text.
    /// </summary>
    private static string GetString(JsonElement root, string propertyName, string fallback)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(propertyName, out var value))
        {
            return fallback;
        }

        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;
    }

    /// <summary>
    /// Only literal JSON true or false counts; a string containing the text true returns fallback.
    /// </summary>
    private static bool GetBool(JsonElement root, string propertyName, bool fallback)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(propertyName, out var value)
            || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return fallback;
        }

        return value.GetBoolean();
    }

    /// <summary>
    /// Non-numbers, and numbers that are fractional or outside Int32 range, return fallback. For
    /// example, 2.5 or 3000000000 both give 0 with the default.
    /// </summary>
    private static int GetInt(JsonElement root, string propertyName, int fallback = 0)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(propertyName, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out var result))
        {
            return fallback;
        }

        return result;
    }
}
