/*
 * Builds a run id from UTC time to the second plus eight GUID hex characters, so runs in the same
 * second differ.
 */
namespace NordeNor;

public static class SYSAFEN_PromptEvalRunId
{
    public static string NewRunId()
    {
        var ts = DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'");
        var suffix = Guid.NewGuid().ToString("N")[..8];
        return $"{ts}_{suffix}";
    }
}
