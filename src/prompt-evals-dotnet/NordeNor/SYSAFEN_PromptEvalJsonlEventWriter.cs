/*
 * Appends one JSON object per line to an events file. Each object is an envelope holding a UTC
 * timestamp, the run id given at construction, the trimmed event type and the caller's details.
 * The stream is opened in append mode with read sharing, and each line is flushed as soon as it is
 * written, so other readers can follow the file while a run is in progress.
 */
using System.Text.Json;

namespace NordeNor;

public sealed class SYSAFEN_PromptEvalJsonlEventWriter : IAsyncDisposable
{
    private readonly string _runId;
    private readonly StreamWriter _writer;
    private bool _disposed;

    public SYSAFEN_PromptEvalJsonlEventWriter(string runId, string eventsFilePath)
    {
        if (string.IsNullOrWhiteSpace(runId))
        {
            throw new ArgumentException("runId is required.", nameof(runId));
        }

        if (string.IsNullOrWhiteSpace(eventsFilePath))
        {
            throw new ArgumentException("eventsFilePath is required.", nameof(eventsFilePath));
        }

        _runId = runId;
        // The parent directory is created first because opening a FileStream in a folder that does
        // not exist throws.
        var directory = Path.GetDirectoryName(Path.GetFullPath(eventsFilePath));
        Directory.CreateDirectory(directory!);

        var stream = new FileStream(eventsFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
        _writer = new StreamWriter(stream);
    }

    public async Task WriteEventAsync(string eventType, object details)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SYSAFEN_PromptEvalJsonlEventWriter));
        }

        if (string.IsNullOrWhiteSpace(eventType))
        {
            throw new ArgumentException("eventType is required.", nameof(eventType));
        }

        var envelope = new Dictionary<string, object?>
        {
            ["ts_utc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["run_id"] = _runId,
            ["event_type"] = eventType.Trim(),
            ["details"] = details
        };

        var line = JsonSerializer.Serialize(envelope, new JsonSerializerOptions
        {
            WriteIndented = false
        });

        await _writer.WriteLineAsync(line);
        await _writer.FlushAsync();
    }

    /// <summary>
    /// A second call returns at once. After the first call, WriteEventAsync throws
    /// ObjectDisposedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        await _writer.DisposeAsync();
    }
}
