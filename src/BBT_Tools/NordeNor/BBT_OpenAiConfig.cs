using System.Globalization;

namespace NordeNor;

/// <summary>
/// Lädt OpenAI-Konfiguration aus Environment-Variablen.
///
/// Regeln:
/// - Keine harten Defaults außer base_url und temperature (falls API/Response-Format default/raw nötig ist).
/// - API key + model müssen explizit gesetzt sein.
///
/// Umgebungsvariablen:
/// - OPENAI_API_KEY (required)
/// - OPENAI_MODEL (required)
/// - OPENAI_BASE_URL (optional, default: https://api.openai.com/v1)
/// - OPENAI_TEMPERATURE (optional, default: 0.7)
/// </summary>
public sealed class BBT_OpenAiConfig
{
    public string ApiKey { get; }
    public string BaseUrl { get; }
    public string Model { get; }
    public decimal Temperature { get; }

    private BBT_OpenAiConfig(
        string apiKey,
        string baseUrl,
        string model,
        decimal temperature)
    {
        ApiKey = apiKey;
        BaseUrl = baseUrl;
        Model = model;
        Temperature = temperature;
    }

    public static BBT_OpenAiConfig LoadFromEnvironment()
    {
        // Wir tolerieren absichtlich keine versteckten defaults für API-Keys und models,
        // weil ein stiller default hier echten API-Failures führt und Eval-Ergebnisse verschiebt.
        var apiKey = (Environment.GetEnvironmentVariable("OPENAI_API_KEY") ?? string.Empty).Trim();
        // A whitespace-only key counts as missing.
        if (apiKey.Length == 0)
        {
            throw new InvalidOperationException("Missing OPENAI_API_KEY environment variable.");
        }

        // The trailing slash is trimmed because the client appends "/responses". A variable that
        // is set but blank also falls back to the default.
        var baseUrl = (Environment.GetEnvironmentVariable("OPENAI_BASE_URL") ?? "https://api.openai.com/v1").Trim().TrimEnd('/');
        if (baseUrl.Length == 0)
        {
            baseUrl = "https://api.openai.com/v1";
        }

        var model = (Environment.GetEnvironmentVariable("OPENAI_MODEL") ?? string.Empty).Trim();
        if (model.Length == 0)
        {
            throw new InvalidOperationException("Missing OPENAI_MODEL environment variable (e.g. a Responses-capable model).");
        }

        var temperature = 0.7m;
        var temperatureRaw = (Environment.GetEnvironmentVariable("OPENAI_TEMPERATURE") ?? string.Empty).Trim();
        // Invariant culture is tried first so "0.2" works on any machine; the current culture then
        // accepts forms like "0,2". An unparsable value silently keeps 0.7, and no range is
        // checked.
        if (temperatureRaw.Length > 0 &&
            (decimal.TryParse(temperatureRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedTemperature) ||
             decimal.TryParse(temperatureRaw, out parsedTemperature)))
        {
            temperature = parsedTemperature;
        }

        return new BBT_OpenAiConfig(apiKey, baseUrl, model, temperature);
    }
}
