/*
 * Posts a prompt to the website's AI chat endpoint and returns the raw response body. The
 * constructor applies the configured timeout to the HttpClient it is given. SendPromptAsync
 * serializes a fixed payload with the configured schema, adds the test bypass header when a key is
 * configured, and throws with a truncated body on any non-success status.
 * CreateHttpClientWithCookies builds a client whose cookie container keeps cookies across calls
 * made on that same client.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace NordeNor;

public sealed class SYSAFEN_WebsiteAiChatClient
{
    private readonly HttpClient _httpClient;
    private readonly SYSAFEN_WebsiteEvalConfig _config;

    public SYSAFEN_WebsiteAiChatClient(HttpClient httpClient, SYSAFEN_WebsiteEvalConfig config)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _config = config ?? throw new ArgumentNullException(nameof(config));

        // HttpClient allows Timeout to be set only before its first request, so the client passed
        // in should not have been used yet.
        _httpClient.Timeout = TimeSpan.FromSeconds(_config.WebsiteTimeoutSeconds);
    }

    public SYSAFEN_WebsiteEvalConfig Config => _config;

    public async Task<string> SendPromptAsync(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            throw new ArgumentException("Prompt must not be empty.", nameof(prompt));
        }

        // strategy_context is always sent as null, and include_export_spec is always true.
        var payload = new
        {
            message = prompt,
            strategy_context = (string?)null,
            schema = _config.Schema,
            include_export_spec = true
        };

        var json = JsonSerializer.Serialize(payload);

        using var request = new HttpRequestMessage(HttpMethod.Post, _config.AiChatUrl)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };

        // A null or blank key means the header is left out entirely.
        if (!string.IsNullOrWhiteSpace(_config.TestBypassKey))
        {
            request.Headers.TryAddWithoutValidation("X-SYSAFEN-Test-Bypass", _config.TestBypassKey);
        }

        using var response = await _httpClient.SendAsync(request);
        // The body is read before the status check so the error message can include it.
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Website ai_chat.php returned HTTP {(int)response.StatusCode} {response.StatusCode}. Body: {Truncate(body, 800)}");
        }

        return body;
    }

    public static HttpClient CreateHttpClientWithCookies()
    {
        var cookies = new CookieContainer();
        var handler = new HttpClientHandler
        {
            CookieContainer = cookies,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

        return new HttpClient(handler);
    }

    /// <summary>
    /// Keeps the first 800 characters of the error body, then adds a truncation marker; shorter
    /// text is returned unchanged.
    /// </summary>
    private static string Truncate(string value, int maxChars)
    {
        if (value == null) return string.Empty;
        if (value.Length <= maxChars) return value;
        return value.Substring(0, maxChars) + "...(truncated)";
    }
}
