/*
 * Parses a strategy spec JSON, runs a fixed series of canonicalizers, validates it with preflight,
 * tries up to two rounds of auto-repair, then runs two more canonicalizers and packs the outcome
 * into SYSAFEN_SpecPipelineResult. Every rewrite is parsed again before it is accepted, so each
 * later step sees the latest spec. ExecuteWithLoggingAsync wraps Execute, writes JSONL pipeline
 * events and stores the canonical and repaired spec texts under the test folder. The result type
 * is built only through its ParseError and FromSuccess factories.
 */
using SYSAFEN_McpServer.Specs;
using SYSAFEN_McpServer.Specs.Validation;

namespace NordeNor;

public sealed class SYSAFEN_StrategySpecValidationPipeline
{
    /// <summary>
    /// One parser and one preflight validator are created per pipeline instance and reused for
    /// every parse and validation in Execute.
    /// </summary>
    private readonly SYSAFEN_StrategySpecParser _parser = new();
    private readonly SYSAFEN_StrategySpecPreflightValidator _preflightValidator = new();

    /// <summary>
    /// Writes a start event first, then either a parse-error event before returning, or the two
    /// spec artifacts followed by a done event with the preflight outcome and notes.
    /// </summary>
    public async Task<SYSAFEN_SpecPipelineResult> ExecuteWithLoggingAsync(
        string specJson,
        string testFolder,
        SYSAFEN_PromptEvalJsonlEventWriter events,
        BBT_PromptEvalArtifactStore artifacts)
    {
        // Only the logging collaborators are checked here; an empty specJson is handled by Execute
        // as a parse error.
        if (events == null) throw new ArgumentNullException(nameof(events));
        if (artifacts == null) throw new ArgumentNullException(nameof(artifacts));

        await events.WriteEventAsync("pipeline_step", new { test = testFolder, step = "spec_parse_start" });

        var result = Execute(specJson);

        if (!result.ParseOk)
        {
            await events.WriteEventAsync("pipeline_step", new
            {
                test = testFolder,
                step = "spec_parse_error",
                parse_error_code = result.ParseErrorCode,
                parse_error_message = result.ParseErrorMessage,
                parse_error_details = result.ParseErrorDetails
            });

            return result;
        }

        // Artifacts are written only after a successful parse, with a null text replaced by an
        // empty string.
        await artifacts.WriteTextAsync($"{testFolder}/canonical_spec.json", result.CanonicalSpecJson ?? string.Empty);
        await artifacts.WriteTextAsync($"{testFolder}/repaired_spec.json", result.RepairedSpecJson ?? string.Empty);

        await events.WriteEventAsync("pipeline_step", new
        {
            test = testFolder,
            step = "spec_pipeline_done",
            preflight_ok = result.PreflightOk,
            canonicalizations = result.Canonicalizations,
            auto_repairs = result.AutoRepairs,
            preflight_error_code = result.PreflightErrorCode,
            preflight_error_message = result.PreflightErrorMessage
        });

        return result;
    }

    public SYSAFEN_SpecPipelineResult Execute(string specJson)
    {
        // Blank input returns SPEC_PARSE_ERROR without calling the parser.
        if (string.IsNullOrWhiteSpace(specJson))
        {
            return SYSAFEN_SpecPipelineResult.ParseError("SPEC_PARSE_ERROR", "spec_json darf nicht leer sein.", null);
        }

        if (!_parser.TryParseV1(specJson, out var spec, out var parseCode, out var parseMsg, out var details))
        {
            // If the parser leaves the code or message null, generic values are filled in so the
            // result always carries both.
            return SYSAFEN_SpecPipelineResult.ParseError(parseCode ?? "SPEC_PARSE_ERROR", parseMsg ?? "Spec parse failed.", details);
        }

        var canon = new List<string>();
        var auto = new List<string>();

        // ---- Canonicalize FIRST (hosts, gates, schedule duplicates...)
        var root = spec!.RootRaw;
        // currentRaw always holds the raw text of the latest accepted spec from this first phase
        // and becomes CanonicalSpecJson.
        var currentRaw = root.GetRawText();

        try
        {
            // Each step follows the same pattern: if the canonicalizer changes something, its
            // notes are kept and its output is parsed again. A parse failure returns
            // SPEC_CANONICALIZE_FAILED, even though the input spec parsed. The order is gates,
            // then schedule names, then schedule hosts, then exit times.
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeRedundantGateIndicators(currentRaw, out var canonGateRaw, out var gateNotes))
            {
                canon.AddRange(gateNotes);
                if (!_parser.TryParseV1(canonGateRaw, out spec, out parseCode, out parseMsg, out details))
                {
                    return SYSAFEN_SpecPipelineResult.ParseError("SPEC_CANONICALIZE_FAILED", "Canonicalizer produced invalid spec (gate).", null);
                }
                root = spec!.RootRaw;
                currentRaw = root.GetRawText();
            }

            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeEveryMinuteScheduleNamedLikeTimeToWeekdayPoint(currentRaw, out var canonSchedRaw, out var schedNotes))
            {
                canon.AddRange(schedNotes);
                if (!_parser.TryParseV1(canonSchedRaw, out spec, out parseCode, out parseMsg, out details))
                {
                    return SYSAFEN_SpecPipelineResult.ParseError("SPEC_CANONICALIZE_FAILED", "Canonicalizer produced invalid spec (schedule name).", null);
                }
                root = spec!.RootRaw;
                currentRaw = root.GetRawText();
            }

            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeRedundantScheduleHosts(currentRaw, out var canonHostRaw, out var hostNotes))
            {
                canon.AddRange(hostNotes);
                if (!_parser.TryParseV1(canonHostRaw, out spec, out parseCode, out parseMsg, out details))
                {
                    return SYSAFEN_SpecPipelineResult.ParseError("SPEC_CANONICALIZE_FAILED", "Canonicalizer produced invalid spec (schedule host).", null);
                }
                root = spec!.RootRaw;
                currentRaw = root.GetRawText();
            }
            
            // The exit-time conversion also runs again after auto-repair, because a repair can
            // bring back exit-time triggers.
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeExitTimeTriggersToLegGroupEarlyExit(currentRaw, out var canonExitRaw, out var exitNotes))
            {
                canon.AddRange(exitNotes);
                if (!_parser.TryParseV1(canonExitRaw, out spec, out parseCode, out parseMsg, out details))
                {
                    return SYSAFEN_SpecPipelineResult.ParseError("SPEC_CANONICALIZE_FAILED", "Canonicalizer produced invalid spec (exit time).", null);
                }
                root = spec!.RootRaw;
                currentRaw = root.GetRawText();
            }
        }
        catch
        {
            // Best-effort: unknown-schema / edge cases should not break preflight path.
        }

        // ---- Preflight validate and auto-repair if needed
        var pf = _preflightValidator.Validate(spec);
        // repairedSpecJson stays null unless auto-repair or a later canonicalizer produces an
        // accepted rewrite. An exception from the first phase is swallowed, and the pipeline
        // continues with the state reached so far.
        string? repairedSpecJson = null;

        if (!pf.IsOk)
        {
            // There are at most two repair rounds. The loop stops early when preflight passes,
            // when no fix suggestion applies, or when the repaired JSON does not parse; in that
            // last case the previous spec and preflight result stay in effect. For example, if
            // round one fixes one issue and validation still fails, round two tries again, and
            // whatever result follows is reported.
            for (var attempt = 1; attempt <= 2 && !pf.IsOk; attempt++)
            {
                if (!SYSAFEN_StrategySpecAutoRepair.TryApplyFixSuggestions(spec!, pf, out var repairedRaw, out var repairedNotes))
                {
                    break;
                }

                auto.AddRange(repairedNotes);

                if (!_parser.TryParseV1(repairedRaw, out var repairedSpec, out parseCode, out parseMsg, out details))
                {
                    break;
                }

                spec = repairedSpec;
                // A repaired text is stored only after it parses, so repairedSpecJson never holds
                // unparseable output from this loop.
                repairedSpecJson = repairedRaw;

                pf = _preflightValidator.Validate(spec);
            }
        }

        // Canonicalize AFTER auto-repair (e.g., exit-by-time -> LegGroup.early_exit).
        try
        {
            // The base text is the newest accepted one: the repair output if there was any,
            // otherwise the canonical text.
            var baseRaw = repairedSpecJson ?? currentRaw;

            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeExitTimeTriggersToLegGroupEarlyExit(baseRaw, out var exitCanonRaw, out var exitCanonNotes))
            {
                canon.AddRange(exitCanonNotes);
                // Unlike the first phase, a canonicalizer output that fails to parse is ignored
                // here, and the previous spec and preflight result are kept.
                if (_parser.TryParseV1(exitCanonRaw, out var exitCanonSpec, out _, out _, out _))
                {
                    spec = exitCanonSpec;
                    repairedSpecJson = exitCanonRaw;

                    pf = _preflightValidator.Validate(spec);
                }
            }

            // Reading repairedSpecJson again lets this step build on the exit-time rewrite when
            // that rewrite was accepted.
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizePartialExitAllocationsToTargetWeight(repairedSpecJson ?? currentRaw, out var partialCanonRaw, out var partialCanonNotes))
            {
                canon.AddRange(partialCanonNotes);
                if (_parser.TryParseV1(partialCanonRaw, out var partialCanonSpec, out _, out _, out _))
                {
                    spec = partialCanonSpec;
                    repairedSpecJson = partialCanonRaw;

                    pf = _preflightValidator.Validate(spec);
                }
            }
        }
        catch
        {
            // Best-effort: canonicalizer must not break the pipeline.
        }

        // Notes are de-duplicated ignoring case, keeping the first occurrence, so repeated notes
        // from the two exit-time passes collapse to one. RepairedSpecJson equals the canonical
        // text when nothing after the first phase changed it.
        return SYSAFEN_SpecPipelineResult.FromSuccess(
            canonicalSpecJson: currentRaw,
            repairedSpecJson: repairedSpecJson ?? currentRaw,
            canonicalizations: canon.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            autoRepairs: auto.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            preflight: pf);
    }
}

/// <summary>
/// Immutable outcome of the pipeline; the private init setters allow values to be set only inside
/// the two factory methods.
/// </summary>
public sealed class SYSAFEN_SpecPipelineResult
{
    public bool ParseOk { get; private init; }

    public string? ParseErrorCode { get; private init; }
    public string? ParseErrorMessage { get; private init; }
    public object? ParseErrorDetails { get; private init; }

    public string? CanonicalSpecJson { get; private init; }
    public string? RepairedSpecJson { get; private init; }

    public bool PreflightOk { get; private init; }

    public string? PreflightErrorCode { get; private init; }
    public string? PreflightErrorMessage { get; private init; }
    public object? PreflightErrorDetails { get; private init; }

    public IReadOnlyList<string> Canonicalizations { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<string> AutoRepairs { get; private init; } = Array.Empty<string>();

    public IReadOnlyList<string> PreflightWarnings { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<object> PreflightWarningObjects { get; private init; } = Array.Empty<object>();

    /// <summary>
    /// For a parse error, both spec texts stay null, PreflightOk stays false and all note lists are
    /// empty.
    /// </summary>
    public static SYSAFEN_SpecPipelineResult ParseError(string errorCode, string errorMessage, object? errorDetails)
    {
        return new SYSAFEN_SpecPipelineResult
        {
            ParseOk = false,
            ParseErrorCode = errorCode,
            ParseErrorMessage = errorMessage,
            ParseErrorDetails = errorDetails
        };
    }

    /// <summary>
    /// Copies the preflight outcome, turning the warning collections into arrays.
    /// </summary>
    public static SYSAFEN_SpecPipelineResult FromSuccess(
        string canonicalSpecJson,
        string repairedSpecJson,
        IReadOnlyList<string> canonicalizations,
        IReadOnlyList<string> autoRepairs,
        SYSAFEN_StrategySpecPreflightValidator.SYSAFEN_PreflightResult preflight)
    {
        return new SYSAFEN_SpecPipelineResult
        {
            ParseOk = true,
            CanonicalSpecJson = canonicalSpecJson,
            RepairedSpecJson = repairedSpecJson,
            Canonicalizations = canonicalizations,
            AutoRepairs = autoRepairs,
            PreflightOk = preflight.IsOk,
            PreflightErrorCode = preflight.ErrorCode,
            PreflightErrorMessage = preflight.ErrorMessage,
            PreflightErrorDetails = preflight.ErrorDetails,
            PreflightWarnings = preflight.Warnings.ToArray(),
            PreflightWarningObjects = preflight.WarningObjects.ToArray()
        };
    }
}
