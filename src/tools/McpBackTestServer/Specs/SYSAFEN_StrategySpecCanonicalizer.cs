/*
 * Rewrites a strategy spec into a simpler equivalent shape, with one rule per public method. Each
 * method parses the text into a mutable JsonNode tree, applies its rewrite and passes the tree and
 * its notes to Done. Done serializes the tree only when something changed. Items takes a snapshot
 * list of an array's objects, so entries can be removed from the live array inside the loop. Gate
 * detection reuses the DSL normalizer and parser, and the exit-time rule reuses the validator's
 * strict time check.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BBT_McpServer.Specs;
using BestBackTester;
using SYSAFEN_McpServer.Specs.Validation;

namespace SYSAFEN_McpServer.Specs;

// Jede Methode liefert true nur, wenn sie die Spec geändert hat, mit einer Notiz je Änderung.
public static class SYSAFEN_StrategySpecCanonicalizer
{
    /// <summary>
    /// Finds an hour 0–23 (one or two digits) followed by minutes 00–59, separated by ':', '_' or
    /// nothing, and not part of a longer run of digits. Both 'entry_10_30' and 'open930' match,
    /// giving 10/30 and 9/30.
    /// </summary>
    private static readonly Regex TimeInName = new(@"(?<!\d)([01]?\d|2[0-3])[:_]?([0-5]\d)(?!\d)");
    /// <summary>
    /// Triggers whose serialized values agree on all five of these fields are treated as one
    /// schedule host.
    /// </summary>
    private static readonly string[] ScheduleHostFields = { "indicator_key", "from_date", "to_date", "weekday_bitmask", "fire_type" };

    // Gate = dsl-Indikator mit Expression const true. Bei mehreren bleibt der erste; Trigger zeigen auf ihn.
    public static bool TryCanonicalizeRedundantGateIndicators(string specJson, out string canonicalJson, out IReadOnlyList<string> notes)
    {
        var root = JsonNode.Parse(specJson)!;
        var changes = new List<string>();
        // Gates stay in document order; the first is kept and every later one is removed.
        var gates = Items(root, "indicators").Where(IsGate).ToList();
        foreach (var gate in gates.Skip(1))
        {
            var keptKey = Str(gates[0], "key");
            var droppedKey = Str(gate, "key");
            ((JsonArray)root["indicators"]!).Remove(gate);

            var repointed = 0;
            foreach (var trigger in Items(root, "triggers"))
            {
                foreach (var field in new[] { "indicator_key", "dependent_indicator_key" })
                {
                    // Both indicator_key and dependent_indicator_key are redirected. A dropped
                    // gate with no string key cannot be referenced, so nothing is repointed for
                    // it.
                    if (droppedKey != null && Str(trigger, field) == droppedKey)
                    {
                        trigger[field] = keptKey;
                        repointed++;
                    }
                }
            }

            changes.Add($"Removed redundant gate indicator '{droppedKey}' (same as '{keptKey}'); repointed {repointed} trigger reference(s).");
        }

        return Done(root, specJson, changes, out canonicalJson, out notes);
    }

    // every_minute-Trigger, dessen key/name eine Uhrzeit trägt (10:30, 10_30, 1030) -> weekday-Trigger zu genau dieser Zeit.
    public static bool TryCanonicalizeEveryMinuteScheduleNamedLikeTimeToWeekdayPoint(string specJson, out string canonicalJson, out IReadOnlyList<string> notes)
    {
        var root = JsonNode.Parse(specJson)!;
        var changes = new List<string>();
        foreach (var trigger in Items(root, "triggers").Where(t => Str(t, "type") == "every_minute"))
        {
            // The key is tried first; the name is tried only when the key holds no time.
            var match = TimeInName.Match(Str(trigger, "key") ?? string.Empty);
            if (!match.Success)
            {
                match = TimeInName.Match(Str(trigger, "name") ?? string.Empty);
            }

            if (!match.Success)
            {
                continue;
            }

            // The hour is padded to two digits and the minutes already have two, so a match of 9
            // and 05 gives '09:05'.
            var time = $"{int.Parse(match.Groups[1].Value):00}:{match.Groups[2].Value}";
            trigger["type"] = "weekday";
            trigger["times_of_day"] = new JsonArray(time);
            // 62 is set only when weekday_bitmask is missing or JSON null; an existing value is
            // kept.
            if (trigger["weekday_bitmask"] == null)
            {
                trigger["weekday_bitmask"] = 62;
            }

            changes.Add($"Trigger '{Str(trigger, "key")}': every_minute named like {time} -> weekday trigger at {time}.");
        }

        return Done(root, specJson, changes, out canonicalJson, out notes);
    }

    // weekday-Trigger mit gleichem indicator_key, Zeitraum, Bitmaske und fire_type -> ein Trigger mit allen Zeiten.
    public static bool TryCanonicalizeRedundantScheduleHosts(string specJson, out string canonicalJson, out IReadOnlyList<string> notes)
    {
        var root = JsonNode.Parse(specJson)!;
        var changes = new List<string>();
        var hosts = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var trigger in Items(root, "triggers").Where(t => Str(t, "type") == "weekday"))
        {
            // Each field's JSON text, or 'null' when absent, is joined with '|', e.g.
            // '"g1"|null|null|62|null'. A string "62" and a number 62 therefore give different
            // ids.
            var hostId = string.Join("|", ScheduleHostFields.Select(f => trigger[f]?.ToJsonString() ?? "null"));
            if (!hosts.TryGetValue(hostId, out var host))
            {
                hosts[hostId] = trigger;
                continue;
            }

            // Takes the union of both lists without duplicates, in ordinal order, which for HH:mm
            // strings is also time order.
            var times = Times(host).Concat(Times(trigger)).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
            host["times_of_day"] = new JsonArray(times.Select(x => (JsonNode?)x).ToArray());
            ((JsonArray)root["triggers"]!).Remove(trigger);
            changes.Add($"Merged weekday trigger '{Str(trigger, "key")}' into '{Str(host, "key")}' (same schedule host); times_of_day: {string.Join(", ", times)}.");
        }

        return Done(root, specJson, changes, out canonicalJson, out notes);
    }

    // exit_time-Trigger mit HH:mm und gültiger leg_group_key -> early_exit der Leg Group.
    public static bool TryCanonicalizeExitTimeTriggersToLegGroupEarlyExit(string specJson, out string canonicalJson, out IReadOnlyList<string> notes)
    {
        var root = JsonNode.Parse(specJson)!;
        var changes = new List<string>();
        foreach (var trigger in Items(root, "triggers").Where(t => Str(t, "type") == "exit_time"))
        {
            var time = Str(trigger, "time_of_day");
            var legGroupKey = Str(trigger, "leg_group_key");
            // Picks the first leg group whose key equals the trigger's leg_group_key; there is
            // none when that key is missing.
            var legGroup = Items(root, "leg_groups").FirstOrDefault(g => legGroupKey != null && Str(g, "key") == legGroupKey);
            // A trigger whose time is not strict HH:mm, or that has no matching leg group, is left
            // in place.
            if (!SYSAFEN_StrategySpecPreflightValidator.IsTimeOfDay(time) || legGroup == null)
            {
                continue;
            }

            var earlyExit = new JsonObject { ["time_of_day"] = time };
            if (trigger["allocation_pct"] != null)
            {
                // Cloned because a JsonNode can have only one parent, and the trigger still owns
                // the original.
                earlyExit["allocation_pct"] = trigger["allocation_pct"]!.DeepClone();
            }

            // Replaces any early_exit the leg group already had.
            legGroup["early_exit"] = earlyExit;
            ((JsonArray)root["triggers"]!).Remove(trigger);
            changes.Add($"Moved exit_time trigger '{Str(trigger, "key")}' into leg group '{legGroupKey}' as early_exit at {time}.");
        }

        return Done(root, specJson, changes, out canonicalJson, out notes);
    }

    // Teil-Exit: early_exit.allocation_pct in (0, 100) -> target_weight = (100 - allocation_pct) / 100.
    public static bool TryCanonicalizePartialExitAllocationsToTargetWeight(string specJson, out string canonicalJson, out IReadOnlyList<string> notes)
    {
        var root = JsonNode.Parse(specJson)!;
        var changes = new List<string>();
        foreach (var legGroup in Items(root, "leg_groups"))
        {
            // Only a numeric pct strictly between 0 and 100 is converted; 0, 100 or a non-number
            // is left as it is.
            if (legGroup["early_exit"] is not JsonObject earlyExit ||
                earlyExit["allocation_pct"] is not JsonValue allocation ||
                !allocation.TryGetValue<decimal>(out var pct) || pct <= 0 || pct >= 100)
            {
                continue;
            }

            // Gives the share of the position that is kept: allocation_pct 25 yields (100 - 25) /
            // 100 = 0.75.
            var targetWeight = (100 - pct) / 100;
            earlyExit.Remove("allocation_pct");
            earlyExit["target_weight"] = targetWeight;
            changes.Add($"Leg group '{Str(legGroup, "key")}': early_exit.allocation_pct {pct} -> target_weight {targetWeight}.");
        }

        return Done(root, specJson, changes, out canonicalJson, out notes);
    }

    private static bool IsGate(JsonObject indicator)
    {
        if (Str(indicator, "kind") != "dsl")
        {
            return false;
        }

        try
        {
            var dsl = indicator["dsl_json"];
            // dsl_json may hold the DSL as a JSON string or as an object; in both cases it becomes
            // text to parse.
            var dslText = dsl is JsonValue value && value.TryGetValue<string>(out var text) ? text : dsl!.ToJsonString();
            using var doc = JsonDocument.Parse(dslText);
            // Goes through the same normalizer and validator used elsewhere, so only a valid
            // expression that is exactly const true counts as a gate.
            var expression = BBT_DslSpec.ParseFromConfigJson(BBT_DslConfigNormalizer.NormalizeDslConfigJson(doc.RootElement)).Expression;
            return expression.GetProperty("kind").GetString() == "const" &&
                   expression.GetProperty("value").ValueKind == JsonValueKind.True;
        }
        catch
        {
            // Any error while parsing or validating means the indicator is not treated as a gate.
            return false;
        }
    }

    private static IEnumerable<string> Times(JsonObject trigger)
    {
        // A missing times_of_day yields an empty sequence, and non-string entries are dropped.
        return (trigger["times_of_day"] as JsonArray ?? new JsonArray())
            .Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
            .Where(x => x != null)!;
    }

    private static List<JsonObject> Items(JsonNode root, string name)
    {
        return (root[name] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
    }

    private static string? Str(JsonObject obj, string name)
    {
        return obj[name] is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;
    }

    private static bool Done(JsonNode root, string specJson, List<string> changes, out string canonicalJson, out IReadOnlyList<string> notes)
    {
        // When nothing changed, the input text is returned as it was rather than reserialized.
        canonicalJson = changes.Count > 0 ? root.ToJsonString() : specJson;
        notes = changes;
        return changes.Count > 0;
    }
}
