/*
 * Immutable record of a licence check's outcome; the device inventory is an init-only property
 * outside the positional parameters and excluded from JSON serialization.
 */
using System;
using System.Text.Json.Serialization;
using App.Resources;

namespace App.Pipes;

/// <summary>Result of a license check against the license server.</summary>
internal sealed record PlanStatus(
    bool IsValid,
    string Plan,
    int Limit,
    DateTimeOffset? Expires,
    string? Error)
{
    /// <summary>Inventory snapshot from the authenticate response, kept
    /// outside the positional parameters.</summary>
    [JsonIgnore]
    public DeviceGroup? Inventory { get; init; }

    /// <summary>
    /// Failure result with zero limit, no expiry, the reason as Error, the plan from
    /// StringTable.CachedString1, and Inventory left null.
    /// </summary>
    public static PlanStatus CreateInvalid(string reason) =>
        new(false, StringTable.CachedString1(), 0, null, reason);
}
