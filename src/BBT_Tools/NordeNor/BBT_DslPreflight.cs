/*
 * Checks a DSL JSON string in two steps. The parsed document is first normalized into its
 * canonical config form. That form is then parsed as a spec only to prove it is accepted, and the
 * parsed spec is discarded. Any exception becomes the error text and a false return.
 */
using System.Text.Json;
using BestBackTester;
using BBT_McpServer.Specs;

namespace NordeNor;

public static class BBT_DslPreflight
{
    // Puristischer Preflight OHNE ValidationPipeline:
    // - canonicalize (ID v1 -> Wrapper/PascalCase)
    // - parse (BBT_DslSpec.ParseFromConfigJson)
    public static bool TryValidateAndNormalize(string dslJson, out string normalizedDslJson, out string error)
    {
        // If the spec parse fails, this already holds the normalized text rather than the input.
        normalizedDslJson = dslJson ?? string.Empty;
        error = null;

        if (string.IsNullOrWhiteSpace(dslJson))
        {
            error = "dsl_json is empty.";
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(dslJson);
            var raw = doc.RootElement.Clone();

            normalizedDslJson = BBT_DslConfigNormalizer.NormalizeDslConfigJson(raw);

            _ = BBT_DslSpec.ParseFromConfigJson(normalizedDslJson);

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
