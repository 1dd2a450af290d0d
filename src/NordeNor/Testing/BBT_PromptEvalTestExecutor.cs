/*
 * Runs one prompt-eval test. It asks the language model for a strategy intent, checks and
 * normalizes the intent's DSL indicators, builds a strategy spec, and runs that spec through the
 * validation pipeline, retrying with a repair prompt up to two times. Every step writes artifacts
 * into a per-test folder named by the slug and emits JSONL events. A DSL preflight failure or a
 * failed pipeline leads to a repair attempt, while an unparseable intent ends the loop at once.
 * The returned record reports the final attempt and the last pipeline outcome, if any ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace NordeNor
{
    public sealed class BBT_PromptEvalTestExecutor
    {
        private readonly BBT_OpenAiResponsesClient _openAi;
        private readonly SYSAFEN_StrategySpecBuilderFromIntent _builder;
        private readonly SYSAFEN_StrategySpecValidationPipeline _validator;
        private readonly SYSAFEN_PromptEvalJsonlEventWriter _events;
        private readonly BBT_PromptEvalArtifactStore _artifacts;
        private readonly BBT_OpenAiConfig _openAiConfig;

        /// <summary>
        /// Every dependency is required, so a null one fails construction rather than the first
        /// test run.
        /// </summary>
        public BBT_PromptEvalTestExecutor(
            BBT_OpenAiResponsesClient openAi,
            SYSAFEN_StrategySpecBuilderFromIntent builder,
            SYSAFEN_StrategySpecValidationPipeline validator,
            SYSAFEN_PromptEvalJsonlEventWriter events,
            BBT_PromptEvalArtifactStore artifacts,
            BBT_OpenAiConfig openAiConfig)
        {
            _openAi = openAi ?? throw new ArgumentNullException(nameof(openAi));
            _builder = builder ?? throw new ArgumentNullException(nameof(builder));
            _validator = validator ?? throw new ArgumentNullException(nameof(validator));
            _events = events ?? throw new ArgumentNullException(nameof(events));
            _artifacts = artifacts ?? throw new ArgumentNullException(nameof(artifacts));
            _openAiConfig = openAiConfig ?? throw new ArgumentNullException(nameof(openAiConfig));
        }

        /// <summary>
        /// Returns a success result from the first attempt whose pipeline passes both parse and
        /// preflight. Otherwise it returns a failed result carrying the last attempt number, the
        /// last spec and the last pipeline result, any of which may be null.
        /// </summary>
        public async Task<BBT_PromptEvalTestExecutionResult> ExecuteAsync(SYSAFEN_PromptEvalTestCase test)
        {
            if (test == null) throw new ArgumentNullException(nameof(test));

            // Names that reduce to the same key, such as "RSI Cross #1" and "rsi-cross-1", both
            // map to "rsi_cross_1" and share one folder.
            var testFolder = BBT_Slug.ToKey(test.TestName, fallback: "test");
            await _events.WriteEventAsync("test_start", new { test_name = test.TestName });
            await _artifacts.WriteTextAsync($"{testFolder}/prompt.txt", test.Prompt);

            // These carry state across attempts: the previous raw model output feeds the repair
            // prompt, and the last spec, pipeline result and attempt number feed the result after
            // the loop.
            string? lastIntentJsonText = null;
            string? lastSpecJson = null;
            SYSAFEN_SpecPipelineResult? lastPipelineResult = null;
            var lastAttempt = 0;

            // Holds the DSL errors of the most recent attempt for the next repair prompt; an empty
            // list leaves the DSL error section out.
            var lastDslPreflightErrors = new List<string>();

            // Fetched once and sent with every model call, so all attempts target the same intent
            // structure.
            var schema = BBT_StrategyIntentV1Schema.GetSchema();

            // Attempt 0 = initial. Attempt 1..2 = up to 2 repairs.
            for (var attempt = 0; attempt <= 2; attempt++)
            {
                // Set before any step that can break or continue, so a failed result reports the
                // attempt last started, e.g. 2 after all three attempts fail.
                lastAttempt = attempt;

                // Attempt 0 sends the test prompt with DSL guidance. Later attempts send a repair
                // prompt built from the previous model output plus the most recent pipeline result
                // and DSL preflight errors.
                var llmPrompt = attempt == 0
                    ? BuildInitialIntentPrompt(test.Prompt)
                    : BuildRepairIntentPrompt(
                        originalPrompt: test.Prompt,
                        previousIntentJson: lastIntentJsonText!,
                        lastPipeline: lastPipelineResult,
                        dslPreflightErrors: lastDslPreflightErrors);

                await _events.WriteEventAsync("llm_call", new
                {
                    test_name = test.TestName,
                    attempt,
                    model = _openAiConfig.Model,
                    temperature = _openAiConfig.Temperature
                });

                // Exceptions from the model call are not caught here; they leave ExecuteAsync
                // before any test_end event is written.
                var call = await _openAi.CreateIntentAsync(llmPrompt, schema);

                await _artifacts.WriteTextAsync($"{testFolder}/llm_attempt_{attempt}_request.json", call.RequestJson);
                await _artifacts.WriteTextAsync($"{testFolder}/llm_attempt_{attempt}_response.json", call.ResponseJson);
                await _artifacts.WriteTextAsync($"{testFolder}/intent_attempt_{attempt}.json", call.OutputText);

                await _events.WriteEventAsync("llm_response", new
                {
                    test_name = test.TestName,
                    attempt,
                    started_utc = call.StartedUtc.ToString("O"),
                    ended_utc = call.EndedUtc.ToString("O"),
                    output_length_chars = (call.OutputText ?? string.Empty).Length
                });

                // Kept before parsing so the next repair prompt can quote this output when the
                // intent later fails DSL preflight or the pipeline.
                lastIntentJsonText = call.OutputText;

                // Parse Intent JSON into typed object (local intent format)
                if (!TryParseIntent(call.OutputText ?? string.Empty, out var intent, out var intentParseError))
                {
                    await _events.WriteEventAsync("pipeline_step", new
                    {
                        test_name = test.TestName,
                        step = "intent_parse_error",
                        attempt,
                        error = intentParseError
                    });

                    // An unparseable intent ends the test with no repair attempt. The failure
                    // result then holds only the spec and pipeline result of an earlier attempt,
                    // if one exists.
                    break;
                }

                // Preflight DSL normalization before building/calling the Strategy Service.
                var dslPreflightErrors = new List<string>();
                var normalizedDslIndicators = new List<BBT_StrategyIntentDslIndicatorV1>();

                // Each indicator is checked on its own, so one bad entry does not stop the others
                // and all errors are gathered for a single repair prompt.
                foreach (var dslIndicator in intent.DslIndicators)
                {
                    // Trimmed, with null turned into empty, so error messages and the rebuilt
                    // indicator never carry a null key.
                    var key = (dslIndicator.Key ?? String.Empty).Trim();

                    // dsl_json may arrive as a JSON string holding the DSL text or as an inline
                    // JSON value; both become one text for preflight.
                    var dslJsonText = dslIndicator.DslJson.ValueKind == JsonValueKind.String
                        ? dslIndicator.DslJson.GetString() ?? String.Empty
                        : dslIndicator.DslJson.GetRawText();

                    if (!BBT_DslPreflight.TryValidateAndNormalize(
                            dslJsonText,
                            out var normalized,
                            out var err))
                    {
                        // Prefixing the key, e.g. "Indicator 'rsi': <message>", lets the repair
                        // prompt say which entry must change.
                        dslPreflightErrors.Add($"Indicator '{key}': {err}");

                        // Keep original element to avoid changing Intent shape.
                        normalizedDslIndicators.Add(dslIndicator);
                        continue;
                    }

                    // Replace dsl_json with canonical normalized JSON object.
                    using var doc = JsonDocument.Parse(normalized);

                    // Clone detaches the element from the JsonDocument, which is disposed when
                    // this iteration ends; without it the stored DslJson would point at released
                    // memory.
                    normalizedDslIndicators.Add(new BBT_StrategyIntentDslIndicatorV1
                    {
                        Key = key,
                        Name = (dslIndicator.Name ?? String.Empty).Trim(),
                        Expect = dslIndicator.Expect,
                        DslJson = doc.RootElement.Clone()
                    });
                }

                // Any DSL error skips spec building and moves to the next attempt, or leaves the
                // loop after attempt 2. A spec is therefore only built when every indicator
                // passed.
                if (dslPreflightErrors.Count > 0)
                {
                    await _events.WriteEventAsync("pipeline_step", new
                    {
                        test_name = test.TestName,
                        step = "dsl_preflight_failed",
                        attempt,
                        errors = dslPreflightErrors
                    });

                    // Replaced rather than appended, so the next repair prompt lists only the
                    // latest intent's errors.
                    lastDslPreflightErrors = dslPreflightErrors;
                    continue;
                }

                // Cleared once the DSL passes, so a repair prompt after a pipeline failure does
                // not repeat older DSL errors.
                lastDslPreflightErrors = new List<string>();

                // Rebuilt because the properties are init-only; every field is copied except the
                // indicators, which are swapped for the normalized list.
                intent = new BBT_StrategyIntentV1
                {
                    StrategyName = intent.StrategyName,
                    Symbol = intent.Symbol,
                    BacktestStartDate = intent.BacktestStartDate,
                    BacktestEndDate = intent.BacktestEndDate,
                    Schedule = intent.Schedule,
                    DslIndicators = normalizedDslIndicators,
                    Assumptions = intent.Assumptions,
                    Unknowns = intent.Unknowns
                };

                // Build Strategy Spec
                var (specJson, builderNotes) = _builder.Build(intent);
                // Set as soon as a spec exists, so a failed test still reports the spec of its
                // last attempt that built one.
                lastSpecJson = specJson;

                await _artifacts.WriteTextAsync($"{testFolder}/spec_attempt_{attempt}.json", specJson);
                await _artifacts.WriteTextAsync($"{testFolder}/builder_notes_attempt_{attempt}.txt",
                    string.Join(Environment.NewLine, builderNotes));

                await _events.WriteEventAsync("pipeline_step", new
                {
                    test_name = test.TestName,
                    step = "spec_built",
                    attempt,
                    builder_notes = builderNotes
                });

                // Run full preflight pipeline
                lastPipelineResult = await _validator.ExecuteWithLoggingAsync(
                    specJson,
                    testFolder,
                    _events,
                    _artifacts);

                // Both parse and preflight must pass. Anything else falls through to the next
                // attempt, whose repair prompt uses this result's error code and message.
                if (lastPipelineResult.ParseOk && lastPipelineResult.PreflightOk)
                {
                    await _events.WriteEventAsync("test_end", new
                    {
                        test_name = test.TestName,
                        status = "ok",
                        attempt
                    });

                    return new BBT_PromptEvalTestExecutionResult(
                        TestName: test.TestName,
                        TestFolder: testFolder,
                        PreflightOk: true,
                        Attempt: attempt,
                        SpecJson: lastSpecJson,
                        Pipeline: lastPipelineResult,
                        PreflightErrorCode: lastPipelineResult?.PreflightErrorCode,
                        PreflightErrorMessage: lastPipelineResult?.PreflightErrorMessage,
                        CanonicalizationCount: lastPipelineResult?.Canonicalizations.Count ?? 0,
                        AutoRepairCount: lastPipelineResult?.AutoRepairs.Count ?? 0);
                }

                // else: loop: build repair prompt with last pipeline diag
            }

            // If we exit the loop without returning:
            // - last_intent may be null (LLM call failed / intent parse failed)
            // - last_spec may be null (spec build failed or preflight didn’t reach a spec)
            await _events.WriteEventAsync("test_end", new
            {
                test_name = test.TestName,
                status = "failed",
                preflight_ok = lastPipelineResult?.PreflightOk ?? false,
                preflight_error_code = lastPipelineResult?.PreflightErrorCode,
                preflight_error_message = lastPipelineResult?.PreflightErrorMessage
            });

            // With no pipeline ever run, for example when every attempt failed DSL preflight, the
            // error fields are null and both counts are zero.
            return new BBT_PromptEvalTestExecutionResult(
                TestName: test.TestName,
                TestFolder: testFolder,
                PreflightOk: false,
                Attempt: lastAttempt,
                SpecJson: lastSpecJson,
                Pipeline: lastPipelineResult,
                PreflightErrorCode: lastPipelineResult?.PreflightErrorCode,
                PreflightErrorMessage: lastPipelineResult?.PreflightErrorMessage,
                CanonicalizationCount: lastPipelineResult?.Canonicalizations.Count ?? 0,
                AutoRepairCount: lastPipelineResult?.AutoRepairs.Count ?? 0);
        }

        /// <summary>
        /// Turns any deserialization exception into its message, so malformed model output becomes
        /// an error string instead of an exception. Blank text and a literal JSON null get distinct
        /// errors.
        /// </summary>
        private static bool TryParseIntent(string intentJsonText, out BBT_StrategyIntentV1 intent, out string? error)
        {
            intent = null!;
            error = null;
            if (string.IsNullOrWhiteSpace(intentJsonText))
            {
                error = "Intent JSON was empty.";
                return false;
            }

            try
            {
                // Case-insensitive matching also binds keys like "Symbol" to the snake_case names
                // set on the model.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var parsed = JsonSerializer.Deserialize<BBT_StrategyIntentV1>(intentJsonText, options);

                if (parsed == null)
                {
                    error = "Intent JSON deserialized to null.";
                    return false;
                }

                intent = parsed;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds the first-attempt prompt in German. It asks for a JSON-only reply with missing
        /// facts listed under unknowns and assumptions, followed by the DSL guidance and then the
        /// test prompt.
        /// </summary>
        private static string BuildInitialIntentPrompt(string prompt)
        {
            return
                "Erzeuge ein JSON-Objekt gemäß Schema (Intent IR). Antworte ausschließlich mit JSON (kein Markdown, keine Erklärungen). " +
                "Wenn Informationen fehlen, schreibe sie in unknowns[] und assumptions[].\n\n" +
                $"{BBT_DslIntentGuidance.GetGuidanceText()}\n" +
                $"Prompt:\n{prompt}";
        }

        /// <summary>
        /// Builds the repair prompt from the original prompt, the previous raw intent and the
        /// latest diagnostics, again asking for JSON only.
        /// </summary>
        private static string BuildRepairIntentPrompt(string originalPrompt, string previousIntentJson, SYSAFEN_SpecPipelineResult? lastPipeline, IReadOnlyList<string> dslPreflightErrors)
        {
            // Preflight fields take priority over parse fields. With no pipeline result, as after
            // DSL preflight fails on attempt 0, these fall back to "UNKNOWN_ERROR" and "Unknown
            // error.".
            var code = lastPipeline?.PreflightErrorCode ?? lastPipeline?.ParseErrorCode ?? "UNKNOWN_ERROR";
            var msg = lastPipeline?.PreflightErrorMessage ?? lastPipeline?.ParseErrorMessage ?? "Unknown error.";

            var details = "";
            // A failure to serialize the details is swallowed, leaving details empty, so the
            // details section is simply omitted.
            try
            {
                if (lastPipeline?.PreflightErrorDetails != null)
                {
                    details = JsonSerializer.Serialize(lastPipeline.PreflightErrorDetails, new JsonSerializerOptions { WriteIndented = true });
                }
            }
            catch
            {
                // ignore
            }

            // DSL-first instructions for repair attempts as well
            var dslGuidance = BBT_DslIntentGuidance.GetGuidanceText();

            // Each DSL error becomes one dash-prefixed line; two errors give "- Indicator 'a':
            // ..." and "- Indicator 'b': ..." under the heading.
            var dslErrorText = dslPreflightErrors.Count > 0
                ? $"DSL-Fehler (müssen behoben werden, indem du dsl_json auf BBT DSL umstellst):\n- {string.Join("\n- ", dslPreflightErrors)}\n\n"
                : "";

            return
                "Repariere den folgenden Intent so, dass die daraus gebaute Strategy-Spec den Server-Preflight besteht. " +
                "Du darfst Annahmen machen, aber schreibe sie in assumptions[]. " +
                "Antworte ausschließlich mit JSON (Intent IR), kein Markdown.\n\n" +
                $"{dslGuidance}\n" +
                $"Original Prompt:\n{originalPrompt}\n\n" +
                $"Vorheriger Intent (JSON):\n{previousIntentJson}\n\n" +
                $"{dslErrorText}Preflight-Fehler:\n{code}: {msg}\n\n" +
                (details.Length > 0 ? $"Preflight-Details (JSON):\n{details}\n\n" : "");
        }
    }
}
