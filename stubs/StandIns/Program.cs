// STAND-IN, not the real servers. One small local program standing in for the three servers that the
// prompt-eval runner calls and that can't be had here:
// - POST /v1/responses: the OpenAI Responses API; its "model" builds the intent from the prompt by plain rules;
// - POST /sysafen_dev_edit/ai_chat.php?action=chat: the website's AI chat;
// - POST /mcp/tools/call: the MCP server's dry_run_apply_strategy_spec tool.
// The website and MCP endpoints hand the spec on to the program's own SYSAFEN_StrategySpecBuilderFromIntent and
// SYSAFEN_StrategySpecValidationPipeline. Keys come from this process's OPENAI_API_KEY,
// SYSAFEN_WEBSITE_TEST_BYPASS_KEY and SYSAFEN_MCP_API_KEY; any other key gets 401.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NordeNor;

// Serves three POST routes from one ASP.NET Core app: each compares its key header with an
// environment variable, parses the JSON body and answers in JSON, the website and MCP routes
// through the program's validation pipeline and the shared ok/details/error shape built by
// ToolResult.
var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/v1/responses", async (HttpRequest request) =>
{
    // A wrong key gets a bare 401 without the JSON error body that the OpenAI API sends.
    if (!KeyMatches(request.Headers.Authorization.ToString(), "Bearer ", "OPENAI_API_KEY")) return Results.Unauthorized();

    using var body = await JsonDocument.ParseAsync(request.Body);
    // Only the first text of the first input item and the model name are read; other request
    // fields, which the real API uses, are ignored.
    var prompt = body.RootElement.GetProperty("input")[0].GetProperty("content")[0].GetProperty("text").GetString() ?? string.Empty;
    var intentJson = JsonSerializer.Serialize(BuildIntent(prompt));
    // The reply lacks the status and usage fields that the real API returns.
    return Results.Json(new
    {
        id = "resp_" + Guid.NewGuid().ToString("N"),
        @object = "response",
        model = body.RootElement.GetProperty("model").GetString(),
        output = new[]
        {
            new { type = "message", role = "assistant", content = new[] { new { type = "output_text", text = intentJson } } }
        }
    });
});

app.MapPost("/sysafen_dev_edit/ai_chat.php", async (HttpRequest request) =>
{
    if (!KeyMatches(request.Headers["X-SYSAFEN-Test-Bypass"].ToString(), string.Empty, "SYSAFEN_WEBSITE_TEST_BYPASS_KEY")) return Results.Unauthorized();

    using var body = await JsonDocument.ParseAsync(request.Body);
    var message = body.RootElement.GetProperty("message").GetString() ?? string.Empty;
    var includeExportSpec = body.RootElement.TryGetProperty("include_export_spec", out var include) && include.ValueKind == JsonValueKind.True;

    var (specJson, _) = new SYSAFEN_StrategySpecBuilderFromIntent().Build(BuildIntent(message));
    var result = new SYSAFEN_StrategySpecValidationPipeline().Execute(specJson);
    var ok = result.ParseOk && result.PreflightOk;

    var calls = new List<object> { new { name = "apply_strategy_spec", result = ToolResult(result, withSpec: false) } };
    if (ok && includeExportSpec)
    {
        calls.Add(new { name = "export_strategy_spec", result = new { ok = true, details = new { spec = JsonNode.Parse(result.RepairedSpecJson!) } } });
    }

    return Results.Json(new
    {
        reply = ok ? "Strategie übernommen." : $"Strategie nicht übernommen: {result.ParseErrorCode ?? result.PreflightErrorCode}",
        function_calls = calls
    });
});

app.MapPost("/mcp/tools/call", async (HttpRequest request) =>
{
    if (!KeyMatches(request.Headers["X-SYSAFEN-ApiKey"].ToString(), string.Empty, "SYSAFEN_MCP_API_KEY")) return Results.Unauthorized();

    using var body = await JsonDocument.ParseAsync(request.Body);
    if (body.RootElement.GetProperty("name").GetString() != "dry_run_apply_strategy_spec")
    {
        return Results.BadRequest(new { error = "Only dry_run_apply_strategy_spec is served here." });
    }

    var specJson = body.RootElement.GetProperty("arguments").GetProperty("spec_json").GetString() ?? string.Empty;
    return Results.Json(new { result_json = ToolResult(new SYSAFEN_StrategySpecValidationPipeline().Execute(specJson), withSpec: true) });
});

app.Run(app.Configuration["urls"] ?? "http://localhost:5099");

static bool KeyMatches(string header, string scheme, string environmentVariable)
{
    var own = Environment.GetEnvironmentVariable(environmentVariable) ?? string.Empty;
    return own.Length > 0 && header == scheme + own;
}

static Dictionary<string, object?> ToolResult(SYSAFEN_SpecPipelineResult result, bool withSpec)
{
    var ok = result.ParseOk && result.PreflightOk;
    var details = new Dictionary<string, object?>
    {
        ["canonicalizations"] = result.Canonicalizations,
        ["auto_repairs"] = result.AutoRepairs
    };
    if (withSpec)
    {
        details["spec"] = result.RepairedSpecJson == null ? null : JsonNode.Parse(result.RepairedSpecJson);
    }

    var tool = new Dictionary<string, object?> { ["ok"] = ok, ["details"] = details };
    if (!ok)
    {
        tool["error"] = new
        {
            code = result.ParseErrorCode ?? result.PreflightErrorCode,
            message = result.ParseErrorMessage ?? result.PreflightErrorMessage
        };
    }

    return tool;
}

// Stand-in model: the user's prompt is the text after the first "Prompt:\n", up to "\n\nVorheriger Intent".
static BBT_StrategyIntentV1 BuildIntent(string text)
{
    var marker = text.IndexOf("Prompt:\n", StringComparison.Ordinal);
    var prompt = marker < 0 ? text : text[(marker + "Prompt:\n".Length)..];
    var previous = prompt.IndexOf("\n\nVorheriger Intent", StringComparison.Ordinal);
    if (previous >= 0) prompt = prompt[..previous];

    var sentenceEnd = Regex.Match(prompt, @"\. |\n");
    var name = (sentenceEnd.Success ? prompt[..sentenceEnd.Index] : prompt).Trim();
    if (name.Length > 60) name = name[..60];

    var symbol = Regex.Matches(prompt, @"\b[A-Z]{2,6}\b").Select(m => m.Value).FirstOrDefault(w => w is not ("EMA" or "SMA")) ?? string.Empty;
    var dates = Regex.Matches(prompt, @"\b\d{4}-\d{2}-\d{2}\b").Select(m => m.Value).ToList();
    var times = Regex.Matches(prompt, @"(?<![\d.:])\d{1,2}[:.]\d{2}(?![\d.:])").Select(m => m.Value).ToList();

    var indicators = Regex.Matches(prompt, @"EMA\s*(\d+)\s+crosses\s+(above|below)\s+EMA\s*(\d+)", RegexOptions.IgnoreCase)
        .Select(m => new BBT_StrategyIntentDslIndicatorV1
        {
            Key = $"ema_{m.Groups[1].Value}_cross_{m.Groups[2].Value.ToLowerInvariant()}_ema_{m.Groups[3].Value}",
            Name = m.Value,
            Expect = true,
            DslJson = JsonSerializer.SerializeToElement(CrossDsl(
                symbol + "_MINUTE", int.Parse(m.Groups[1].Value), int.Parse(m.Groups[3].Value),
                m.Groups[2].Value.Equals("above", StringComparison.OrdinalIgnoreCase)))
        })
        .ToList();

    var unknowns = new List<string>();
    if (symbol.Length == 0) unknowns.Add("symbol");
    if (dates.Count < 2) unknowns.Add("backtest dates");

    return new BBT_StrategyIntentV1
    {
        StrategyName = name,
        Symbol = symbol,
        BacktestStartDate = dates.ElementAtOrDefault(0),
        BacktestEndDate = dates.ElementAtOrDefault(1),
        Schedule = new BBT_StrategyIntentScheduleV1 { FromDate = dates.ElementAtOrDefault(0), ToDate = dates.ElementAtOrDefault(1), TimesOfDay = times },
        DslIndicators = indicators,
        Unknowns = unknowns
    };
}

// The guidance's CROSS recipe: AND(LTE(SHIFT(A,1), SHIFT(B,1)), GT(A,B)) above, GTE/LT below; A, B = EMA over close.
static string CrossDsl(string dataSource, int fastPeriod, int slowPeriod, bool above)
{
    object Ema(int period) => new { kind = "ema", expr = new { kind = "source", data_source = dataSource, field = "close" }, period };
    object Shift(object x) => new { kind = "shift", expr = x, offset = new { minutes = 1 } };
    object Binary(string op, object left, object right) => new { kind = "binary", op, left, right };

    var (fast, slow) = (Ema(fastPeriod), Ema(slowPeriod));
    var expression = Binary("and", Binary(above ? "lte" : "gte", Shift(fast), Shift(slow)), Binary(above ? "gt" : "lt", fast, slow));
    return JsonSerializer.Serialize(new { dslSpec = new { engineVersion = "1", outputType = "Bool", expression } });
}
