/*
 * Runs one prompt-eval test case against a website chat endpoint and turns the reply into a
 * BBT_PromptEvalTestExecutionResult. ExecuteAsync saves the prompt, sends it through the chat
 * client, saves the raw reply, then scans its function_calls array. apply_strategy_spec results
 * give a verdict, an error code and message, and canonicalization and auto-repair counts, while
 * export_strategy_spec yields the exported spec text. An exported spec is saved and checked by a
 * non-persisting MCP dry_run_apply_strategy_spec call, whose verdict replaces the website's. JSONL
 * events mark each stage, and all artifacts share a folder key derived from the test name.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace NordeNor;

public sealed class SYSAFEN_WebsitePromptEvalTestExecutor
{
    private readonly SYSAFEN_WebsiteAiChatClient _client;
    /// <summary>
    /// Read only when the website reply holds no exported spec, and only PersistRoundtrip changes
    /// the outcome there, so any other value acts like ValidateOnly.
    /// </summary>
    private readonly SYSAFEN_PromptEvalValidationMode _validationMode;
    private readonly SYSAFEN_PromptEvalJsonlEventWriter _events;
    private readonly BBT_PromptEvalArtifactStore _artifacts;

    public SYSAFEN_WebsitePromptEvalTestExecutor(
        SYSAFEN_WebsiteAiChatClient client,
        SYSAFEN_PromptEvalValidationMode validationMode,
        SYSAFEN_PromptEvalJsonlEventWriter events,
        BBT_PromptEvalArtifactStore artifacts)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _validationMode = validationMode;
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _artifacts = artifacts ?? throw new ArgumentNullException(nameof(artifacts));
    }

    public async Task<BBT_PromptEvalTestExecutionResult> ExecuteAsync(SYSAFEN_PromptEvalTestCase test)
    {
        if (test == null) throw new ArgumentNullException(nameof(test));

        // Every artifact path of this test is built under this key, so the prompt, reply, exported
        // spec and dry-run output sit side by side.
        var testFolder = BBT_Slug.ToKey(test.TestName, "test");

        await _events.WriteEventAsync("test_start", new { test = test.TestName, source = "website" });
        await _artifacts.WriteTextAsync($"{testFolder}/prompt.txt", test.Prompt);

        string responseText;
        try
        {
            await _events.WriteEventAsync("pipeline_step", new { test = test.TestName, step = "website_call_start" });
            responseText = await _client.SendPromptAsync(test.Prompt);
            await _events.WriteEventAsync("pipeline_step",
                new { test = test.TestName, step = "website_call_done", chars = responseText.Length });
        }
        catch (Exception ex)
        {
            // A failing website call returns at once with WEBSITE_CALL_FAILED and the exception
            // message, and in that case no response artifact and no test_end event are written.
            await _events.WriteEventAsync("pipeline_step",
                new { test = test.TestName, step = "website_call_failed", error = ex.Message });
            return new BBT_PromptEvalTestExecutionResult(
                TestName: test.TestName,
                TestFolder: testFolder,
                PreflightOk: false,
                Attempt: 0,
                SpecJson: null,
                Pipeline: null,
                PreflightErrorCode: "WEBSITE_CALL_FAILED",
                PreflightErrorMessage: ex.Message,
                CanonicalizationCount: 0,
                AutoRepairCount: 0);
        }

        // The raw reply is stored before parsing, so it stays available even when it turns out not
        // to be valid JSON.
        await _artifacts.WriteTextAsync($"{testFolder}/website_response.json", responseText);

        // With no usable apply_strategy_spec result and no exported spec, ValidateOnly mode ends
        // as failed with a null code and message.
        bool verdictOk = false;
        string? preflightErrorCode = null;
        string? preflightErrorMessage = null;
        int canonicalizations = 0;
        int autoRepairs = 0;
        string? exportedSpecJson = null;

        try
        {
            // Parse all function results (apply + export)
            using var doc = JsonDocument.Parse(responseText);
            var root = doc.RootElement;

            // Calls are processed in array order and later ones overwrite earlier values, so the
            // last apply_strategy_spec and the last exported spec win.
            if (root.TryGetProperty("function_calls", out var calls) && calls.ValueKind == JsonValueKind.Array)
                foreach (var call in calls.EnumerateArray())
                {
                    // Entries without a string name or an object result are skipped silently.
                    if (!call.TryGetProperty("name", out var n) || n.ValueKind != JsonValueKind.String) continue;
                    var fn = n.GetString() ?? "";

                    if (!call.TryGetProperty("result", out var result) ||
                        result.ValueKind != JsonValueKind.Object) continue;

                    // ---- apply_strategy_spec
                    if (string.Equals(fn, "apply_strategy_spec", StringComparison.OrdinalIgnoreCase))
                    {
                        // A missing or non-boolean ok leaves verdictOk as it was, which may be the
                        // verdict of an earlier apply_strategy_spec call.
                        if (result.TryGetProperty("ok", out var ok))
                        {
                            if (ok.ValueKind == JsonValueKind.True || ok.ValueKind == JsonValueKind.False)
                                verdictOk = ok.GetBoolean();
                        }

                        // On failure the error fields change only if an error object is present,
                        // and on success they are cleared, so a first call with ok false followed
                        // by one with ok true ends as ok with no code.
                        if (!verdictOk)
                        {
                            if (result.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
                            {
                                preflightErrorCode = err.TryGetProperty("code", out var c) &&
                                                     c.ValueKind == JsonValueKind.String
                                    ? c.GetString()
                                    : null;
                                preflightErrorMessage = err.TryGetProperty("message", out var m) &&
                                                        m.ValueKind == JsonValueKind.String
                                    ? m.GetString()
                                    : null;
                            }
                        }
                        else
                        {
                            preflightErrorCode = null;
                            preflightErrorMessage = null;
                        }

                        // The counts are the lengths of the two arrays, so three canonicalization
                        // entries give CanonicalizationCount 3, and non-array values leave the
                        // previous counts.
                        if (result.TryGetProperty("details", out var details) && details.ValueKind == JsonValueKind.Object)
                        {
                            if (details.TryGetProperty("canonicalizations", out var canon) && canon.ValueKind == JsonValueKind.Array)
                                canonicalizations = canon.GetArrayLength();
                            if (details.TryGetProperty("auto_repairs", out var repairs) && repairs.ValueKind == JsonValueKind.Array)
                                autoRepairs = repairs.GetArrayLength();
                        }
                    }

                    // ---- export_strategy_spec
                    if (string.Equals(fn, "export_strategy_spec", StringComparison.OrdinalIgnoreCase))
                    {
                        if (result.TryGetProperty("details", out var det) &&
                            det.ValueKind == JsonValueKind.Object &&
                            det.TryGetProperty("spec", out var spec) &&
                            spec.ValueKind == JsonValueKind.Object)
                        {
                            // GetRawText copies the spec into a string, so it outlives the
                            // JsonDocument disposed at the end of the try block.
                            exportedSpecJson = spec.GetRawText();
                        }
                    }
                }
        }
        catch (Exception ex)
        {
            // Exceptions come from invalid JSON or from TryGetProperty on a non-object root or
            // call entry; values found before the exception are kept, and the parse code and
            // message only fill fields still null.
            if (preflightErrorCode == null) preflightErrorCode = "WEBSITE_RESPONSE_PARSE_FAILED";
            if (preflightErrorMessage == null) preflightErrorMessage = ex.Message;
        }

        // An exported spec triggers the dry run in either validation mode, and its outcome
        // replaces whatever the website's apply_strategy_spec reported.
        if (!string.IsNullOrWhiteSpace(exportedSpecJson))
        {
            await _artifacts.WriteTextAsync($"{testFolder}/exported_spec.json", exportedSpecJson);

            try
            {
                await _events.WriteEventAsync("pipeline_step",
                    new { test = test.TestName, step = "mcp_dry_run_apply_strategy_spec_start" });
                var dryRun = await DryRunApplyStrategySpecAsync(exportedSpecJson);
                await _artifacts.WriteTextAsync($"{testFolder}/dry_run_apply_strategy_spec.json", dryRun.RawJson);
                await _events.WriteEventAsync("pipeline_step",
                    new { test = test.TestName, step = "mcp_dry_run_apply_strategy_spec_done", ok = dryRun.Ok });

                verdictOk = dryRun.Ok;
                if (!verdictOk)
                {
                    // The fallbacks apply when the tool result is not ok but has no error object,
                    // or no string code or message.
                    preflightErrorCode = dryRun.ErrorCode ?? "DRY_RUN_PREFLIGHT_FAILED";
                    preflightErrorMessage = dryRun.ErrorMessage ?? "dry_run_apply_strategy_spec failed.";
                }
                else
                {
                    preflightErrorCode = null;
                    preflightErrorMessage = null;
                }
            }
            catch (Exception ex)
            {
                // Transport errors, non-success status codes and the 30-second timeout all surface
                // here as MCP_DRY_RUN_FAILED with the exception message.
                verdictOk = false;
                preflightErrorCode = "MCP_DRY_RUN_FAILED";
                preflightErrorMessage = ex.Message;
            }
        }
        else if (_validationMode == SYSAFEN_PromptEvalValidationMode.PersistRoundtrip)
        {
            // persist_roundtrip needs exported_spec.
            verdictOk = false;
            // In ValidateOnly mode without a spec, the verdict and error taken from the website
            // reply stand as they are.
            preflightErrorCode = "PERSIST_ROUNDTRIP_NO_EXPORTED_SPEC";
            preflightErrorMessage =
                "persist_roundtrip requires exported_spec, but the website response did not include export_strategy_spec(details.spec).";
        }

        await _events.WriteEventAsync("test_end",
            new
            {
                test = test.TestName,
                verdict = verdictOk ? "ok" : "failed",
                ok = verdictOk,
                preflightCode = preflightErrorCode,
                preflightMsg = preflightErrorMessage
            });

        // Attempt is always 0 and Pipeline null for website runs, and SpecJson is null when
        // nothing was exported.
        return new BBT_PromptEvalTestExecutionResult(
            TestName: test.TestName,
            TestFolder: testFolder,
            PreflightOk: verdictOk,
            Attempt: 0,
            SpecJson: exportedSpecJson,
            Pipeline: null,
            PreflightErrorCode: preflightErrorCode,
            PreflightErrorMessage: preflightErrorMessage,
            CanonicalizationCount: canonicalizations,
            AutoRepairCount: autoRepairs);
    }

    /// <summary>
    /// Validates the exported spec with MCP <c>dry_run_apply_strategy_spec</c> (persist = false).
    /// </summary>
    private async Task<(bool Ok, string? ErrorCode, string? ErrorMessage, string RawJson)>
        DryRunApplyStrategySpecAsync(string specJson)
    {
        if (string.IsNullOrWhiteSpace(specJson))
            throw new ArgumentException("Spec JSON must not be empty.", nameof(specJson));

        // A new client is made per call with a 30-second timeout, and the timeout and transport
        // errors propagate to the caller as exceptions.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // The body names the tool and passes the spec text as spec_json with persist false, so the
        // server is asked to validate without storing.
        var body = JsonSerializer.Serialize(new
        {
            name = "dry_run_apply_strategy_spec",
            arguments = new { spec_json = specJson, persist = false }
        });
        using var req = new HttpRequestMessage(HttpMethod.Post, _client.Config.McpToolsCallUrl);
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        req.Headers.TryAddWithoutValidation("X-SYSAFEN-Schema", _client.Config.Schema);
        req.Headers.TryAddWithoutValidation("X-SYSAFEN-ApiKey", _client.Config.McpApiKey);

        using var resp = await http.SendAsync(req);
        var txt = await resp.Content.ReadAsStringAsync();
        // A non-success status throws with the status code and body instead of returning a failed
        // tuple.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"MCP dry_run_apply_strategy_spec HTTP {(int)resp.StatusCode} {resp.StatusCode}. Body: {txt}");

        // result_json is the tool object.
        try
        {
            using var doc = JsonDocument.Parse(txt);
            var root = doc.RootElement;
            // The tool result is looked for in order: result_json as an object, result_text
            // holding object JSON, then result as an object or as a string holding object JSON,
            // and the first match wins.
            if (root.TryGetProperty("result_json", out var rj) && rj.ValueKind == JsonValueKind.Object)
                return ParseToolResultObject(rj, txt);

            if (root.TryGetProperty("result_text", out var rt) && rt.ValueKind == JsonValueKind.String)
            {
                if (TryParseJsonObject(rt.GetString() ?? string.Empty, out var parsed))
                    return ParseToolResultObject(parsed, txt);
            }

            if (root.TryGetProperty("result", out var res))
            {
                if (res.ValueKind == JsonValueKind.Object)
                    return ParseToolResultObject(res, txt);
                if (res.ValueKind == JsonValueKind.String &&
                    TryParseJsonObject(res.GetString() ?? string.Empty, out var parsed))
                    return ParseToolResultObject(parsed, txt);
            }
        }
        catch
        {
            // fall through to parse failure below
        }

        // Any other shape, or a body that is not JSON, becomes a not-ok tuple with
        // MCP_DRY_RUN_PARSE_FAILED; RawJson is the whole HTTP body on every path, not only the
        // inner tool object.
        return new(false, "MCP_DRY_RUN_PARSE_FAILED", "Could not parse MCP dry_run_apply_strategy_spec response.", txt);
    }

    private static (bool Ok, string? ErrorCode, string? ErrorMessage, string RawJson)
        ParseToolResultObject(JsonElement resultObj, string rawJson)
    {
        // ok is true only for a literal JSON true, so a missing, string or numeric ok counts as
        // failure.
        var ok = resultObj.TryGetProperty("ok", out var okEl)
                 && (okEl.ValueKind == JsonValueKind.True || okEl.ValueKind == JsonValueKind.False)
                 && okEl.GetBoolean();
        string? errorCode = null;
        string? errorMessage = null;
        // Error details are read only for a failed result, so a successful one returns a null code
        // and message.
        if (!ok && resultObj.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
        {
            errorCode = error.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String
                ? c.GetString()
                : null;
            errorMessage = error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString()
                : null;
        }

        return (ok, errorCode, errorMessage, rawJson);
    }

    /// <summary>
    /// Returns false for blank text, invalid JSON or a root that is not an object, such as an
    /// array.
    /// </summary>
    private static bool TryParseJsonObject(string text, out JsonElement obj)
    {
        obj = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            // Clone detaches the element from the document, which is disposed when this block
            // ends; without it the caller would read from a disposed document.
            obj = doc.RootElement.Clone();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
