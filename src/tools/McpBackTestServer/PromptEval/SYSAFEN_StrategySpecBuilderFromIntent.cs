/*
 * Turns a strategy intent into a compact JSON strategy spec string, together with notes that
 * record every default applied and every attempt to parse embedded DSL JSON. Build trims and
 * defaults the name and symbol, then builds the indicator list from the intent's DSL indicators,
 * or from a single constant-true gate indicator when none is usable. The first indicator becomes
 * the gate: one schedule trigger is bound to it, and each further indicator gets a condition
 * trigger that depends on it. The result is a merge-mode document with empty leg and delete lists,
 * serialized with System.Text.Json.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NordeNor;

public sealed class SYSAFEN_StrategySpecBuilderFromIntent
{
    /// <summary>
    /// Throws on a null intent; otherwise returns the serialized spec together with the notes in
    /// the order they were produced.
    /// </summary>
    public (string specJson, IReadOnlyList<string> notes) Build(BBT_StrategyIntentV1 intent)
    {
        if (intent == null) throw new ArgumentNullException(nameof(intent));
        var notes = new List<string>();

        // Trimming comes before the emptiness check, so a whitespace-only name is treated as empty
        // and gets the default.
        var strategyName = (intent.StrategyName ?? string.Empty).Trim();
        if (strategyName.Length == 0)
        {
            strategyName = "Strategy";
            notes.Add("Defaulted strategy_name to 'Strategy' because intent.strategy_name was empty.");
        }

        var symbol = (intent.Symbol ?? string.Empty).Trim();
        if (symbol.Length == 0)
        {
            symbol = "UNKNOWN";
            notes.Add("Defaulted symbol to 'UNKNOWN' because intent.symbol was empty.");
        }
        // Upper-casing happens after defaulting, so an input of " spy " becomes "SPY".
        symbol = symbol.ToUpperInvariant();

        // The key is taken from the possibly defaulted name through BBT_Slug.ToKey, with "s1"
        // passed as its second argument.
        var strategyKey = BBT_Slug.ToKey(strategyName, "s1");

        var indicators = new List<Dictionary<string, object?>>();
        string gateKey;
        if (intent.DslIndicators.Count > 0)
        {
            foreach (var ind in intent.DslIndicators)
            {
                var key = (ind.Key ?? string.Empty).Trim();
                var name = (ind.Name ?? string.Empty).Trim();
                // Entries with a blank key are dropped without a note, and a blank name falls back
                // to the key.
                if (key.Length == 0) continue;
                if (name.Length == 0) name = key;

                var jsonEl = ind.DslJson;
                // When dsl_json arrives as a JSON string, its content is parsed so the spec embeds
                // an object rather than an escaped string; Clone is needed because the parsed
                // document is disposed at the end of the using block.
                if (jsonEl.ValueKind == JsonValueKind.String)
                {
                    var raw = jsonEl.GetString();
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        try
                        {
                            using var doc = JsonDocument.Parse(raw);
                            jsonEl = doc.RootElement.Clone();
                            notes.Add($"Parsed dsl_indicators[].dsl_json for key='{key}' from string to JSON object.");
                        }
                        catch
                        {
                            // If the string is not valid JSON, the original string element is kept
                            // and only a note records the failure.
                            notes.Add($"Failed to parse dsl_indicators[].dsl_json for key='{key}' as JSON. Keeping string value.");
                        }
                    }
                }

                var indicator = new Dictionary<string, object?>
                {
                    ["key"] = key,
                    ["kind"] = "dsl",
                    ["name"] = name,
                    ["dsl_json"] = jsonEl
                };

                // Expect is written only when it has a value, so the key is absent rather than
                // null.
                if (ind.Expect != null)
                {
                    indicator["expect"] = ind.Expect.Value;
                }

                indicators.Add(indicator);
            }

            // This branch means every entry had a blank key, so the default gate is used exactly
            // as in the no-indicators branch.
            if (indicators.Count == 0)
            {
                notes.Add("dsl_indicators was present but no valid keys were provided; falling back to default gate indicator.");
                gateKey = "gate_all";
                indicators.Add(BuildDefaultGateIndicator(gateKey));
            }
            else
            {
                // The first surviving indicator becomes the gate. With keys a, b and c, the
                // schedule trigger uses a, and cond_b and cond_c depend on a.
                gateKey = (string)indicators[0]["key"]!;
            }
        }
        else
        {
            gateKey = "gate_all";
            indicators.Add(BuildDefaultGateIndicator(gateKey));
        }

        var triggers = new List<Dictionary<string, object?>>();
        triggers.Add(BuildScheduleTrigger(intent, gateKey, notes));

        // Skip(1) leaves the gate itself without a condition trigger; with only the default gate
        // present, no condition triggers are produced.
        foreach (var ind in indicators.Skip(1))
        {
            var key = (string)ind["key"]!;
            triggers.Add(new Dictionary<string, object?>
            {
                ["key"] = "cond_" + key,
                ["type"] = "condition",
                ["indicator_key"] = key,
                ["dependent_indicator_key"] = gateKey,
                ["condition"] = "Equals",
                ["compare_to_value"] = true,
                ["target_value"] = 1,
                ["fire_type"] = 1
            });
        }

        var spec = new Dictionary<string, object?>
        {
            ["version"] = "1",
            ["apply_mode"] = "merge",
            ["enterprise_policy"] = new Dictionary<string, object?> { ["version"] = 1 },
            ["strategy"] = new Dictionary<string, object?>
            {
                ["key"] = strategyKey,
                ["name"] = strategyName,
                ["symbol"] = symbol,
                ["backtest_start_date"] = intent.BacktestStartDate,
                ["backtest_end_date"] = intent.BacktestEndDate
            },
            ["leg_groups"] = new List<object?>(),
            ["legs"] = new List<object?>(),
            ["indicators"] = indicators,
            ["triggers"] = triggers,
            ["delete_indicators"] = new List<string>(),
            ["delete_triggers"] = new List<string>(),
            ["delete_leg_groups"] = new List<string>(),
            ["delete_legs"] = new List<string>()
        };

        // The nested dictionaries and any JsonElement values serialize as nested JSON objects, and
        // WriteIndented false keeps the output on one line.
        return (JsonSerializer.Serialize(spec, new JsonSerializerOptions { WriteIndented = false }), notes);
    }

    /// <summary>
    /// Builds a gate whose DSL expression is the constant true with a Bool output.
    /// </summary>
    private static Dictionary<string, object?> BuildDefaultGateIndicator(string key)
    {
        return new Dictionary<string, object?>
        {
            ["key"] = key,
            ["kind"] = "dsl",
            ["name"] = "Gate",
            ["dsl_json"] = new Dictionary<string, object?>
            {
                ["dslSpec"] = new Dictionary<string, object?>
                {
                    ["engineVersion"] = "1",
                    ["outputType"] = "Bool",
                    ["expression"] = new Dictionary<string, object?>
                    {
                        ["kind"] = "const",
                        ["value"] = true
                    }
                }
            }
        };
    }

    /// <summary>
    /// Each schedule field falls back separately: the dates come from the backtest range, the
    /// weekday bitmask defaults to 62 and the fire type to 3, and only defaulted times or missing
    /// dates add notes.
    /// </summary>
    private static Dictionary<string, object?> BuildScheduleTrigger(BBT_StrategyIntentV1 intent, string indicatorKey, List<string> notes)
    {
        var s = intent.Schedule;
        var fromDate = s?.FromDate ?? intent.BacktestStartDate;
        var toDate = s?.ToDate ?? intent.BacktestEndDate;
        var weekdayMask = s?.WeekdayBitmask ?? 62;
        var fireType = s?.FireType ?? 3;

        var times = s?.TimesOfDay ?? Array.Empty<string>();
        // An empty or missing list of times becomes ["10:30"].
        if (times.Count == 0)
        {
            times = new[] { "10:30" };
            notes.Add("Defaulted schedule.times_of_day to ['10:30'] because none was provided.");
        }

        // Missing dates are only noted here and do not stop the build.
        if (string.IsNullOrWhiteSpace(fromDate) || string.IsNullOrWhiteSpace(toDate))
        {
            notes.Add("schedule.from_date/to_date missing; Preflight may allow it, but the spec is less reproducible.");
        }

        return new Dictionary<string, object?>
        {
            ["key"] = "t_entry_schedule",
            ["type"] = "weekday",
            ["indicator_key"] = indicatorKey,
            ["from_date"] = fromDate,
            ["to_date"] = toDate,
            ["weekday_bitmask"] = weekdayMask,
            ["times_of_day"] = times.ToArray(),
            ["fire_type"] = fireType
        };
    }
}
