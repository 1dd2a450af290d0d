/*
 * Sends one prompt to the Responses API with a strict JSON-schema output format and pulls the
 * model's text back out. CreateIntentAsync serializes the payload once and posts it with up to
 * three attempts. It rejects non-success status codes, then runs TryExtractOutputJsonText over the
 * raw body. It packs the request, response, extracted text and timing into a record. The extractor
 * is static, so it also works on stored response bodies.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Net;
using System.Text.Json;

namespace NordeNor;

public sealed class BBT_OpenAiResponsesClient
{
    // Dieser Client ist bewusst minimal für Responses API.
    // Er extrahiert NICHT fragil irgendwelche Felder mit Regex, sondern parsed pragmatisch
    // Output-JSON aus dem offiziellen 'output' Item, das wir selbst triggern.

    private readonly HttpClient _httpClient;
    private readonly BBT_OpenAiConfig _config;

    public BBT_OpenAiResponsesClient(HttpClient httpClient, BBT_OpenAiConfig config)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    public async Task<BBT_OpenAiIntentCallResult> CreateIntentAsync(
        string prompt,
        JsonElement intentJsonSchema)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            throw new ArgumentException("prompt is required.", nameof(prompt));
        }

        // Anonymous types serialize with their declared lowercase names, so these property names
        // are the wire field names. The schema JsonElement is written as-is under text.format, and
        // strict asks the service to hold the output to that schema.
        var requestPayload = new
        {
            model = _config.Model,
            temperature = _config.Temperature,
            input = new object[]
            {
                new
                {
                    role = "user",
                    content = new object[]
                    {
                        new
                        {
                            type = "input_text",
                            text = prompt
                        }
                    }
                }
            },
            text = new
            {
                format = new
                {
                    type = "json_schema",
                    name = "BBT_StrategyIntentV1",
                    schema = intentJsonSchema,
                    strict = true
                }
            }
        };

        var requestJson = JsonSerializer.Serialize(
            requestPayload,
            new JsonSerializerOptions
            {
                WriteIndented = false
            });

        // The timing spans all attempts, including the backoff delays.
        var started = DateTimeOffset.UtcNow;
        Exception lastException = null;
        HttpResponseMessage response = null;
        string responseJson = "";

        // Bis zu 3 Versuche, nur bei transienten HttpClient-Fehlern.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            // A fresh request message is built per attempt because HttpClient refuses to send the
            // same HttpRequestMessage twice.
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, _config.BaseUrl + "/responses");
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.ApiKey);
            httpRequest.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");

            try
            {
                // Only HttpRequestException is retried. An error status code still reaches break,
                // and other exceptions, such as timeouts, propagate unwrapped.
                response = await _httpClient.SendAsync(httpRequest);
                responseJson = await response.Content.ReadAsStringAsync();
                lastException = null;
                break;
            }
            catch (HttpRequestException ex)
            {
                lastException = ex;
                // The backoff doubles per attempt: 1000 ms, 2000 ms, then 4000 ms after the third
                // failure.
                await Task.Delay((int)Math.Pow(2, attempt - 1) * 1000);
            }
        }

        var ended = DateTimeOffset.UtcNow;

        if (lastException != null)
        {
            throw new InvalidOperationException("OpenAI request failed after retries.", lastException);
        }

        if (response == null)
        {
            throw new InvalidOperationException("OpenAI request failed (no response).");
        }

        // The body is included in the message so that service error details reach the caller.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"OpenAI Responses API error: HTTP {(int)response.StatusCode} {response.ReasonPhrase}. Body: {responseJson}");
        }

        // The success flag and error are discarded. When nothing is found, OutputText stays empty
        // or holds blank text, so callers must check it themselves.
        TryExtractOutputJsonText(responseJson, out var outputJsonText, out _);

        return new BBT_OpenAiIntentCallResult(
            requestJson,
            responseJson,
            outputJsonText,
            started,
            ended);
    }

    /// <summary>
    /// Returns the first output_text part with non-blank text, scanning output items and their
    /// content parts in order. Any parse exception becomes a false return carrying the exception
    /// message.
    /// </summary>
    public static bool TryExtractOutputJsonText(
        string responsesApiJson,
        out string outputJsonText,
        out string error)
    {
        outputJsonText = string.Empty;
        error = null;

        if (string.IsNullOrWhiteSpace(responsesApiJson))
        {
            error = "responsesApiJson is empty.";
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(responsesApiJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Array)
            {
                error = "Missing 'output' array in Responses API payload.";
                return false;
            }

            foreach (var item in output.EnumerateArray())
            {
                // Items without a content array are skipped instead of failing the extraction.
                if (!item.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                foreach (var c in content.EnumerateArray())
                {
                    var type = c.TryGetProperty("type", out var typeProp) && typeProp.ValueKind == JsonValueKind.String
                        ? typeProp.GetString()
                        : null;

                    // Type matching ignores case. A part with a missing or non-string type yields
                    // null here and is skipped.
                    if (!string.Equals(type, "output_text", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (c.TryGetProperty("text", out var textProp) && textProp.ValueKind == JsonValueKind.String)
                    {
                        outputJsonText = textProp.GetString() ?? string.Empty;
                        // Blank text does not end the search, but it stays in outputJsonText if no
                        // later part qualifies.
                        if (!string.IsNullOrWhiteSpace(outputJsonText))
                        {
                            return true;
                        }
                    }
                }
            }

            error = "No output_text.text found in Responses API payload.";
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}

/// <summary>
/// Holds the exact serialized request, the raw response body and the extracted text, plus UTC start
/// and end times covering the whole call.
/// </summary>
public sealed record BBT_OpenAiIntentCallResult(
    string RequestJson,
    string ResponseJson,
    string OutputText,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc);
