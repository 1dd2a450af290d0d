/*
 * Runs BBT_Program.Main end to end against a local HTTP server process that StandInsFixture starts
 * once for the class and waits on until it answers. The constructor runs before each test and
 * points the OpenAI and MCP environment variables at that server. The tests cover help output,
 * suite listing, both pipelines over the sample suite, and a case with no symbol. Each suite run
 * writes into a fresh temp directory, and the tests read the single run directory created there,
 * mostly through the results in its summary.json.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using NordeNor;

namespace NordeNor.Tests;

// Starts the stand-ins (stubs/StandIns) on a loopback port of its own, with the keys the tests send.
public sealed class StandInsFixture : IDisposable
{
    /// <summary>
    /// The same address is passed to the server with --urls and placed in the environment variables
    /// that Main reads.
    /// </summary>
    public const string BaseUrl = "http://127.0.0.1:5199";
    /// <summary>
    /// This goes up five directories from the test output directory; the constructor relies on Root
    /// containing tests/NordeNor.Tests.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    private readonly Process _process;

    public StandInsFixture()
    {
        // build is the output subpath relative to the test project, for example bin/Debug/net8.0,
        // so the StandIns DLL is taken from the same subpath under stubs/StandIns.
        var build = Path.GetRelativePath(Path.Combine(Root, "tests/NordeNor.Tests"), AppContext.BaseDirectory);
        // UseShellExecute must be false so that the Environment entries set below reach the child
        // process.
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(Root, "stubs/StandIns", build, "StandIns.dll"));
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add(BaseUrl);
        // These keys match the values the tests send through the environment and the website
        // arguments.
        start.Environment["OPENAI_API_KEY"] = "test-openai-key";
        start.Environment["SYSAFEN_WEBSITE_TEST_BYPASS_KEY"] = "test-bypass-key";
        start.Environment["SYSAFEN_MCP_API_KEY"] = "test-mcp-key";
        _process = Process.Start(start)!;

        using var http = new HttpClient();
        // The loop polls up to 100 times, 200 ms apart, which is about 20 seconds; any HTTP
        // response counts as started, even an error status, because only HttpRequestException
        // causes a retry.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                http.GetAsync(BaseUrl).GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException)
            {
                Thread.Sleep(200);
            }
        }

        throw new InvalidOperationException("The stand-ins did not start.");
    }

    public void Dispose()
    {
        // entireProcessTree also ends any child processes the dotnet host started for the server.
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}

// Runs BBT_Program.Main as users start it. Environment and console are process-wide: these tests share one class.
public sealed class ProgramJobTests : IClassFixture<StandInsFixture>
{
    /// <summary>
    /// The List test expects this suite to hold exactly the two cases ema_cross_spx and
    /// time_written_with_dot.
    /// </summary>
    private static readonly string SampleSuite = Path.Combine(StandInsFixture.Root, "src/prompt-evals/tests");

    /// <summary>
    /// xUnit creates a new instance for each test, so these variables are set again before every
    /// run of Main.
    /// </summary>
    public ProgramJobTests()
    {
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", "test-openai-key");
        Environment.SetEnvironmentVariable("OPENAI_MODEL", "stand-in");
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", StandInsFixture.BaseUrl + "/v1");
        Environment.SetEnvironmentVariable("OPENAI_TEMPERATURE", "0.2");
        Environment.SetEnvironmentVariable("SYSAFEN_MCP_URL", StandInsFixture.BaseUrl + "/mcp/tools/call");
        Environment.SetEnvironmentVariable("SYSAFEN_MCP_API_KEY", "test-mcp-key");
    }

    [Fact]
    public async Task Help_PrintsUsage()
    {
        var (code, output) = await RunCapturingAsync("--help");

        Assert.Equal(0, code);
        Assert.Contains("dotnet run --project NordeNor -- [--pipeline <intent|website>]", output);
    }

    [Fact]
    public async Task List_PrintsTheSuiteTestNamesSorted()
    {
        var (code, output) = await RunCapturingAsync("--list", "--suite", SampleSuite);

        Assert.Equal(0, code);
        // TrimEntries removes a trailing \r, so the comparison also works when lines end with
        // \r\n.
        Assert.Equal(new[] { "ema_cross_spx", "time_written_with_dot" }, output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    [Fact]
    public async Task IntentPipeline_PassesTheSampleSuiteAndWritesTheRun()
    {
        // de-DE writes 0.2 as "0,2", so the report check below confirms that the temperature is
        // formatted independently of the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        var (code, runDir) = await RunSuiteAsync(SampleSuite);

        Assert.Equal(0, code);
        // Per-case files are written under a subdirectory named after test_name, and
        // intent_attempt_0 is the first attempt.
        foreach (var file in new[] { "events.jsonl", "run_meta.json", "summary.json", "ema_cross_spx/intent_attempt_0.json", "ema_cross_spx/repaired_spec.json" })
        {
            Assert.True(File.Exists(Path.Combine(runDir, file)), file);
        }

        var report = File.ReadAllText(Path.Combine(runDir, "report.md"));
        // The run_id shown in the report must equal the name of the run directory.
        Assert.Contains($"- **run_id**: `{Path.GetFileName(runDir)}`", report);
        Assert.Contains("- **temperature**: `0.2`", report);
        var repaired = Results(runDir).Single(r => r.GetProperty("test_name").GetString() == "time_written_with_dot");
        // The time_written_with_dot case must need exactly one auto repair.
        Assert.Equal(1, repaired.GetProperty("auto_repairs_count").GetInt32());
    }

    [Fact]
    public async Task WebsitePipeline_PassesTheSampleSuiteThroughTheMcpDryRun()
    {
        var (code, runDir) = await RunSuiteAsync(SampleSuite, WebsiteArgs());

        Assert.Equal(0, code);
        Assert.True(File.Exists(Path.Combine(runDir, "ema_cross_spx/exported_spec.json")));
        Assert.True(File.Exists(Path.Combine(runDir, "ema_cross_spx/dry_run_apply_strategy_spec.json")));
        Assert.All(Results(runDir), r => Assert.True(r.GetProperty("pass").GetBoolean()));
    }

    /// <summary>
    /// With the same prompt, the intent pipeline reports attempt 2 and the website pipeline reports
    /// attempt 0.
    /// </summary>
    [Theory]
    [InlineData("intent", 2)]
    [InlineData("website", 0)]
    public async Task CaseWithoutSymbol_FailsTheRunWithSymbolMissing(string pipeline, int attempt)
    {
        // The suite is a fresh temp directory holding one case with empty checks, so only the
        // missing symbol makes the run fail with code 1.
        var suite = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(suite, "no_symbol.json"),
            """{"test_name":"no_symbol","prompt":"Kaufe, wenn EMA 8 crosses above EMA 21, um 10:30, Backtest 2024-01-02 bis 2024-06-28.","checks":{}}""");

        var (code, runDir) = await RunSuiteAsync(suite, pipeline == "website" ? WebsiteArgs() : Array.Empty<string>());

        Assert.Equal(1, code);
        var result = Results(runDir).Single();
        Assert.Equal("PREFLIGHT_SYMBOL_MISSING", result.GetProperty("preflight_error_code").GetString());
        Assert.Equal(attempt, result.GetProperty("attempt").GetInt32());
    }

    /// <summary>
    /// The website URL points at the local server, and the bypass key is the one the fixture gave
    /// that server.
    /// </summary>
    private static string[] WebsiteArgs() => new[]
    {
        "--pipeline", "website",
        "--website-url", StandInsFixture.BaseUrl + "/sysafen_dev_edit/ai_chat.php?action=chat",
        "--website-bypass-key", "test-bypass-key"
    };

    private static async Task<(int Code, string RunDir)> RunSuiteAsync(string suite, params string[] extraArgs)
    {
        var output = Directory.CreateTempSubdirectory().FullName;
        var code = await BBT_Program.Main(new[] { "--suite", suite, "--out", output }.Concat(extraArgs).ToArray());
        // Each run gets a new empty output directory, so Single finds exactly the one run
        // directory Main created and throws if there is any other number.
        return (code, Directory.GetDirectories(output).Single());
    }

    private static JsonElement[] Results(string runDir)
    {
        using var summary = JsonDocument.Parse(File.ReadAllText(Path.Combine(runDir, "summary.json")));
        // Clone is required because the elements would otherwise depend on the JsonDocument that
        // is disposed when the method returns.
        return summary.RootElement.GetProperty("results").EnumerateArray().Select(r => r.Clone()).ToArray();
    }

    private static async Task<(int Code, string Output)> RunCapturingAsync(params string[] args)
    {
        // Console.Out is swapped only for the call and restored in finally, even if Main throws;
        // the captured text is read after Main has completed.
        var previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            return (await BBT_Program.Main(args), writer.ToString());
        }
        finally
        {
            Console.SetOut(previous);
        }
    }
}
