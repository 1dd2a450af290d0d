/*
 * Checks that SYSAFEN_PromptEvalEvaluator fails a test case and lists every check the execution
 * result breaks, in the evaluator's own order.
 */
using System.Text.Json;
using NordeNor;

namespace NordeNor.Tests;

public sealed class EvaluatorTests
{
    [Fact]
    public void EachCheckThatTheExecutionMisses_IsListedAsFailed()
    {
        var test = JsonSerializer.Deserialize<SYSAFEN_PromptEvalTestCase>(
            """{"test_name":"t","prompt":"p","checks":{"must_preflight_ok":false,"must_match_symbol":"SPX","min_indicators":1,"min_triggers":1,"max_auto_repairs":1,"max_canonicalizations":0}}""")!;
        var execution = new BBT_PromptEvalTestExecutionResult("t", "t", false, 2, """{"strategy":{"symbol":"NDX"},"triggers":[{}]}""",
            null, "X", "x", CanonicalizationCount: 1, AutoRepairCount: 2);

        var result = new SYSAFEN_PromptEvalEvaluator().Evaluate(test, execution);

        Assert.False(result.Pass);
        // Four of the six checks fail: 2 auto repairs against a maximum of 1, 1 canonicalization
        // against 0, symbol NDX instead of SPX, and no indicators against a minimum of 1.
        Assert.Equal(new[] { "max_auto_repairs", "max_canonicalizations", "must_match_symbol", "min_indicators" }, result.FailedChecks);
    }
}
