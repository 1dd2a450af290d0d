/*
 * Applies the value fixes proposed by one preflight result to the spec text. Each fix path is a
 * slash-separated pointer: every segment but the last is walked through objects by name and arrays
 * by an in-range index, and the last segment is set on the parent reached. The spec is reparsed
 * into a JsonNode tree and serialized again only when every fix applies.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SYSAFEN_McpServer.Specs.Validation;

public static class SYSAFEN_StrategySpecAutoRepair
{
    // Wendet die fix_suggestions des Preflights (JSON Pointer + Wert) auf die Spec an, eine Notiz je Änderung.
    // false, wenn es keine gibt oder ein Pfad nicht auflösbar ist.
    public static bool TryApplyFixSuggestions(
        SYSAFEN_StrategySpec spec,
        SYSAFEN_StrategySpecPreflightValidator.SYSAFEN_PreflightResult preflight,
        out string repairedJson,
        out IReadOnlyList<string> notes)
    {
        // Stays the original text on every false return. notes may still list fixes applied before
        // the one that failed.
        repairedJson = spec.RootRaw.GetRawText();
        var applied = new List<string>();
        notes = applied;

        if (preflight.FixSuggestions.Count == 0)
        {
            return false;
        }

        var root = JsonNode.Parse(repairedJson);
        foreach (var fix in preflight.FixSuggestions)
        {
            var segments = fix.Path.TrimStart('/').Split('/');
            var parent = root;
            foreach (var segment in segments[..^1])
            {
                parent = parent switch
                {
                    JsonObject obj => obj[segment],
                    JsonArray array when int.TryParse(segment, out var index) && index >= 0 && index < array.Count => array[index],
                    _ => null
                };
            }

            var last = segments[^1];
            // The suggested value, e.g. the number 62, is turned into a node. A missing object
            // member is created rather than rejected.
            var newValue = JsonSerializer.SerializeToNode(fix.Value);
            string oldValue;
            if (parent is JsonObject target)
            {
                oldValue = target[last]?.ToJsonString() ?? "null";
                target[last] = newValue;
            }
            else if (parent is JsonArray list && int.TryParse(last, out var position) && position >= 0 && position < list.Count)
            {
                oldValue = list[position]?.ToJsonString() ?? "null";
                list[position] = newValue;
            }
            else
            {
                return false;
            }

            applied.Add($"{fix.Path}: {oldValue} -> {newValue?.ToJsonString() ?? "null"} ({preflight.ErrorCode})");
        }

        repairedJson = root!.ToJsonString();
        return true;
    }
}
