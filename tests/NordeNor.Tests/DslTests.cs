/*
 * Tests BBT_DslPreflight.TryValidateAndNormalize on DSL JSON strings built from text templates.
 * Valid recipes must pass and normalize to a DslSpec with EngineVersion "1", the expected
 * OutputType and an Expression. Normalizing that output a second time must return the identical
 * string. Faulty expressions must fail with an error that begins with the JSON path of the fault
 * and a description of it.
 */
using System.Text.Json;
using NordeNor;

namespace NordeNor.Tests;

public sealed class DslTests
{
    /// <summary>
    /// Close is the price source node inside every EMA and recipe; the EMA templates carry the
    /// CLOSE placeholder until Expand replaces it.
    /// </summary>
    private const string Close = """{"kind":"source","data_source":"SPX_MINUTE","field":"close"}""";
    private const string Ema8 = """{"kind":"ema","expr":CLOSE,"period":8}""";
    private const string Ema21 = """{"kind":"ema","expr":CLOSE,"period":21}""";

    /// <summary>
    /// Replace is ordinal and case-sensitive, so "OUTPUT" does not touch the template's own
    /// "outputType" key; the outputType values contain no "EXPR", so the order of the two
    /// replacements does not matter.
    /// </summary>
    private static string Wrapped(string outputType, string expression) =>
        """{"dslSpec":{"engineVersion":"1","outputType":"OUTPUT","expression":EXPR}}"""
            .Replace("OUTPUT", outputType).Replace("EXPR", Expand(expression));

    /// <summary>
    /// EMA8 and EMA21 must be expanded before CLOSE, because the EMA text they insert still holds
    /// the CLOSE placeholder.
    /// </summary>
    private static string Expand(string json) => json.Replace("EMA8", Ema8).Replace("EMA21", Ema21).Replace("CLOSE", Close);

    /// <summary>
    /// Each row pairs an input with the OutputType the normalized spec must carry. The Bool recipe
    /// holds when EMA8 was at or below EMA21 one minute earlier and is above it now. The division
    /// recipe turns a 40-minute rolling sum into a mean by dividing by 40. The last row has no
    /// dslSpec wrapper, capitalized keys and no engineVersion, yet it must still come back with
    /// EngineVersion "1".
    /// </summary>
    public static TheoryData<string, string> Recipes => new()
    {
        { Wrapped("Decimal", Ema8), "Decimal" },
        { Wrapped("Bool", """{"kind":"binary","op":"and","left":{"kind":"binary","op":"lte","left":{"kind":"shift","expr":EMA8,"offset":{"minutes":1}},"right":{"kind":"shift","expr":EMA21,"offset":{"minutes":1}}},"right":{"kind":"binary","op":"gt","left":EMA8,"right":EMA21}}"""), "Bool" },
        { Wrapped("Decimal", """{"kind":"binary","op":"div","left":{"kind":"rolling","op":"sum","expr":CLOSE,"window":{"unit":"minute","size":40}},"right":{"kind":"const","value":40}}"""), "Decimal" },
        { Wrapped("Decimal", """{"kind":"pct_change","expr":CLOSE,"offset":{"minutes":10}}"""), "Decimal" },
        { Wrapped("Decimal", """{"kind":"opening_range","expr":CLOSE,"minutes":15,"mode":"percent_of_open"}"""), "Decimal" },
        { Wrapped("Int", """{"kind":"if","condition":{"kind":"binary","op":"gt","left":EMA8,"right":EMA21},"then":{"kind":"const","value":1},"else":{"kind":"const","value":0}}"""), "Int" },
        // bare ID v1 spec, keys in other case, no engineVersion
        { Expand("""{"OutputType":"Decimal","Expression":EMA8}"""), "Decimal" },
    };

    [Theory]
    [MemberData(nameof(Recipes))]
    public void GuidanceRecipes_PassPreflight_AndComeBackCanonical(string dslJson, string outputType)
    {
        Assert.True(BBT_DslPreflight.TryValidateAndNormalize(dslJson, out var normalized, out var error), error);

        // Reading "DslSpec", "EngineVersion" and the other keys shows that normalization rewrites
        // keys from any input casing to the capitalized form.
        var spec = JsonDocument.Parse(normalized).RootElement.GetProperty("DslSpec");
        Assert.Equal("1", spec.GetProperty("EngineVersion").GetString());
        Assert.Equal(outputType, spec.GetProperty("OutputType").GetString());
        Assert.True(spec.TryGetProperty("Expression", out _));
        // Normalizing the normalized output again must give the same string, so normalization is
        // idempotent.
        Assert.True(BBT_DslPreflight.TryValidateAndNormalize(normalized, out var again, out _));
        Assert.Equal(normalized, again);
    }

    /// <summary>
    /// Each row gives an expression, its outputType and the start of the expected error; paths
    /// begin at $.expression and go down by property name, such as left, expr or window.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"ema","expr":{"kind":"const","value":1},"period":8}""", "Decimal", "$.expression: use 'kind', not 'type'")]
    [InlineData("""{"kind":"binary","op":"gt","left":{"kind":"sma"},"right":{"kind":"const","value":1}}""", "Bool", "$.expression.left.kind: unknown kind 'sma'")]
    [InlineData("""{"kind":"binary","op":"crosses","left":{"kind":"const","value":1},"right":{"kind":"const","value":2}}""", "Bool", "$.expression.op: unknown op 'crosses'")]
    [InlineData("""{"kind":"ema","expr":{"kind":"source","data_source":"SPX_MINUTE","field":"price"},"period":8}""", "Decimal", "$.expression.expr.field: unknown field 'price'")]
    [InlineData("""{"kind":"ema","expr":{"kind":"const","value":1},"period":8}""", "Bool", "$.expression: expression type Decimal does not fit outputType Bool")]
    [InlineData("""{"kind":"binary","op":"and","left":{"kind":"const","value":1},"right":{"kind":"const","value":true}}""", "Bool", "$.expression.left: must be Bool, not Int")]
    [InlineData("""{"kind":"rolling","op":"sum","expr":{"kind":"const","value":1},"window":{"unit":"hour","size":1}}""", "Decimal", "$.expression.window.unit: must be 'minute'")]
    public void FaultyDsl_FailsWithThePathAndTheFault(string expression, string outputType, string expected)
    {
        Assert.False(BBT_DslPreflight.TryValidateAndNormalize(Wrapped(outputType, expression), out _, out var error));
        // StartsWith lets the error carry more text after the path and the description of the
        // fault.
        Assert.StartsWith(expected, error);
    }

    [Fact]
    public void DslWithoutExpression_FailsInTheNormalizer()
    {
        // When no expression is present, the normalizer rejects the input; Contains is used
        // because this error is not checked for a path prefix.
        Assert.False(BBT_DslPreflight.TryValidateAndNormalize("""{"dslSpec":{"outputType":"Bool"}}""", out _, out var error));
        Assert.Contains("missing 'expression'", error);
    }
}
