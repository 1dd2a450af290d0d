/*
 * Renders a run summary as Markdown: a header list of run fields, then one table row per result.
 * The summary can be any object. It is serialized to JSON and read back with JsonDocument, so the
 * report depends only on the serialized property names: runId, model, temperature, total, passed,
 * failed and results, plus each result's test_name, pass, attempt, failed_checks, preflight_ok and
 * preflight_error_code. Missing values fall back to an empty string, zero or false.
 */
using System.Text;
using System.Text.Json;

namespace NordeNor;

public static class SYSAFEN_PromptEvalReportWriter
{
    public static string BuildReportMarkdown(object summary)
    {
        var summaryJson = JsonSerializer.Serialize(summary, new JsonSerializerOptions
        {
            WriteIndented = false
        });

        using var doc = JsonDocument.Parse(summaryJson);
        var root = doc.RootElement;

        var runId = root.TryGetProperty("runId", out var runIdEl) && runIdEl.ValueKind == JsonValueKind.String
            ? runIdEl.GetString() ?? ""
            : "";
        var model = root.TryGetProperty("model", out var modelEl) && modelEl.ValueKind == JsonValueKind.String
            ? modelEl.GetString() ?? ""
            : "";
        // Takes the element whatever its value kind and prints its text form, so a number appears
        // exactly as it was serialized.
        var temperature = root.TryGetProperty("temperature", out var tempEl)
            ? tempEl.ToString()
            : "";
        var total = root.TryGetProperty("total", out var totalEl) && totalEl.TryGetInt32(out var totalInt) ? totalInt : 0;
        var failed = root.TryGetProperty("failed", out var failedEl) && failedEl.TryGetInt32(out var failedInt) ? failedInt : 0;
        var passed = root.TryGetProperty("passed", out var passedEl) && passedEl.TryGetInt32(out var passedInt) ? passedInt : 0;

        var sb = new StringBuilder();
        sb.AppendLine("## Prompt Eval Report");
        sb.AppendLine();
        sb.AppendLine($"- **run_id**: `{runId}`");
        sb.AppendLine($"- **model**: `{model}`");
        sb.AppendLine($"- **temperature**: `{temperature}`");
        sb.AppendLine($"- **total**: {total}");
        sb.AppendLine($"- **passed**: {passed}");
        sb.AppendLine($"- **failed**: {failed}");
        sb.AppendLine();

        // The alignment row right-aligns the pass, attempt and preflight_ok columns.
        sb.AppendLine("| test_name | pass | attempt | failed_checks | preflight_ok | preflight_error_code |");
        sb.AppendLine("|---|---:|---:|---|---:|---|");

        if (root.TryGetProperty("results", out var resultsEl) &&
            resultsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in resultsEl.EnumerateArray())
            {
                var testName = r.TryGetProperty("test_name", out var tn) && tn.ValueKind == JsonValueKind.String
                    ? tn.GetString() ?? ""
                    : "";
                // pass and preflight_ok show as yes only for a JSON true; absent or non-boolean
                // values show as no.
                var pass = r.TryGetProperty("pass", out var pEl) && (pEl.ValueKind == JsonValueKind.True || pEl.ValueKind == JsonValueKind.False) && pEl.GetBoolean();
                var attempt = r.TryGetProperty("attempt", out var aEl) && aEl.TryGetInt32(out var aInt) ? aInt : 0;
                var preflightOk = r.TryGetProperty("preflight_ok", out var pfEl) && (pfEl.ValueKind == JsonValueKind.True || pfEl.ValueKind == JsonValueKind.False) && pfEl.GetBoolean();
                var preflightCode = r.TryGetProperty("preflight_error_code", out var pcEl) && pcEl.ValueKind == JsonValueKind.String
                    ? pcEl.GetString() ?? ""
                    : "";

                // Non-string entries in failed_checks are dropped before joining, so
                // ["min_triggers", 3] becomes "min_triggers".
                var failedChecksText = "";
                if (r.TryGetProperty("failed_checks", out var fcEl) && fcEl.ValueKind == JsonValueKind.Array)
                {
                    failedChecksText = string.Join(", ", fcEl.EnumerateArray()
                        .Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString()));
                }

                sb.AppendLine($"| {EscapePipe(testName)} | {(pass ? "yes" : "no")} | {attempt} | {EscapePipe(failedChecksText)} | {(preflightOk ? "yes" : "no")} | {EscapePipe(preflightCode)} |");
            }
        }

        sb.AppendLine();
        sb.AppendLine("Artefakte pro Test findest du im Run-Ordner unter `<testFolder>/...` (intent/spec/canonical/repaired).");

        return sb.ToString();
    }

    /// <summary>
    /// Escapes pipes so a value such as "a|b" cannot split a Markdown table cell; null becomes an
    /// empty string.
    /// </summary>
    private static string EscapePipe(string value)
    {
        return (value ?? string.Empty).Replace("|", "\\|");
    }
}
