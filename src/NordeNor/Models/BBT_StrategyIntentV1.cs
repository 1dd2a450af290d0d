/*
 * Defines the typed shape of the strategy intent JSON returned by the language model, with
 * snake_case wire names fixed by attributes. The executor deserializes it, rebuilds it with
 * normalized DSL indicators, and hands it to the spec builder.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NordeNor
{
    public sealed class BBT_StrategyIntentV1
    {
        [JsonPropertyName("strategy_name")]
        public string StrategyName { get; init; } = string.Empty;

        [JsonPropertyName("symbol")]
        public string Symbol { get; init; } = string.Empty;

        /// <summary>
        /// Backtest dates stay raw strings; nothing here parses or checks their format.
        /// </summary>
        [JsonPropertyName("backtest_start_date")]
        public string? BacktestStartDate { get; init; }

        [JsonPropertyName("backtest_end_date")]
        public string? BacktestEndDate { get; init; }

        [JsonPropertyName("schedule")]
        public BBT_StrategyIntentScheduleV1? Schedule { get; init; }

        // DSL-first
        [JsonPropertyName("dsl_indicators")]
        public IReadOnlyList<BBT_StrategyIntentDslIndicatorV1> DslIndicators { get; init; } = Array.Empty<BBT_StrategyIntentDslIndicatorV1>();

        /// <summary>
        /// List properties default to empty arrays, so an intent whose JSON omits them still
        /// enumerates as empty.
        /// </summary>
        [JsonPropertyName("assumptions")]
        public IReadOnlyList<string> Assumptions { get; init; } = Array.Empty<string>();

        [JsonPropertyName("unknowns")]
        public IReadOnlyList<string> Unknowns { get; init; } = Array.Empty<string>();
    }

    public sealed class BBT_StrategyIntentScheduleV1
    {
        [JsonPropertyName("from_date")]
        public string? FromDate { get; init; }

        [JsonPropertyName("to_date")]
        public string? ToDate { get; init; }

        /// <summary>
        /// The weekday selection is a nullable integer passed through untouched; its bit layout is
        /// not interpreted here.
        /// </summary>
        [JsonPropertyName("weekday_bitmask")]
        public int? WeekdayBitmask { get; init; }

        [JsonPropertyName("times_of_day")]
        public IReadOnlyList<string> TimesOfDay { get; init; } = Array.Empty<string>();

        [JsonPropertyName("schedule")]
        public string? Schedule { get; init; }

        [JsonPropertyName("fire_type")]
        public int? FireType { get; init; }
    }
}
