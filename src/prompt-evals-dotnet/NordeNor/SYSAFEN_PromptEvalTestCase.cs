/*
 * One eval case as read from a suite JSON file. It maps test_name, prompt and an open-ended checks
 * object whose keys the evaluator looks up.
 */
using System.Text.Json.Serialization;

namespace NordeNor;

public sealed class SYSAFEN_PromptEvalTestCase
{
    [JsonPropertyName("test_name")]
    public string TestName { get; init; } = string.Empty;

    [JsonPropertyName("prompt")]
    public string Prompt { get; init; } = string.Empty;

    [JsonPropertyName("checks")]
    public Dictionary<string, object> Checks { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
