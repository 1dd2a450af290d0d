/*
 * Turns a loosely shaped DSL config into the canonical wrapper text that
 * BBT_DslSpec.ParseFromConfigJson reads. It takes the spec either from an optional dslSpec wrapper
 * or from the object itself, copies engineVersion, outputType and expression under their canonical
 * names, and leaves checking the values to that parser.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BBT_McpServer.Specs;

public static class BBT_DslConfigNormalizer
{
    // Akzeptiert den Wrapper {"dslSpec":{...}} oder die nackte ID-v1-Spec {"engineVersion","outputType","expression"},
    // Keys in beliebiger Schreibweise, und liefert die Canonical Form:
    // {"DslSpec":{"EngineVersion":"1","OutputType":"...","Expression":{...}}}
    // Die Expression-Knoten bleiben unverändert (kleingeschriebene Felder).
    public static string NormalizeDslConfigJson(JsonElement raw)
    {
        if (raw.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("DSL config must be a JSON object.");
        }

        // A dslSpec member set to null counts as absent, so the object itself is then treated as
        // the spec.
        var spec = TryGetProperty(raw, "dslSpec", out var wrapped) ? wrapped : raw;
        if (spec.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("DSL config 'dslSpec' must be a JSON object.");
        }

        if (!TryGetProperty(spec, "expression", out var expression))
        {
            throw new InvalidOperationException("DSL spec is missing 'expression'.");
        }

        // A missing version defaults to "1". A non-string version keeps its raw text, so the
        // number 1 also becomes "1".
        var engineVersion = TryGetProperty(spec, "engineVersion", out var ev)
            ? (ev.ValueKind == JsonValueKind.String ? ev.GetString() : ev.GetRawText())
            : "1";
        // A non-string outputType becomes JSON null, and ParseFromConfigJson then rejects it.
        var outputType = TryGetProperty(spec, "outputType", out var ot) && ot.ValueKind == JsonValueKind.String
            ? ot.GetString()
            : null;

        // The expression is copied by reparsing its raw text, so its member names stay exactly as
        // written.
        var canonical = new JsonObject
        {
            ["DslSpec"] = new JsonObject
            {
                ["EngineVersion"] = engineVersion,
                ["OutputType"] = outputType,
                ["Expression"] = JsonNode.Parse(expression.GetRawText())
            }
        };

        return canonical.ToJsonString();
    }

    /// <summary>
    /// Matches names case-insensitively and skips members whose value is null. With two variants
    /// such as 'outputType' and 'OUTPUTTYPE', the first one in document order wins.
    /// </summary>
    private static bool TryGetProperty(JsonElement obj, string name, out JsonElement value)
    {
        foreach (var property in obj.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase) &&
                property.Value.ValueKind != JsonValueKind.Null)
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
