/*
 * Supplies the JSON Schema that constrains structured model output for a strategy intent.
 * GetSchema hands out a parsed copy of the schema text embedded below.
 */
using System.Text.Json;

namespace NordeNor
{
    // Strict JSON Schema (OpenAI structured output) für BBT_StrategyIntentV1.
    // Strict mode: jede Property ist required, nullable Felder sind [T, "null"].
    public static class BBT_StrategyIntentV1Schema
    {
        /// <summary>
        /// Strict mode requires every listed property and sets additionalProperties to false at
        /// each object level. Optional values are written as a type union with null. dsl_json is a
        /// string here, so the DSL arrives as serialized JSON text.
        /// </summary>
        private const string SchemaJson = """
{
  "type": "object",
  "additionalProperties": false,
  "required": ["strategy_name", "symbol", "backtest_start_date", "backtest_end_date", "schedule", "dsl_indicators", "assumptions", "unknowns"],
  "properties": {
    "strategy_name": { "type": "string" },
    "symbol": { "type": "string" },
    "backtest_start_date": { "type": ["string", "null"] },
    "backtest_end_date": { "type": ["string", "null"] },
    "schedule": {
      "type": ["object", "null"],
      "additionalProperties": false,
      "required": ["from_date", "to_date", "weekday_bitmask", "times_of_day", "schedule", "fire_type"],
      "properties": {
        "from_date": { "type": ["string", "null"] },
        "to_date": { "type": ["string", "null"] },
        "weekday_bitmask": { "type": ["integer", "null"] },
        "times_of_day": { "type": "array", "items": { "type": "string" } },
        "schedule": { "type": ["string", "null"] },
        "fire_type": { "type": ["integer", "null"] }
      }
    },
    "dsl_indicators": {
      "type": "array",
      "items": {
        "type": "object",
        "additionalProperties": false,
        "required": ["key", "name", "expect", "dsl_json"],
        "properties": {
          "key": { "type": "string" },
          "name": { "type": "string" },
          "expect": { "type": ["boolean", "null"] },
          "dsl_json": { "type": "string" }
        }
      }
    },
    "assumptions": { "type": "array", "items": { "type": "string" } },
    "unknowns": { "type": "array", "items": { "type": "string" } }
  }
}
""";

        public static JsonElement GetSchema()
        {
            using var doc = JsonDocument.Parse(SchemaJson);
            // Parses on every call and clones the root so the element stays usable after the
            // document is disposed.
            return doc.RootElement.Clone();
        }
    }
}
