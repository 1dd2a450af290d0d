/*
 * Runs SYSAFEN_StrategySpecValidationPipeline over specs built from an intent and then edited. It
 * covers parse failures, preflight failures that have no repair, values the pipeline repairs
 * automatically, and a warning that still lets the spec pass. CanonicalizerTests imports
 * BuiltSpec, Execute and Trigger, so its cases start from the same spec.
 */
using System.Text.Json.Nodes;
using NordeNor;

namespace NordeNor.Tests;

public sealed class SpecValidationTests
{
    // A spec as the intent pipeline builds it: SPX, one weekday trigger at 10:30 on the default gate.
    internal static JsonObject BuiltSpec()
    {
        // Only the name, symbol, backtest dates and one schedule time are set; the second element
        // of Build's result is discarded, and each call yields a new object the test may edit
        // freely.
        var (specJson, _) = new SYSAFEN_StrategySpecBuilderFromIntent().Build(new BBT_StrategyIntentV1
        {
            StrategyName = "Test",
            Symbol = "SPX",
            BacktestStartDate = "2024-01-02",
            BacktestEndDate = "2024-06-28",
            Schedule = new BBT_StrategyIntentScheduleV1 { TimesOfDay = new[] { "10:30" } }
        });
        return JsonNode.Parse(specJson)!.AsObject();
    }

    /// <summary>
    /// Serializing first means the pipeline receives a string, so running it never changes the
    /// test's JsonNode.
    /// </summary>
    internal static SYSAFEN_SpecPipelineResult Execute(JsonNode spec) => new SYSAFEN_StrategySpecValidationPipeline().Execute(spec.ToJsonString());

    /// <summary>
    /// The node returned here is the live node inside spec, so assignments through it edit the spec
    /// itself; an index outside the array throws.
    /// </summary>
    internal static JsonNode Trigger(JsonObject spec, int index = 0) => spec["triggers"]![index]!;

    [Fact]
    public void BuiltSpec_PassesWithoutRepairs()
    {
        var result = Execute(BuiltSpec());

        Assert.True(result.ParseOk && result.PreflightOk, result.PreflightErrorMessage);
        Assert.Empty(result.AutoRepairs);
        Assert.Empty(result.PreflightWarnings);
    }

    /// <summary>
    /// The rows cover input that is not JSON, an array root, version 2, strategy given as a string,
    /// and triggers given as an object, each of which must fail at parsing with the listed code.
    /// </summary>
    [Theory]
    [InlineData("{not json", "SPEC_PARSE_ERROR")]
    [InlineData("[1]", "SPEC_PARSE_ERROR")]
    [InlineData("""{"version":"2","strategy":{}}""", "SPEC_VERSION_UNSUPPORTED")]
    [InlineData("""{"version":"1","strategy":"SPX"}""", "SPEC_STRATEGY_MISSING")]
    [InlineData("""{"version":"1","strategy":{},"triggers":{}}""", "SPEC_PARSE_ERROR")]
    public void MalformedSpec_FailsToParse(string specJson, string code)
    {
        var result = new SYSAFEN_StrategySpecValidationPipeline().Execute(specJson);

        Assert.False(result.ParseOk);
        Assert.Equal(code, result.ParseErrorCode);
    }

    [Fact]
    public void MissingSymbol_FailsWithoutRepair()
    {
        var spec = BuiltSpec();
        // An unknown symbol is reported as missing, and the pipeline does not try to repair it.
        spec["strategy"]!["symbol"] = "UNKNOWN";

        var result = Execute(spec);

        Assert.False(result.PreflightOk);
        Assert.Equal("PREFLIGHT_SYMBOL_MISSING", result.PreflightErrorCode);
        Assert.Empty(result.AutoRepairs);
    }

    [Fact]
    public void SwappedDatesAndTimeWrittenWithDot_AreAutoRepaired()
    {
        var spec = BuiltSpec();
        spec["strategy"]!["backtest_start_date"] = "2024-06-28";
        spec["strategy"]!["backtest_end_date"] = "2024-01-02";
        // "9.30" is repaired to "09:30" with a dot replaced and the hour padded, and the swapped
        // dates are put back in order; together these give three repair notes.
        Trigger(spec)["times_of_day"] = new JsonArray("9.30");

        var result = Execute(spec);

        Assert.True(result.PreflightOk, result.PreflightErrorMessage);
        Assert.Equal(3, result.AutoRepairs.Count);
        Assert.Contains(result.AutoRepairs, n => n.Contains("PREFLIGHT_DATE_RANGE_INVALID"));
        Assert.Contains(result.AutoRepairs, n => n.Contains("PREFLIGHT_INVALID_TIME_OF_DAY"));
        var repaired = JsonNode.Parse(result.RepairedSpecJson!)!;
        Assert.Equal("09:30", (string?)repaired["triggers"]![0]!["times_of_day"]![0]);
        Assert.Equal("2024-01-02", (string?)repaired["strategy"]!["backtest_start_date"]);
        Assert.Equal("2024-06-28", (string?)repaired["strategy"]!["backtest_end_date"]);
    }

    /// <summary>
    /// A bitmask of 0 is repaired to 62, and a from_date after the backtest end becomes the end
    /// date 2024-06-28.
    /// </summary>
    [Theory]
    [InlineData("weekday_bitmask", "0", "62")]
    [InlineData("from_date", "\"2024-07-01\"", "\"2024-06-28\"")]
    public void InvalidScheduleValue_IsAutoRepaired(string field, string invalid, string repairedValue)
    {
        var spec = BuiltSpec();
        Trigger(spec)[field] = JsonNode.Parse(invalid);

        var result = Execute(spec);

        Assert.True(result.PreflightOk, result.PreflightErrorMessage);
        // ToJsonString keeps JSON quoting, so the number 62 and a quoted date string can be
        // compared as text.
        Assert.Equal(repairedValue, JsonNode.Parse(result.RepairedSpecJson!)!["triggers"]![0]![field]!.ToJsonString());
    }

    [Fact]
    public void UnknownIndicatorKey_IsRepairedToTheOnlyIndicator_AndFailsWhenThereAreTwo()
    {
        var spec = BuiltSpec();
        // Because the built spec has only one indicator, the unknown key is repaired to gate_all.
        Trigger(spec)["indicator_key"] = "nope";

        var repaired = Execute(spec);
        Assert.True(repaired.PreflightOk, repaired.PreflightErrorMessage);
        Assert.Equal("gate_all", (string?)JsonNode.Parse(repaired.RepairedSpecJson!)!["triggers"]![0]!["indicator_key"]);

        // The spec still holds "nope", because Execute did not change it; with a second indicator
        // there are two candidates, so no repair is made and preflight fails.
        var second = spec["indicators"]![0]!.DeepClone();
        second["key"] = "other";
        // dsl_json is given as a JSON string, which the indicator model accepts as well as an
        // object.
        second["dsl_json"] = """{"dslSpec":{"outputType":"Decimal","expression":{"kind":"const","value":1.5}}}""";
        spec["indicators"]!.AsArray().Add(second);

        var failed = Execute(spec);
        Assert.False(failed.PreflightOk);
        Assert.Equal("PREFLIGHT_UNKNOWN_INDICATOR_KEY", failed.PreflightErrorCode);
    }

    [Fact]
    public void InvalidDslIndicator_FailsWithDslInvalid()
    {
        var spec = BuiltSpec();
        // Using "type" instead of "kind" makes the DSL preflight fail, and its message is passed
        // through in PreflightErrorMessage.
        spec["indicators"]![0]!["dsl_json"] = """{"dslSpec":{"outputType":"Bool","expression":{"type":"const","value":true}}}""";

        var result = Execute(spec);

        Assert.Equal("PREFLIGHT_DSL_INVALID", result.PreflightErrorCode);
        Assert.Contains("use 'kind', not 'type'", result.PreflightErrorMessage);
    }

    [Fact]
    public void WeekdayTriggerWithoutDates_PassesWithAWarning()
    {
        var spec = BuiltSpec();
        // Removing only from_date, with to_date still present, is enough to raise
        // SCHEDULE_DATES_MISSING as a warning instead of an error.
        Trigger(spec).AsObject().Remove("from_date");

        var result = Execute(spec);

        Assert.True(result.PreflightOk);
        Assert.Single(result.PreflightWarnings);
        // The warning objects are serialized so the test can search them for the warning code.
        Assert.Contains("SCHEDULE_DATES_MISSING", System.Text.Json.JsonSerializer.Serialize(result.PreflightWarningObjects));
    }
}
