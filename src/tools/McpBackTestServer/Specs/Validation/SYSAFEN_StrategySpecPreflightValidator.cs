/*
 * Checks a parsed strategy spec against ordered rules and reports only the first rule broken,
 * together with warnings that never cause a failure. Validate gathers the warnings first and then
 * runs the numbered rule groups in order, each returning through the local Fail, which attaches
 * the warnings and any fix suggestions. A fix is offered only where the right value can be derived
 * (a swapped date range, a normalized time, the only existing key), so
 * SYSAFEN_StrategySpecAutoRepair can apply it before the spec is validated again.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using NordeNor;

namespace SYSAFEN_McpServer.Specs.Validation;

public sealed class SYSAFEN_StrategySpecPreflightValidator
{
    /// <summary>
    /// Only these trigger types pass rule 4.
    /// </summary>
    private static readonly string[] TriggerTypes = { "weekday", "every_minute", "condition", "exit_time" };
    /// <summary>
    /// Strict form: a two-digit hour 00–23 and minutes 00–59, so '09:30' passes but '9:30' does
    /// not.
    /// </summary>
    private static readonly Regex TimeOfDay = new(@"^([01]\d|2[0-3]):[0-5]\d$");
    /// <summary>
    /// Loose form used for suggestions: one or two hour digits, an optional ':' or '.', two minute
    /// digits and optional seconds. Ranges are checked in NormalizeTimeOfDay.
    /// </summary>
    private static readonly Regex LooseTimeOfDay = new(@"^(\d{1,2})[:.]?(\d{2})(:\d{2})?$");

    // Die erste verletzte Regel (in dieser Reihenfolge) ist der Fehler; fix_suggestions nur, wo der Wert eindeutig ist.
    public SYSAFEN_PreflightResult Validate(SYSAFEN_StrategySpec spec)
    {
        var root = spec.RootRaw;
        // Relies on TryParseV1 having accepted the spec; GetProperty throws if 'strategy' is
        // absent.
        var strategy = root.GetProperty("strategy");
        var indicators = Items(root, "indicators");
        var triggers = Items(root, "triggers");
        // Blank leg group keys are dropped, so they can never match an exit trigger.
        var legGroupKeys = Items(root, "leg_groups").Select(g => Str(g, "key")).Where(k => !string.IsNullOrEmpty(k)).ToList();

        var warnings = new List<string>();
        var warningObjects = new List<object>();
        // Warnings are gathered before any rule runs, so every result, failing or not, carries
        // them.
        for (var i = 0; i < triggers.Count; i++)
        {
            if (Str(triggers[i], "type") == "weekday" &&
                (string.IsNullOrEmpty(Str(triggers[i], "from_date")) || string.IsNullOrEmpty(Str(triggers[i], "to_date"))))
            {
                var message = $"Weekday trigger '{Str(triggers[i], "key")}' has no from_date/to_date.";
                warnings.Add(message);
                warningObjects.Add(new { code = "SCHEDULE_DATES_MISSING", path = $"/triggers/{i}", message });
            }
        }

        // Local so that each failure shares the warnings gathered above. The fixes appear both in
        // FixSuggestions and in ErrorDetails.
        SYSAFEN_PreflightResult Fail(string code, string message, string path, object? value, params SYSAFEN_FixSuggestion[] fixes)
        {
            return new SYSAFEN_PreflightResult
            {
                ErrorCode = code,
                ErrorMessage = message,
                ErrorDetails = new { path, value, fix_suggestions = fixes },
                FixSuggestions = fixes,
                Warnings = warnings,
                WarningObjects = warningObjects
            };
        }

        // 1. Symbol
        var symbol = Str(strategy, "symbol");
        // The placeholder 'UNKNOWN', in any letter case and with surrounding blanks, counts as
        // missing.
        if (string.IsNullOrWhiteSpace(symbol) || symbol.Trim().Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase))
        {
            return Fail("PREFLIGHT_SYMBOL_MISSING", "strategy.symbol is missing.", "/strategy/symbol", symbol);
        }

        // 2. Backtest-Zeitraum
        var start = Str(strategy, "backtest_start_date");
        var end = Str(strategy, "backtest_end_date");
        foreach (var (name, value) in new[] { ("backtest_start_date", start), ("backtest_end_date", end) })
        {
            // Missing dates pass; only a present value not in exact yyyy-MM-dd form fails.
            if (!string.IsNullOrEmpty(value) && !IsDate(value))
            {
                return Fail("PREFLIGHT_INVALID_DATE", $"strategy.{name} '{value}' is not yyyy-MM-dd.", "/strategy/" + name, value);
            }
        }

        // Ordinal comparison of yyyy-MM-dd text follows calendar order. When start is after end,
        // the two suggested fixes swap the values.
        if (IsDate(start) && IsDate(end) && string.CompareOrdinal(start, end) > 0)
        {
            return Fail("PREFLIGHT_DATE_RANGE_INVALID", $"strategy.backtest_start_date {start} is after backtest_end_date {end}.",
                "/strategy/backtest_start_date", start,
                new SYSAFEN_FixSuggestion("/strategy/backtest_start_date", end),
                new SYSAFEN_FixSuggestion("/strategy/backtest_end_date", start));
        }

        // 3. Indikatoren
        var indicatorKeys = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < indicators.Count; i++)
        {
            var key = Str(indicators[i], "key");
            // HashSet.Add returns false for a repeated key, so the second occurrence is the one
            // reported.
            if (string.IsNullOrWhiteSpace(key) || !indicatorKeys.Add(key))
            {
                return Fail("PREFLIGHT_INDICATOR_KEY_INVALID", $"Indicator key '{key}' is empty or used twice.", $"/indicators/{i}/key", key);
            }

            // A non-dsl indicator only needs a unique key.
            if (Str(indicators[i], "kind") != "dsl")
            {
                continue;
            }

            // A string is passed as its content, an object as its raw text and a missing member as
            // null.
            var dslJson = indicators[i].TryGetProperty("dsl_json", out var dsl)
                ? (dsl.ValueKind == JsonValueKind.String ? dsl.GetString() : dsl.GetRawText())
                : null;
            if (!BBT_DslPreflight.TryValidateAndNormalize(dslJson, out _, out var error))
            {
                // Built directly rather than through Fail, so it carries no fix suggestions and
                // auto repair cannot act on it.
                return new SYSAFEN_PreflightResult
                {
                    ErrorCode = "PREFLIGHT_DSL_INVALID",
                    ErrorMessage = $"Indicator '{key}': invalid DSL: {error}",
                    ErrorDetails = new { indicator_key = key, error },
                    Warnings = warnings,
                    WarningObjects = warningObjects
                };
            }
        }

        // 4. Trigger: Keys, Typen, Indikator-Referenzen
        var triggerKeys = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < triggers.Count; i++)
        {
            var key = Str(triggers[i], "key");
            var type = Str(triggers[i], "type");
            if (string.IsNullOrWhiteSpace(key) || !triggerKeys.Add(key))
            {
                return Fail("PREFLIGHT_TRIGGER_KEY_INVALID", $"Trigger key '{key}' is empty or used twice.", $"/triggers/{i}/key", key);
            }

            if (!TriggerTypes.Contains(type))
            {
                return Fail("PREFLIGHT_UNKNOWN_TRIGGER_TYPE", $"Trigger '{key}' has unknown type '{type}'.", $"/triggers/{i}/type", type);
            }

            foreach (var field in new[] { "indicator_key", "dependent_indicator_key" })
            {
                var value = Str(triggers[i], field);
                // indicator_key is required for every type except exit_time;
                // dependent_indicator_key is checked only when present. A key of any indicator
                // kind counts.
                var required = field == "indicator_key" && type != "exit_time";
                if ((required || !string.IsNullOrEmpty(value)) && !indicatorKeys.Contains(value ?? string.Empty))
                {
                    var path = $"/triggers/{i}/{field}";
                    return Fail("PREFLIGHT_UNKNOWN_INDICATOR_KEY", $"Trigger '{key}': {field} '{value}' names no indicator.", path, value,
                        OnlyKeyFix(path, indicatorKeys.ToList()));
                }
            }
        }

        // 5. Zeitplan-Werte
        for (var i = 0; i < triggers.Count; i++)
        {
            var trigger = triggers[i];
            var key = Str(trigger, "key");
            var type = Str(trigger, "type");
            if (type == "weekday")
            {
                var bitmaskPath = $"/triggers/{i}/weekday_bitmask";
                // When the member is missing, the element keeps its default with ValueKind
                // Undefined and fails the check below.
                trigger.TryGetProperty("weekday_bitmask", out var bitmask);
                // A valid mask is 1..127; any other value gets the suggestion 62.
                if (bitmask.ValueKind != JsonValueKind.Number || !bitmask.TryGetInt32(out var mask) || mask < 1 || mask > 127)
                {
                    return Fail("PREFLIGHT_INVALID_WEEKDAY_BITMASK", $"Trigger '{key}': weekday_bitmask must be 1..127.", bitmaskPath,
                        Raw(trigger, "weekday_bitmask"), new SYSAFEN_FixSuggestion(bitmaskPath, 62));
                }

                var times = trigger.TryGetProperty("times_of_day", out var t) && t.ValueKind == JsonValueKind.Array
                    ? t.EnumerateArray().ToList()
                    : new List<JsonElement>();
                // A missing, non-array or empty times_of_day fails without a suggestion.
                if (times.Count == 0)
                {
                    return Fail("PREFLIGHT_INVALID_TIME_OF_DAY", $"Trigger '{key}' has no times_of_day.", $"/triggers/{i}/times_of_day",
                        Raw(trigger, "times_of_day"));
                }

                for (var j = 0; j < times.Count; j++)
                {
                    // A non-string entry is checked by its raw text, so the number 930 becomes
                    // '930' and can still be normalized.
                    var time = times[j].ValueKind == JsonValueKind.String ? times[j].GetString() : times[j].GetRawText();
                    if (!IsTimeOfDay(time))
                    {
                        return InvalidTime(key, $"/triggers/{i}/times_of_day/{j}", time);
                    }
                }

                var from = Str(trigger, "from_date");
                var to = Str(trigger, "to_date");
                // Trigger ranges are compared only when both dates parse; missing dates are
                // already reported as warnings.
                if (IsDate(from) && IsDate(to) && string.CompareOrdinal(from, to) > 0)
                {
                    return Fail("PREFLIGHT_DATE_RANGE_INVALID", $"Trigger '{key}': from_date {from} is after to_date {to}.",
                        $"/triggers/{i}/from_date", from,
                        new SYSAFEN_FixSuggestion($"/triggers/{i}/from_date", to),
                        new SYSAFEN_FixSuggestion($"/triggers/{i}/to_date", from));
                }
            }
            else if (type == "exit_time")
            {
                var time = Str(trigger, "time_of_day");
                if (!IsTimeOfDay(time))
                {
                    return InvalidTime(key, $"/triggers/{i}/time_of_day", time);
                }
            }
        }

        // 6. Exit-Trigger brauchen eine Leg Group
        for (var i = 0; i < triggers.Count; i++)
        {
            var legGroupKey = Str(triggers[i], "leg_group_key");
            // Runs after the time checks, so an exit trigger with both a bad time and an unknown
            // leg group reports the time.
            if (Str(triggers[i], "type") == "exit_time" && !legGroupKeys.Contains(legGroupKey ?? string.Empty))
            {
                var path = $"/triggers/{i}/leg_group_key";
                return Fail("PREFLIGHT_UNKNOWN_LEG_GROUP_KEY",
                    $"Trigger '{Str(triggers[i], "key")}': leg_group_key '{legGroupKey}' names no leg group.", path, legGroupKey,
                    OnlyKeyFix(path, legGroupKeys));
            }
        }

        // No ErrorCode is set, so IsOk is true.
        return new SYSAFEN_PreflightResult { Warnings = warnings, WarningObjects = warningObjects };

        SYSAFEN_PreflightResult InvalidTime(string? key, string path, string? time)
        {
            // A suggestion is attached only when the value can be read as a time.
            var fixedTime = NormalizeTimeOfDay(time);
            return Fail("PREFLIGHT_INVALID_TIME_OF_DAY", $"Trigger '{key}': time '{time}' is not HH:mm.", path, time,
                fixedTime == null ? Array.Empty<SYSAFEN_FixSuggestion>() : new[] { new SYSAFEN_FixSuggestion(path, fixedTime) });
        }
    }

    public static bool IsTimeOfDay(string? value)
    {
        return value != null && TimeOfDay.IsMatch(value);
    }

    // "9:30", "9.30", "0930", "09:30:00" -> "09:30"; null, wenn der Wert nicht als Uhrzeit lesbar ist.
    private static string? NormalizeTimeOfDay(string? value)
    {
        var match = LooseTimeOfDay.Match((value ?? string.Empty).Trim());
        if (!match.Success)
        {
            return null;
        }

        var hour = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var minute = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        // '930' is read as hour 9 and minute 30, giving '09:30'. '24:00' or '9:75' give null, so
        // no suggestion is made.
        return hour < 24 && minute < 60 ? $"{hour:00}:{minute:00}" : null;
    }

    /// <summary>
    /// Suggests a key only when exactly one candidate exists; with none or several, the right one
    /// cannot be known.
    /// </summary>
    private static SYSAFEN_FixSuggestion[] OnlyKeyFix(string path, IReadOnlyList<string> keys)
    {
        return keys.Count == 1 ? new[] { new SYSAFEN_FixSuggestion(path, keys[0]) } : Array.Empty<SYSAFEN_FixSuggestion>();
    }

    private static bool IsDate(string? value)
    {
        // Requires exact yyyy-MM-dd in the invariant culture; null or any other form gives false.
        return DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    private static List<JsonElement> Items(JsonElement root, string name)
    {
        // Non-object entries are skipped.
        return root.TryGetProperty(name, out var items) && items.ValueKind == JsonValueKind.Array
            ? items.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).ToList()
            : new List<JsonElement>();
    }

    private static string? Str(JsonElement obj, string name)
    {
        return obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private static object? Raw(JsonElement obj, string name)
    {
        // The element is returned boxed so ErrorDetails shows the original JSON value; the result
        // is null when the member is absent.
        return obj.TryGetProperty(name, out var value) ? value : null;
    }

    /// <summary>
    /// Serialized with the lowercase names path and value when ErrorDetails is written out.
    /// </summary>
    public sealed record SYSAFEN_FixSuggestion(
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("value")] object? Value);

    public sealed class SYSAFEN_PreflightResult
    {
        /// <summary>
        /// A result is OK exactly when no error code is set; warnings may be present either way.
        /// </summary>
        public bool IsOk => ErrorCode == null;
        public string? ErrorCode { get; init; }
        public string? ErrorMessage { get; init; }
        public object? ErrorDetails { get; init; }
        public IReadOnlyList<SYSAFEN_FixSuggestion> FixSuggestions { get; init; } = Array.Empty<SYSAFEN_FixSuggestion>();
        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
        public IReadOnlyList<object> WarningObjects { get; init; } = Array.Empty<object>();
    }
}
