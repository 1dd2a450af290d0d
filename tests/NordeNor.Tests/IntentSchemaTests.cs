/*
 * Uses reflection to tie the schema from BBT_StrategyIntentV1Schema to the intent classes. At the
 * root, for schedule and for each dsl_indicators item, the schema's properties and required lists
 * must equal the JsonPropertyName values of the matching class. additionalProperties must also be
 * false.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using NordeNor;

namespace NordeNor.Tests;

public sealed class IntentSchemaTests
{
    [Fact]
    public void Schema_ListsAndRequiresExactlyTheIntentJsonNames_AtEachLevel()
    {
        var schema = BBT_StrategyIntentV1Schema.GetSchema();
        var schedule = schema.GetProperty("properties").GetProperty("schedule");
        var indicator = schema.GetProperty("properties").GetProperty("dsl_indicators").GetProperty("items");

        foreach (var (level, type) in new[] { (schema, typeof(BBT_StrategyIntentV1)), (schedule, typeof(BBT_StrategyIntentScheduleV1)), (indicator, typeof(BBT_StrategyIntentDslIndicatorV1)) })
        {
            // Every public property needs a JsonPropertyName attribute, because a missing one
            // makes the null-forgiven lookup throw; sorting both sides compares the names without
            // regard to order.
            var names = type.GetProperties().Select(p => p.GetCustomAttribute<JsonPropertyNameAttribute>()!.Name).OrderBy(n => n).ToArray();
            Assert.Equal(names, level.GetProperty("properties").EnumerateObject().Select(p => p.Name).OrderBy(n => n).ToArray());
            Assert.Equal(names, level.GetProperty("required").EnumerateArray().Select(p => p.GetString()).OrderBy(n => n).ToArray());
            Assert.False(level.GetProperty("additionalProperties").GetBoolean());
        }
    }
}
