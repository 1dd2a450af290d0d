/*
 * Returns a fixed German-language prompt block that spells out the strict wrapper shape of DSL
 * JSON, the allowed expression kinds, and ready-made recipes for EMA, crossings, rolling averages,
 * percentage change, opening range and 0/1 pulses.
 */
namespace NordeNor;

public static class BBT_DslIntentGuidance
{
    // WICHTIG:
    // Wir liefern konkrete DSL-Rezepte + erlaubte Tokens, damit das LLM nicht
    // versehentlich OHLC-Felder (open/high/low) für CrossAbove/CrossBelow nutzt.
    public static string GetGuidanceText()
    {
        // The closing quotes sit at column zero, so no indentation is stripped. In the cross-above
        // recipe, A moving from 99 to 101 while B stays at 100 gives LTE(99,100) and GT(101,100),
        // so the result is true. In the SMA recipe, the CONST divisor must equal the window size.
        return """
BBT DSL FORMAT (STRICT):
- dsl_json MUSS ein JSON-String sein, der diese Canonical Wrapper Struktur hat:
  {"dslSpec":{"engineVersion":"1","outputType":"Bool|Decimal|Int","expression":{...}}}
- In expression gilt: Feldname ist 'kind' (nicht 'type').
- Erlaubte kind (Auszug): const, source, unary, binary, if, shift, pct_change, rolling, ema, opening_range, session_value.
- source: {"kind":"source","data_source":"SPX_MINUTE","field":"close"}
- binary: {"kind":"binary","op":"gt|gte|lt|lte|eq|neq|and|or|add|sub|mul|div","left":...,"right":...}
- if: {"kind":"if","condition":(Bool),"then":(Expr),"else":(Expr)}

REZEPT: EMA(period)
- {"kind":"ema","expr":SOURCE_CLOSE,"period":8}

REZEPT: CROSS ABOVE (A kreuzt B nach oben) als Bool
- AND( LTE(SHIFT(A,1), SHIFT(B,1)), GT(A,B) )
- SHIFT(X,1): {"kind":"shift","expr":X,"offset":{"minutes":1}}

REZEPT: CROSS BELOW (A kreuzt B nach unten) als Bool
- AND( GTE(SHIFT(A,1), SHIFT(B,1)), LT(A,B) )

REZEPT: SMA over N minutes (z.B. 40min) als Decimal
- DIV( ROLLING_SUM(SOURCE_CLOSE, window=40min), CONST(40) )
- rolling sum: {"kind":"rolling","op":"sum","expr":SOURCE_CLOSE,"window":{"unit":"minute","size":40}}

REZEPT: pct_change letzte 10 Minuten (Bruch)
- {"kind":"pct_change","expr":SOURCE_CLOSE,"offset":{"minutes":10}}

REZEPT: opening range erste 15 Minuten (Bruch)
- {"kind":"opening_range","expr":SOURCE_CLOSE,"minutes":15,"mode":"percent_of_open"}

PULSE 0/1:
- Wenn du ein 0/1 Signal willst: outputType="Int" und expression ist if(... then const(1) else const(0)).

""";
    }
}
