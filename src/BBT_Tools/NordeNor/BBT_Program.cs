/*
 * Runs a prompt-evaluation suite from the command line and returns 0 only when every selected test
 * passes. After parsing arguments, it either prints help or test names, or it selects tests and
 * sets up a run. Setup creates a run directory, writes run_meta.json and a run_start event, and
 * builds one executor for the chosen pipeline. Each test is then executed and evaluated in turn,
 * adding an eval_result event and a results entry. summary.json, report.md and a run_end event
 * close the run.
 */
namespace NordeNor;

public static class BBT_Program
{
    public static async Task<int> Main(string[] args)
    {
        var parsed = NordeNorArgs.Parse(args);

        if (parsed.ShowHelp)
        {
            Console.WriteLine(NordeNorArgs.GetHelpText());
            return 0;
        }

        // Listing exits before any run directory, event file or configuration is created.
        if (parsed.ListTests)
        {
            var discoveredList = SYSAFEN_PromptEvalTestDiscovery.DiscoverTests(parsed.SuiteDirectory);
            foreach (var test in discoveredList.OrderBy(x => x.TestName, StringComparer.OrdinalIgnoreCase))
            {
                Console.WriteLine(test.TestName);
            }

            return 0;
        }

        var discovered = SYSAFEN_PromptEvalTestDiscovery.DiscoverTests(parsed.SuiteDirectory);
        IReadOnlyList<SYSAFEN_PromptEvalTestCase> selected = discovered;

        // The name filter trims the argument and ignores case. An unknown name, like an empty
        // suite, leads to exit code 1 below.
        if (!string.IsNullOrWhiteSpace(parsed.SingleTestName))
        {
            selected = discovered
                .Where(t => string.Equals(t.TestName, parsed.SingleTestName.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }

        if (selected.Count == 0)
        {
            Console.Error.WriteLine("No tests selected.");
            return 1;
        }

        var runId = SYSAFEN_PromptEvalRunId.NewRunId();
        var runDirectory = SYSAFEN_PromptEvalPaths.EnsureRunDirectory(
            parsed.OutputDirectory,
            runId);

        var eventsPath = Path.Combine(runDirectory, "events.jsonl");
        var artifactStore = new BBT_PromptEvalArtifactStore(runDirectory);

        // await using calls DisposeAsync on the writer at every return from Main after this point,
        // including the early error returns.
        await using var events = new SYSAFEN_PromptEvalJsonlEventWriter(runId, eventsPath);

        var meta = new
        {
            runId,
            utc = DateTimeOffset.UtcNow.ToString("O"),
            suiteDir = parsed.SuiteDirectory,
            outputDir = parsed.OutputDirectory,
            tests = selected.Select(t => t.TestName).ToArray()
        };

        var metaPath = Path.Combine(runDirectory, "run_meta.json");
        await File.WriteAllTextAsync(
            metaPath,
            System.Text.Json.JsonSerializer.Serialize(meta, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

        // run_start is already written while the pipeline checks below may still return 1, so such
        // runs leave an events file without run_end.
        await events.WriteEventAsync("run_start", meta);

        Console.WriteLine($"RunId: {runId}");
        Console.WriteLine($"RunDir: {runDirectory}");
        Console.WriteLine($"Tests: {selected.Count}");

        // A missing pipeline defaults to intent. Trimming and lowercasing make " Website " match,
        // while the error message shows the raw value.
        var pipelineMode = (parsed.PipelineMode ?? "intent").Trim().ToLowerInvariant();
        var validationMode = parsed.ValidationMode;

        var evaluator = new SYSAFEN_PromptEvalEvaluator();

        BBT_OpenAiConfig openAiConfig = null;
        BBT_PromptEvalTestExecutor intentExecutor = null;
        SYSAFEN_WebsitePromptEvalTestExecutor websiteExecutor = null;
        HttpClient websiteHttpClient = null;
        HttpClient openAiHttpClient = null;

        if (pipelineMode == "intent")
        {
            // This check comes before loading configuration, so an unsupported mode fails without
            // needing the API environment variables.
            if (validationMode == SYSAFEN_PromptEvalValidationMode.PersistRoundtrip)
            {
                Console.Error.WriteLine("Validation mode 'persist_roundtrip' is not supported for pipeline 'intent' yet. Use --pipeline website, or use --validation-mode validate_only.");
                return 1;
            }
            // Throws when the API key or model variable is missing, which ends Main with an
            // exception instead of an exit code.
            openAiConfig = BBT_OpenAiConfig.LoadFromEnvironment();
            openAiHttpClient = new HttpClient();

            var openAiClient = new BBT_OpenAiResponsesClient(openAiHttpClient, openAiConfig);
            var intentBuilder = new SYSAFEN_StrategySpecBuilderFromIntent();
            var validationPipeline = new SYSAFEN_StrategySpecValidationPipeline();

            intentExecutor = new BBT_PromptEvalTestExecutor(
                openAiClient,
                intentBuilder,
                validationPipeline,
                events,
                artifactStore,
                openAiConfig);
        }
        else if (pipelineMode == "website")
        {
            var config = SYSAFEN_WebsiteEvalConfig.Load(parsed);
            websiteHttpClient = SYSAFEN_WebsiteAiChatClient.CreateHttpClientWithCookies();

            var client = new SYSAFEN_WebsiteAiChatClient(websiteHttpClient, config);
            websiteExecutor = new SYSAFEN_WebsitePromptEvalTestExecutor(
                client,
                validationMode,
                events,
                artifactStore);
        }
        else
        {
            Console.Error.WriteLine("Unknown pipeline mode: " + parsed.PipelineMode + " (expected: intent|website)");
            return 1;
        }

        var failed = 0;
        var results = new List<object>();

        // Tests run sequentially in selection order. pipelineMode can only be intent or website
        // here, so the else branch always uses intentExecutor.
        foreach (var test in selected)
        {
            BBT_PromptEvalTestExecutionResult exec;

            if (pipelineMode == "website")
            {
                exec = await websiteExecutor.ExecuteAsync(test);
            }
            else
            {
                exec = await intentExecutor.ExecuteAsync(test);
            }

            var eval = evaluator.Evaluate(test, exec);

            await events.WriteEventAsync("eval_result", new
            {
                test_name = test.TestName,
                pass = eval.Pass,
                failed_checks = eval.FailedChecks,
                preflight_ok = exec.PreflightOk,
                preflight_error_code = exec.PreflightErrorCode,
                preflight_error_message = exec.PreflightErrorMessage
            });

            // The pipeline lists fall back to empty arrays when exec.Pipeline is null, so
            // summary.json holds arrays in those fields either way.
            results.Add(new
            {
                test_name = test.TestName,
                pass = eval.Pass,
                failed_checks = eval.FailedChecks,
                attempt = exec.Attempt,
                preflight_ok = exec.PreflightOk,
                preflight_error_code = exec.PreflightErrorCode,
                preflight_error_message = exec.PreflightErrorMessage,
                canonicalizations = exec.Pipeline?.Canonicalizations ?? Array.Empty<string>(),
                auto_repairs = exec.Pipeline?.AutoRepairs ?? Array.Empty<string>(),
                canonicalizations_count = exec.CanonicalizationCount,
                auto_repairs_count = exec.AutoRepairCount
            });

            if (!eval.Pass)
            {
                failed++;
            }
        }

        // model and temperature are null in website mode because openAiConfig is loaded only for
        // intent. passed is derived: for example, 10 tests with 3 failed give 7.
        var summary = new
        {
            runId,
            pipeline = pipelineMode,
            model = openAiConfig?.Model,
            temperature = openAiConfig?.Temperature,
            total = selected.Count,
            failed,
            passed = selected.Count - failed,
            results
        };

        await artifactStore.WriteTextAsync(
            "summary.json",
            System.Text.Json.JsonSerializer.Serialize(summary, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

        // The report is built from the same anonymous summary object that was serialized above.
        await artifactStore.WriteTextAsync(
            "report.md",
            SYSAFEN_PromptEvalReportWriter.BuildReportMarkdown(summary));

        await events.WriteEventAsync("run_end", new
        {
            status = failed == 0 ? "ok" : "failed",
            failed
        });

        // Clients are disposed only here, after all artifacts and the run_end event are written.
        // The null-conditional calls are needed because only one pipeline creates its client.
        openAiHttpClient?.Dispose();
        websiteHttpClient?.Dispose();

        return failed == 0 ? 0 : 1;
    }
}
