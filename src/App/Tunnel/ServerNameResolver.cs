/*
 * Maps a JSON item and a free-text descriptor to an uppercase two-letter country code, or null
 * when nothing matches. DisplayCountry tries a fixed list of JSON fields, then the descriptor's
 * separator-split tokens, then the whole descriptor, and returns the first hit. Each candidate
 * goes through NormalizeCountry, which checks the alias table before a two-letter fallback.
 */
using System.Text.Json;

namespace App.Tunnel;

internal static class ServerNameResolver
{
    public static string? DisplayCountry(JsonElement item, string descriptor)
    {
        // Field order sets priority: the first string field that normalizes wins, so a usable
        // country_code beats a region or locale further down the list.
        foreach (var field in new[] { "country_code", "countryCode", "country", "origin", "origin_country", "region", "licensed_country", "locale" })
        {
            // Missing fields and non-string values such as numbers or objects are skipped, not
            // converted.
            if (!item.TryGetProperty(field, out var value) || value.ValueKind != JsonValueKind.String) continue;
            if (NormalizeCountry(value.GetString()) is { } code) return code;
        }
        // Tokens are not trimmed here because NormalizeCountry trims them, so "Japan / Tokyo"
        // yields "Japan " first, which maps to JP.
        foreach (var token in descriptor.Split(',', '/', '·', '|'))
        {
            if (NormalizeCountry(token) is { } code) return code;
        }
        return NormalizeCountry(descriptor);
    }

    private static string? NormalizeCountry(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Dots are trimmed only at the ends, after whitespace: "Japan." becomes "japan" and maps
        // to JP, while "U.S" stays "u.s" and matches nothing.
        var country = value.Trim().Trim('.').ToLowerInvariant();
        if (CountryCodes.TryGetValue(country, out var code)) return code;
        // An unlisted two-letter a–z value is returned in uppercase, like the table matches.
        return country.Length == 2 && country.All(c => c is >= 'a' and <= 'z') ? country.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Keys compare case-insensitively even though lookups already pass lowercase text; several
    /// aliases can share one code.
    /// </summary>
    private static readonly Dictionary<string, string> CountryCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["us"] = "US", ["usa"] = "US", ["united states"] = "US", ["美国"] = "US", ["美"] = "US",
        ["cn"] = "CN", ["china"] = "CN", ["中华人民共和国"] = "CN", ["中国"] = "CN",
        ["au"] = "AU", ["australia"] = "AU", ["澳大利亚"] = "AU", ["澳洲"] = "AU",
        ["fr"] = "FR", ["france"] = "FR", ["法国"] = "FR",
        ["cz"] = "CZ", ["czech"] = "CZ", ["czeh"] = "CZ", ["czech republic"] = "CZ", ["捷克"] = "CZ", ["捷克共和国"] = "CZ",
        ["it"] = "IT", ["italy"] = "IT", ["italia"] = "IT", ["意大利"] = "IT",
        ["il"] = "IL", ["israel"] = "IL", ["以色列"] = "IL",
        ["pt"] = "PT", ["portugal"] = "PT", ["葡萄牙"] = "PT",
        ["br"] = "BR", ["brazil"] = "BR", ["巴西"] = "BR",
        ["id"] = "ID", ["indonesia"] = "ID", ["印度尼西亚"] = "ID", ["印尼"] = "ID",
        ["sg"] = "SG", ["singapore"] = "SG", ["新加坡"] = "SG",
        ["jp"] = "JP", ["japan"] = "JP", ["日本"] = "JP",
        ["ca"] = "CA", ["canada"] = "CA", ["加拿大"] = "CA",
        ["nz"] = "NZ", ["new zealand"] = "NZ", ["新西兰"] = "NZ",
        ["eu"] = "EU", ["european union"] = "EU", ["欧盟"] = "EU",
        ["at"] = "AT", ["austria"] = "AT", ["奥地利"] = "AT",
        ["de"] = "DE", ["germany"] = "DE", ["德国"] = "DE",
        ["se"] = "SE", ["sweden"] = "SE", ["瑞典"] = "SE",
        ["es"] = "ES", ["spain"] = "ES", ["西班牙"] = "ES",
        ["jp_labs"] = "JP", ["polish"] = "PL", ["pole"] = "PL", ["poland"] = "PL", ["波兰"] = "PL",
        ["uk"] = "GB", ["gb"] = "GB", ["united kingdom"] = "GB", ["britain"] = "GB", ["英国"] = "GB",
        ["sk"] = "SK", ["slovakia"] = "SK", ["斯洛伐克"] = "SK",
        ["my"] = "MY", ["malaysia"] = "MY", ["马来西亚"] = "MY",
        ["sa"] = "SA", ["saudi arabia"] = "SA", ["沙特阿拉伯"] = "SA",
        ["ae"] = "AE", ["united arab emirates"] = "AE", ["阿联酋"] = "AE",
    };
}
