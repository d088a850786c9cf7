/*
 * Extension readers over System.Text.Json nodes: each typed reader goes through S, so numbers,
 * strings and booleans are all read from their text form.
 */
using System.Text.Json.Nodes;

namespace ZalvaRel;

/// Lenient readers for loosely typed JSON: missing or malformed values fall back to empty/zero/false.
public static class J
{
    public static string S(this JsonNode n, string k)
        => n is JsonObject o && o[k] is JsonNode v ? v.ToString() : "";

    /// <summary>
    /// Parses the text form, so a JSON number 5 or string "5" gives 5; out-of-range or fractional
    /// values give 0.
    /// </summary>
    public static int I(this JsonNode n, string k)
        => int.TryParse(n.S(k), out var v) ? v : 0;

    public static long L(this JsonNode n, string k)
        => long.TryParse(n.S(k), out var v) ? v : 0L;

    public static bool B(this JsonNode n, string k)
    {
        var s = n.S(k);
        return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    public static IEnumerable<JsonNode> Arr(this JsonNode n, string k)
        => n is JsonObject o && o[k] is JsonArray a
            ? a.Where(x => x != null).Select(x => x!)
            : Enumerable.Empty<JsonNode>();
}
