/*
 * Checks each rewrite the spec pipeline's canonicalizer makes. Every test starts from the same
 * one-trigger spec from SpecValidationTests.BuiltSpec and changes it with JsonNode edits. It then
 * runs the spec through Execute and reads back CanonicalSpecJson or RepairedSpecJson together with
 * the Canonicalizations and AutoRepairs notes. Most tests also require exactly one
 * canonicalization note that names the key which was moved or dropped. The last two tests combine
 * auto-repair with canonicalization, and check that an error path refers to the spec that is
 * returned.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using static NordeNor.Tests.SpecValidationTests;

namespace NordeNor.Tests;

// Each rule of the canonicalizer, through the validation pipeline.
public sealed class CanonicalizerTests
{
    [Fact]
    public void SecondGate_IsDropped_AndItsTriggersPointAtTheFirst()
    {
        var spec = BuiltSpec();
        // DeepClone is needed because a JsonNode can belong to only one parent, so the built gate
        // cannot be added to the array a second time.
        var gate = spec["indicators"]![0]!.DeepClone();
        gate["key"] = "gate_two";
        spec["indicators"]!.AsArray().Add(gate);
        // Pointing the trigger at the copy means the canonicalizer has to rewrite the reference
        // when it drops the second gate.
        Trigger(spec)["indicator_key"] = "gate_two";

        var result = Execute(spec);

        var canonical = JsonNode.Parse(result.CanonicalSpecJson!)!.AsObject();
        // The trigger now refers to gate_all, the first gate, and only that gate is left in
        // indicators.
        Assert.Equal("gate_all", (string?)Trigger(canonical)["indicator_key"]);
        Assert.Single(canonical["indicators"]!.AsArray());
        Assert.Contains("gate_two", Assert.Single(result.Canonicalizations));
    }

    [Fact]
    public void EveryMinuteTriggerNamedLikeATime_BecomesAWeekdayPoint()
    {
        var spec = BuiltSpec();
        // This replaces every trigger with one every_minute trigger whose key, entry_10_30, has to
        // be read as the time 10:30.
        spec["triggers"] = new JsonArray(JsonNode.Parse("""{"key":"entry_10_30","type":"every_minute","indicator_key":"gate_all","from_date":"2024-01-02","to_date":"2024-06-28"}"""));

        var result = Execute(spec);

        var trigger = Trigger(JsonNode.Parse(result.CanonicalSpecJson!)!.AsObject());
        Assert.Equal("weekday", (string?)trigger["type"]);
        Assert.Equal("[\"10:30\"]", trigger["times_of_day"]!.ToJsonString());
        // The canonical weekday trigger carries the bitmask value 62, and the resulting spec must
        // still pass preflight.
        Assert.Equal(62, (int)trigger["weekday_bitmask"]!);
        Assert.Single(result.Canonicalizations);
        Assert.True(result.PreflightOk, result.PreflightErrorMessage);
    }

    [Fact]
    public void WeekdayTriggersOnTheSameHost_AreMergedWithSortedTimes()
    {
        var spec = BuiltSpec();
        // The clone keeps indicator_key gate_all, so both weekday triggers sit on the same
        // indicator and are merged.
        var second = Trigger(spec).DeepClone();
        second["key"] = "t_second";
        second["times_of_day"] = new JsonArray("09:30", "10:30");
        spec["triggers"]!.AsArray().Add(second);

        var result = Execute(spec);

        var triggers = JsonNode.Parse(result.CanonicalSpecJson!)!["triggers"]!.AsArray();
        // Merging ["10:30"] with ["09:30","10:30"] gives one trigger with the times sorted and
        // 10:30 listed only once.
        Assert.Equal("[\"09:30\",\"10:30\"]", Assert.Single(triggers)!["times_of_day"]!.ToJsonString());
        Assert.Contains("t_second", Assert.Single(result.Canonicalizations));
    }

    [Fact]
    public void ExitTimeTrigger_MovesIntoItsLegGroupsEarlyExit()
    {
        var spec = BuiltSpec();
        // The leg group starts without early_exit, so any early_exit in the result must come from
        // the moved trigger.
        spec["leg_groups"] = new JsonArray(JsonNode.Parse("""{"key":"lg_main"}"""));
        spec["triggers"]!.AsArray().Add(JsonNode.Parse("""{"key":"t_exit","type":"exit_time","time_of_day":"15:45","leg_group_key":"lg_main"}"""));

        var result = Execute(spec);

        var canonical = JsonNode.Parse(result.CanonicalSpecJson!)!;
        Assert.Single(canonical["triggers"]!.AsArray());
        // Only time_of_day moves into early_exit, and the exit_time trigger itself disappears from
        // triggers.
        Assert.Equal("{\"time_of_day\":\"15:45\"}", canonical["leg_groups"]![0]!["early_exit"]!.ToJsonString());
        Assert.Contains("t_exit", Assert.Single(result.Canonicalizations));
    }

    [Fact]
    public void PartialExitAllocation_BecomesTheTargetWeightLeft()
    {
        var spec = BuiltSpec();
        // An allocation_pct of 25 means a quarter of the position exits at 15:45.
        spec["leg_groups"] = new JsonArray(JsonNode.Parse("""{"key":"lg_main","early_exit":{"time_of_day":"15:45","allocation_pct":25}}"""));

        var result = Execute(spec);

        // The result is read from RepairedSpecJson: an exit of 25 percent leaves 1 − 25/100 = 0.75
        // as target_weight, and allocation_pct no longer appears.
        Assert.Equal("{\"time_of_day\":\"15:45\",\"target_weight\":0.75}", JsonNode.Parse(result.RepairedSpecJson!)!["leg_groups"]![0]!["early_exit"]!.ToJsonString());
        Assert.Single(result.Canonicalizations);
    }

    [Fact]
    public void ExitTimeTriggerNamingNoLegGroup_FailsWithoutGroups_AndWithOneIsRepairedThenMoved()
    {
        var spec = BuiltSpec();
        // At this point the spec has no leg_groups, so the unknown key "missing" has nothing it
        // could be repaired to.
        spec["triggers"]!.AsArray().Add(JsonNode.Parse("""{"key":"t_exit","type":"exit_time","time_of_day":"15:45","leg_group_key":"missing"}"""));

        var failed = Execute(spec);
        Assert.Equal("PREFLIGHT_UNKNOWN_LEG_GROUP_KEY", failed.PreflightErrorCode);

        // The same spec can be reused because Execute passes the pipeline a serialized string, so
        // the failed run left the JsonObject unchanged.
        spec["leg_groups"] = new JsonArray(JsonNode.Parse("""{"key":"lg_main"}"""));
        var repaired = Execute(spec);

        Assert.True(repaired.PreflightOk, repaired.PreflightErrorMessage);
        // There is one repair, which points the key at lg_main, and after it the trigger is moved
        // into that group's early_exit.
        Assert.Single(repaired.AutoRepairs);
        var final = JsonNode.Parse(repaired.RepairedSpecJson!)!;
        Assert.Single(final["triggers"]!.AsArray());
        Assert.Equal("15:45", (string?)final["leg_groups"]![0]!["early_exit"]!["time_of_day"]);
    }

    [Fact]
    public void ExitTimeTriggerMovedAfterRepair_ReportsThePreflightErrorOfTheReturnedSpec()
    {
        var spec = BuiltSpec();
        spec["leg_groups"] = new JsonArray(JsonNode.Parse("""{"key":"lg_main"}"""));
        // The exit trigger is inserted at index 0 with a dotted time, which pushes the weekday
        // trigger to index 1.
        spec["triggers"]!.AsArray().Insert(0, JsonNode.Parse("""{"key":"t_exit","type":"exit_time","time_of_day":"15.45","leg_group_key":"lg_main"}"""));
        // Emptying the weekday trigger's times leaves a preflight error that no repair can clear.
        Trigger(spec, 1)["times_of_day"] = new JsonArray();

        var result = Execute(spec);

        Assert.Equal("PREFLIGHT_INVALID_TIME_OF_DAY", result.PreflightErrorCode);
        Assert.Single(JsonNode.Parse(result.RepairedSpecJson!)!["triggers"]!.AsArray());
        // Once the exit trigger has moved out, the weekday trigger is at index 0 of the returned
        // spec, so the error path reads /triggers/0 rather than the input's /triggers/1.
        Assert.Contains("\"path\":\"/triggers/0/times_of_day\"", JsonSerializer.Serialize(result.PreflightErrorDetails));
    }
}
