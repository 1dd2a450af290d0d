/*
 * Accepts spec text as a version 1 strategy spec when its outer shape is right, and wraps a
 * detached copy of the root in SYSAFEN_StrategySpec. Checks on indicators, triggers and their
 * contents happen later, in preflight validation.
 */
using System.Text.Json;

namespace SYSAFEN_McpServer.Specs;

public sealed class SYSAFEN_StrategySpecParser
{
    private static readonly string[] ArrayFields = { "indicators", "triggers", "leg_groups", "legs" };

    public bool TryParseV1(
        string specJson,
        out SYSAFEN_StrategySpec? spec,
        out string? errorCode,
        out string? errorMessage,
        out object? errorDetails)
    {
        spec = null;
        // Preset so that every shape error without its own code reports SPEC_PARSE_ERROR; success
        // clears it.
        errorCode = "SPEC_PARSE_ERROR";
        errorDetails = null;

        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(specJson);
            // Cloned because the document is disposed when the try block ends.
            root = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            errorMessage = "Spec is not valid JSON: " + ex.Message;
            // The location comes from the JsonException, and either value may be null.
            errorDetails = new { line = ex.LineNumber, position = ex.BytePositionInLine };
            return false;
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            errorMessage = "Spec root must be a JSON object.";
            return false;
        }

        if (!root.TryGetProperty("version", out var version) ||
            version.ValueKind != JsonValueKind.String ||
            version.GetString() != "1")
        {
            errorCode = "SPEC_VERSION_UNSUPPORTED";
            errorMessage = "Spec version must be \"1\".";
            return false;
        }

        if (!root.TryGetProperty("strategy", out var strategy) || strategy.ValueKind != JsonValueKind.Object)
        {
            errorCode = "SPEC_STRATEGY_MISSING";
            errorMessage = "Spec has no 'strategy' object.";
            return false;
        }

        // These arrays are optional; only a member that is present but not an array fails.
        foreach (var field in ArrayFields)
        {
            if (root.TryGetProperty(field, out var value) && value.ValueKind != JsonValueKind.Array)
            {
                errorMessage = $"Spec field '{field}' must be an array.";
                errorDetails = new { field };
                return false;
            }
        }

        spec = new SYSAFEN_StrategySpec(root);
        errorCode = null;
        errorMessage = null;
        return true;
    }
}
