/*
 * Stateless helpers that give a retry delay schedule, check that all preconditions for an attempt
 * hold, and search a JSON array of account entries.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace App.Pipes;

internal static class RetryPolicy
{
  /// <summary>
  /// Zero or fewer failures wait 4 s, one waits 8 s, two wait 15 s, and three or more wait 30 s.
  /// </summary>
  public static TimeSpan GetBackoff(int failures)
    => TimeSpan.FromSeconds(Math.Min(
      30,
      failures switch
      {
        <= 0 => 4,
        1 => 8,
        2 => 15,
        _ => 30
      }));

  /// <summary>
  /// True only when the core has started and is ready and none of the other five resources exists
  /// yet.
  /// </summary>
  public static bool CanAttempt(
    bool xrayStarted,
    bool xrayReady,
    bool killSwitchEventCreated,
    bool readinessEventCreated,
    bool socketCreated,
    bool loopEnabled,
    bool default4Installed)
    => xrayStarted
       && xrayReady
       && !killSwitchEventCreated
       && !readinessEventCreated
       && !socketCreated
       && !loopEnabled
       && !default4Installed;
}

internal static class JsonHelpers
{
  /// <summary>
  /// Looks for an object whose numeric "id" equals userId and which passes IsActiveEntry, and
  /// returns false for a non-positive id or non-array input.
  /// </summary>
  public static bool ContainsInboundPort(JsonElement element, long userId)
  {
    if (userId <= 0 || element.ValueKind != JsonValueKind.Array) return false;

    foreach (var entry in element.EnumerateArray())
    {
      if (entry.ValueKind == JsonValueKind.Object &&
          entry.TryGetProperty("id", out var user) &&
          user.ValueKind == JsonValueKind.Number &&
          user.TryGetInt64(out var entryUserId) &&
          entryUserId == userId &&
          IsActiveEntry(entry))
      {
        return true;
      }
    }

    return false;
  }

  public static bool IsActiveEntry(JsonElement entry)
  {
    if (entry.ValueKind != JsonValueKind.Object ||
        !entry.TryGetProperty("authorized", out var authorized) ||
        authorized.ValueKind != JsonValueKind.True ||
        !entry.TryGetProperty("payment_state", out var paymentState) ||
        paymentState.ValueKind != JsonValueKind.String)
    {
      return false;
    }

    // The state is trimmed and lowercased, so " Active " matches, while "authorized" must be the
    // JSON literal true and not a string.
    string state = paymentState.GetString()?.Trim().ToLowerInvariant() ?? "";
    return state is "confirmed" or "active";
  }
}
