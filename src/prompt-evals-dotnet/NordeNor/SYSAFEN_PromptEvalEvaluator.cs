/*
 * Scores one test execution against the optional check values stored on its test case. Evaluate
 * reads each known check key through the tolerant ReadBool, ReadInt and ReadString helpers. For
 * checks about the generated spec, it parses the execution's SpecJson with helpers that turn
 * missing or invalid JSON into null or zero instead of throwing. Each failing check adds its key
 * name to a list in the fixed order the checks appear, and the result passes only when that list
 * is empty.
 */
using System.Text.Json;

namespace NordeNor;

public sealed class SYSAFEN_PromptEvalEvaluator
{
    public SYSAFEN_PromptEvalEvalResult Evaluate(
        SYSAFEN_PromptEvalTestCase testCase,
        BBT_PromptEvalTestExecutionResult execution)
    {
        if (testCase == null)
        {
            throw new ArgumentNullException(nameof(testCase));
        }

        if (execution == null)
        {
            throw new ArgumentNullException(nameof(execution));
        }

        var failed = new List<string>();

        // must_preflight_ok is the only check that is on by default. When the key is absent or
        // unreadable it counts as true, so a failed preflight fails the test unless the case sets
        // the key to false.
        var mustPreflightOk = ReadBool(testCase.Checks, "must_preflight_ok") ?? true;
        if (mustPreflightOk && !execution.PreflightOk)
        {
            failed.Add("must_preflight_ok");
        }

        // Limits are inclusive: with max_auto_repairs 2, a run with 2 repairs passes and a run
        // with 3 fails. A missing or non-integer limit skips the check.
        var maxAutoRepairs = ReadInt(testCase.Checks, "max_auto_repairs");
        if (maxAutoRepairs.HasValue && execution.AutoRepairCount > maxAutoRepairs.Value)
        {
            failed.Add("max_auto_repairs");
        }

        var maxCanonicalizations = ReadInt(testCase.Checks, "max_canonicalizations");
        if (maxCanonicalizations.HasValue && execution.CanonicalizationCount > maxCanonicalizations.Value)
        {
            failed.Add("max_canonicalizations");
        }

        // Both sides are trimmed and compared ignoring case. A spec with no readable
        // strategy.symbol compares as an empty string, so it fails any non-blank expectation.
        var mustMatchSymbol = ReadString(testCase.Checks, "must_match_symbol");
        if (!string.IsNullOrWhiteSpace(mustMatchSymbol))
        {
            var actualSymbol = TryReadSpecStrategySymbol(execution.SpecJson);
            var matches = string.Equals(
                (actualSymbol ?? string.Empty).Trim(),
                mustMatchSymbol.Trim(),
                StringComparison.OrdinalIgnoreCase);
            if (!matches)
            {
                failed.Add("must_match_symbol");
            }
        }

        // An unreadable spec counts as zero indicators, so min_indicators 1 fails for it, while
        // min_indicators 0 always passes; min_triggers below works the same way.
        var minIndicators = ReadInt(testCase.Checks, "min_indicators");
        if (minIndicators.HasValue)
        {
            var count = TryReadSpecArrayLength(execution.SpecJson, "indicators");
            if (count < minIndicators.Value)
            {
                failed.Add("min_indicators");
            }
        }

        var minTriggers = ReadInt(testCase.Checks, "min_triggers");
        if (minTriggers.HasValue)
        {
            var count = TryReadSpecArrayLength(execution.SpecJson, "triggers");
            if (count < minTriggers.Value)
            {
                failed.Add("min_triggers");
            }
        }

        return new SYSAFEN_PromptEvalEvalResult(failed.Count == 0, failed);
    }

    /// <summary>
    /// Check values that System.Text.Json deserializes into object arrive as JsonElement, hence the
    /// JsonElement branches next to the plain CLR type. String values such as "false" are accepted
    /// through bool.TryParse. Any other kind gives null, which the caller treats as not set.
    /// </summary>
    private static bool? ReadBool(Dictionary<string, object>? checks, string key)
    {
        if (checks == null || !checks.TryGetValue(key, out var raw) || raw == null)
        {
            return null;
        }

        if (raw is bool value)
        {
            return value;
        }

        if (raw is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (je.ValueKind == JsonValueKind.False)
            {
                return false;
            }

            if (je.ValueKind == JsonValueKind.String && bool.TryParse(je.GetString(), out var fromString))
            {
                return fromString;
            }
        }

        return null;
    }

    /// <summary>
    /// A JSON number must fit in Int32 with no fraction, so 2.5 gives null and the check is
    /// skipped. Numeric strings such as "3" are parsed too.
    /// </summary>
    private static int? ReadInt(Dictionary<string, object>? checks, string key)
    {
        if (checks == null || !checks.TryGetValue(key, out var raw) || raw == null)
        {
            return null;
        }

        if (raw is int i)
        {
            return i;
        }

        if (raw is long l)
        {
            return (int)l;
        }

        if (raw is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Number && je.TryGetInt32(out var fromNumber))
            {
                return fromNumber;
            }

            if (je.ValueKind == JsonValueKind.String && int.TryParse(je.GetString(), out var fromString))
            {
                return fromString;
            }
        }

        return null;
    }

    private static string? ReadString(Dictionary<string, object>? checks, string key)
    {
        if (checks == null || !checks.TryGetValue(key, out var raw) || raw == null)
        {
            return null;
        }

        if (raw is string s)
        {
            return s;
        }

        if (raw is JsonElement je && je.ValueKind == JsonValueKind.String)
        {
            return je.GetString();
        }

        return null;
    }

    /// <summary>
    /// Returns strategy.symbol only when strategy is an object and symbol is a JSON string. Any
    /// parse error is swallowed and yields null.
    /// </summary>
    private static string? TryReadSpecStrategySymbol(string? specJson)
    {
        if (string.IsNullOrWhiteSpace(specJson))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(specJson);
            if (!doc.RootElement.TryGetProperty("strategy", out var strategy) ||
                strategy.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!strategy.TryGetProperty("symbol", out var symbol) ||
                symbol.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return symbol.GetString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the element count of the named top-level array. It returns 0 when the spec is blank,
    /// is not valid JSON, lacks the property, or holds a non-array there.
    /// </summary>
    private static int TryReadSpecArrayLength(string? specJson, string arrayName)
    {
        if (string.IsNullOrWhiteSpace(specJson))
        {
            return 0;
        }

        try
        {
            using var doc = JsonDocument.Parse(specJson);
            if (!doc.RootElement.TryGetProperty(arrayName, out var array) ||
                array.ValueKind != JsonValueKind.Array)
            {
                return 0;
            }

            return array.GetArrayLength();
        }
        catch
        {
            return 0;
        }
    }
}
