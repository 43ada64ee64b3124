/*
 * Validates a JSON object into a DeviceGroup, returning null instead of throwing when any check
 * fails. Parse reads the used count and the devices array through GetProperty, which tries a
 * preferred property name and then a fallback. GetStringProperty builds on GetProperty to read
 * each device's id. Each accepted device keeps only its active flag; ids are checked for
 * uniqueness and then discarded.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using App.Resources;

namespace App.Pipes;

/// <summary>
/// Decodes a device authorization snapshot from a pipe payload. It keeps only the
/// usage count and the active flag of each device.
/// </summary>
internal sealed record DeviceGroup(int Used, IReadOnlyList<DeviceStatus> Devices)
{
    internal static DeviceGroup? Parse(JsonElement root, int maximumDeviceCount)
    {
        var usedJson = GetProperty(root, "used", StringTable.CachedString200());
        var devicesJson = GetProperty(root, "devices", "devices");
        // Rejects a used count outside 0 to maximumDeviceCount, such as 5 when the maximum is 3,
        // and arrays longer than 100 before any entry is read.
        if (usedJson.ValueKind != JsonValueKind.Number
            || !usedJson.TryGetInt32(out var used)
            || used < 0
            || used > maximumDeviceCount
            || devicesJson.ValueKind != JsonValueKind.Array
            || devicesJson.GetArrayLength() > 100)
            return null;

        var devices = new List<DeviceStatus>();
        // Ids compare case-sensitively after trimming, so "a" and "A" differ but " a" repeats "a".
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var deviceJson in devicesJson.EnumerateArray())
        {
            var id = GetStringProperty(deviceJson, "id", "Id").Trim();
            var activeJson = GetProperty(deviceJson, "active", "active");
            if (string.IsNullOrWhiteSpace(id)
                || !ids.Add(id)
                || activeJson.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return null;

            devices.Add(new DeviceStatus(activeJson.GetBoolean()));
        }

        return new DeviceGroup(used, devices);
    }

    internal static JsonElement GetProperty(JsonElement root, string preferredName, string fallbackName)
    {
        // Non-objects and absent names yield default, whose ValueKind is Undefined, so every kind
        // check in Parse fails.
        if (root.ValueKind != JsonValueKind.Object) return default;
        if (root.TryGetProperty(preferredName, out var preferred)) return preferred;
        return root.TryGetProperty(fallbackName, out var fallback) ? fallback : default;
    }

    internal static string GetStringProperty(JsonElement root, string preferredName, string fallbackName)
    {
        var element = GetProperty(root, preferredName, fallbackName);
        return element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : string.Empty;
    }
}

internal sealed record DeviceStatus(bool Active);
