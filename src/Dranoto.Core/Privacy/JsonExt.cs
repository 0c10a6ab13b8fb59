/*
 * Reads a named string property from a JSON element, returning an empty string instead of
 * throwing.
 */
using System.Text.Json;

namespace Dranoto.Core.Privacy;

internal static class JsonExt
{
    /// <summary>
    /// Non-object elements, missing properties and non-string values such as numbers or null all
    /// give "".
    /// </summary>
    public static string GetPropertyOrDefault(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
}
