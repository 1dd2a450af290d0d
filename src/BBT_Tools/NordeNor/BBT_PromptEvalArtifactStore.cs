/*
 * Writes text artifacts into a single run directory, which is resolved to an absolute path and
 * created when the store is constructed.
 */
namespace NordeNor;

public sealed class BBT_PromptEvalArtifactStore
{
    private readonly string _runDirectory;

    public BBT_PromptEvalArtifactStore(string runDirectory)
    {
        if (string.IsNullOrWhiteSpace(runDirectory))
        {
            throw new ArgumentException("runDirectory is required.", nameof(runDirectory));
        }

        _runDirectory = Path.GetFullPath(runDirectory);
        Directory.CreateDirectory(_runDirectory);
    }

    public async Task WriteTextAsync(string relativeName, string content)
    {
        if (string.IsNullOrWhiteSpace(relativeName))
        {
            throw new ArgumentException("relativeName is required.", nameof(relativeName));
        }

        // Backslashes become forward slashes and leading slashes are removed, so Path.Combine
        // cannot treat the name as rooted and drop the run directory. For example, \sub\a.txt
        // becomes sub/a.txt.
        var relative = relativeName.Replace('\\', '/').TrimStart('/');
        var path = Path.Combine(_runDirectory, relative);

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Null content yields an empty file, and an existing file is overwritten.
        await File.WriteAllTextAsync(path, content ?? string.Empty);
    }
}
