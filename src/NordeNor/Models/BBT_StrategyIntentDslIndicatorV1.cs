using System.Text.Json;
using System.Text.Json.Serialization;

namespace NordeNor
{
    public sealed class BBT_StrategyIntentDslIndicatorV1
    {
        [JsonPropertyName("key")]
        public string Key { get; init; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; init; } = string.Empty;

        [JsonPropertyName("expect")]
        public bool? Expect { get; init; }

        // JSON-String mit der DSL (so liefert das LLM) oder bereits das normalisierte Objekt.
        [JsonPropertyName("dsl_json")]
        public JsonElement DslJson { get; init; }
    }
}
