/*
 * Creates the output root and, inside it, a folder named after the run id, then returns the run
 * folder's absolute path; Directory.CreateDirectory leaves existing folders as they are.
 */
namespace NordeNor;

public static class SYSAFEN_PromptEvalPaths
{
    public static string EnsureRunDirectory(string outputRoot, string runId)
    {
        if (string.IsNullOrWhiteSpace(outputRoot))
        {
            throw new ArgumentException("outputRoot is required.", nameof(outputRoot));
        }

        if (string.IsNullOrWhiteSpace(runId))
        {
            throw new ArgumentException("runId is required.", nameof(runId));
        }

        var fullOutputRoot = Path.GetFullPath(outputRoot);
        Directory.CreateDirectory(fullOutputRoot);

        var runDirectory = Path.Combine(fullOutputRoot, runId);
        Directory.CreateDirectory(runDirectory);
        return runDirectory;
    }
}
