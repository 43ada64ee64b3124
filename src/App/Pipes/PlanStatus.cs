/*
 * Record of a licence check's outcome; the device inventory is a settable property outside the
 * positional parameters and excluded from JSON serialization.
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
    public DeviceGroup? Inventory { get; set; }

    /// <summary>
    /// Failure result with zero limit, no expiry, the reason as Error, the plan from
    /// StringTable.CachedString1, and Inventory left null.
    /// </summary>
    public static PlanStatus CreateInvalid(string reason) =>
        new(false, StringTable.CachedString1(), 0, null, reason);
}

internal static class PlanStatusCopies
{
    /// <summary>
    /// A copy whose Inventory can be changed without touching the original; records may not
    /// declare a member named Clone themselves.
    /// </summary>
    public static PlanStatus Clone(this PlanStatus status) => status with { };
}
