/*
 * Holds the settings for website evaluation runs: the AI chat URL, schema, optional test bypass
 * key, MCP tools-call URI, MCP API key and website timeout. Load resolves the website settings
 * from arguments first, then environment variables, then built-in defaults. The MCP URL, API key
 * and timeout come only from the environment. Load is the only way to build an instance, and it
 * throws when the MCP URL is not absolute or the API key is missing.
 */
namespace NordeNor;

public sealed class SYSAFEN_WebsiteEvalConfig
{
    public string AiChatUrl { get; }
    public string Schema { get; }
    /// <summary>
    /// Null when no key was found, which tells the chat client to send no bypass header.
    /// </summary>
    public string? TestBypassKey { get; }

    public Uri McpToolsCallUrl { get; }
    public string McpApiKey { get; }

    public int WebsiteTimeoutSeconds { get; }

    private SYSAFEN_WebsiteEvalConfig(
        string aiChatUrl,
        string schema,
        string? testBypassKey,
        Uri mcpToolsCallUrl,
        string mcpApiKey,
        int websiteTimeoutSeconds)
    {
        AiChatUrl = aiChatUrl;
        Schema = schema;
        TestBypassKey = testBypassKey;

        McpToolsCallUrl = mcpToolsCallUrl;
        McpApiKey = mcpApiKey;

        WebsiteTimeoutSeconds = websiteTimeoutSeconds;
    }

    /// <summary>
    /// For each website setting, a blank argument falls through to the environment variable and
    /// then to the default; all values are trimmed, so whitespace-only counts as missing.
    /// </summary>
    public static SYSAFEN_WebsiteEvalConfig Load(NordeNorArgs args)
    {
        if (args == null) throw new ArgumentNullException(nameof(args));

        var aiChatUrl = (args.WebsiteAiChatUrl ?? string.Empty).Trim();
        if (aiChatUrl.Length == 0)
        {
            aiChatUrl = (Environment.GetEnvironmentVariable("SYSAFEN_WEBSITE_AI_CHAT_URL") ?? string.Empty).Trim();
        }
        if (aiChatUrl.Length == 0)
        {
            aiChatUrl = "http://localhost/sysafen_dev_edit/ai_chat.php?action=chat";
        }

        var schema = (args.WebsiteSchema ?? string.Empty).Trim();
        if (schema.Length == 0)
        {
            schema = (Environment.GetEnvironmentVariable("SYSAFEN_WEBSITE_SCHEMA") ?? string.Empty).Trim();
        }
        if (schema.Length == 0)
        {
            schema = "user_demo";
        }

        var bypass = (args.WebsiteTestBypassKey ?? string.Empty).Trim();
        if (bypass.Length == 0)
        {
            bypass = (Environment.GetEnvironmentVariable("SYSAFEN_WEBSITE_TEST_BYPASS_KEY") ?? string.Empty).Trim();
        }
        // A blank bypass key is stored as null rather than as an empty string.
        var effBypass = bypass.Length == 0 ? null : bypass;

        var mcpUrl = (Environment.GetEnvironmentVariable("SYSAFEN_MCP_URL") ?? string.Empty).Trim();
        if (mcpUrl.Length == 0)
        {
            mcpUrl = "http://localhost:5099/mcp/tools/call";
        }

        // Only an absolute URI is accepted; a relative value causes an ArgumentException naming
        // the value.
        if (!Uri.TryCreate(mcpUrl, UriKind.Absolute, out var mcpUri))
        {
            throw new ArgumentException($"Invalid SYSAFEN_MCP_URL: '{mcpUrl}'.");
        }

        // There is no default for the API key, so loading fails whenever the environment variable
        // is unset or blank.
        var mcpApiKey = (Environment.GetEnvironmentVariable("SYSAFEN_MCP_API_KEY") ?? string.Empty).Trim();
        if (mcpApiKey.Length == 0)
        {
            throw new InvalidOperationException("Missing SYSAFEN_MCP_API_KEY environment variable (required for website eval MCP calls).");
        }

        // The timeout defaults to 300 seconds, and a non-numeric, zero or negative setting is
        // ignored. For example, "0" gives 300 and "60" gives 60.
        var timeout = 300;
        var timeoutEnv = (Environment.GetEnvironmentVariable("SYSAFEN_WEBSITE_TIMEOUT_SECONDS") ?? string.Empty).Trim();
        if (timeoutEnv.Length > 0 && int.TryParse(timeoutEnv, out var parsed) && parsed > 0)
        {
            timeout = parsed;
        }

        return new SYSAFEN_WebsiteEvalConfig(
            aiChatUrl: aiChatUrl,
            schema: schema,
            testBypassKey: effBypass,
            mcpToolsCallUrl: mcpUri,
            mcpApiKey: mcpApiKey,
            websiteTimeoutSeconds: timeout);
    }
}
