using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Osmium.Core.Services;

public sealed class LoggingService : IDisposable
{
    private readonly string _logDir;
    private readonly object _lock = new();
    private readonly ConcurrentQueue<string> _recentLines = new();
    private readonly string _logFilePath;
    private StreamWriter? _writer;
    private bool _disposed;

    public event Action<string>? LogLineAdded;

    /// <summary>Directory that contains all log files.</summary>
    public string LogDirectory => _logDir;

    /// <summary>Full path of the current session's log file.</summary>
    public string CurrentLogFile => _logFilePath;

    public LoggingService(string appDataDir)
    {
        _logDir = Path.Combine(appDataDir, "logs");
        Directory.CreateDirectory(_logDir);
        // Pruning runs before this session's file exists, so at most nine older session logs
        // survive alongside the new one.
        PruneOldLogs();

        // Names use whole Unix seconds, so two sessions started in the same second share a path,
        // and FileMode.Create truncates it.
        _logFilePath = Path.Combine(_logDir, $"Osmium-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.log");
        lock (_lock) { OpenWriterLocked(); }
    }

    private void OpenWriterLocked()
    {
        try
        {
            Directory.CreateDirectory(_logDir); // recreate if ClearLogs wiped the directory
            // FileShare.Read lets other readers open the file while it is written. ClearLogs
            // reopens the same path, so the file restarts empty.
            _writer = new StreamWriter(
                new FileStream(_logFilePath, FileMode.Create, FileAccess.Write, FileShare.Read),
                new UTF8Encoding(false)
            )
            { AutoFlush = true };
        }
        catch
        {
            // With no writer, lines still reach the in-memory buffer and LogLineAdded, but nothing
            // is written to disk.
            _writer = null;
        }
    }

    public void Info(string message)   => Write("INFO",   message);
    public void Warn(string message)   => Write("WARN",   message);
    public void Error(string message)  => Write("ERROR",  message);
    public void RawNative(string message) => Write("NATIVE", message);

    public IReadOnlyList<string> GetRecentLines() => [.. _recentLines];

    /// <summary>Returns (fileCount, totalBytes) across the entire log directory tree.</summary>
    public (int count, long bytes) GetLogStorageStats()
    {
        lock (_lock) { if (!_disposed) { try { _writer?.Flush(); } catch { } } }

        int count = 0;
        long bytes = 0;
        try
        {
            if (!Directory.Exists(_logDir)) return (0, 0L);
            foreach (var fi in new DirectoryInfo(_logDir).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                try { bytes += fi.Length; count++; } catch { }
            }
        }
        catch { }
        return (count, bytes);
    }

    /// <summary>
    /// Closes, deletes, and recreates the log directory and current session file.
    /// Returns the number of files removed and total bytes freed.
    /// </summary>
    public (int count, long bytes) ClearLogs()
    {
        int count = 0;
        long bytes = 0;

        lock (_lock)
        {
            if (_disposed) return (0, 0L);

            // 1. Close the active writer so its handle is released
            try { _writer?.Dispose(); } catch { }
            _writer = null;

            // 2. Delete every file in the tree, then prune empty directories
            try
            {
                if (Directory.Exists(_logDir))
                {
                    foreach (var fi in new DirectoryInfo(_logDir).EnumerateFiles("*", SearchOption.AllDirectories))
                    {
                        // Size is read before deleting, so only files actually removed count
                        // toward the freed bytes.
                        try { var sz = fi.Length; fi.Delete(); count++; bytes += sz; } catch { }
                    }

                    // Remove subdirectories that are now empty (deepest first)
                    foreach (var di in new DirectoryInfo(_logDir)
                        .EnumerateDirectories("*", SearchOption.AllDirectories)
                        .OrderByDescending(d => d.FullName.Length))
                    {
                        try { if (!di.EnumerateFileSystemInfos().Any()) di.Delete(); } catch { }
                    }
                }
            }
            catch { }


            // 3. Clear the in-memory ring buffer
            while (_recentLines.TryDequeue(out _)) { }

            // 4. Open a fresh log file for the current session (same path, new handle)
            OpenWriterLocked();
        }

        return (count, bytes);
    }

    private void Write(string level, string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}";
        // The queue is trimmed outside the lock to its newest 300 lines. Under concurrent writers
        // it can briefly hold more.
        _recentLines.Enqueue(line);
        while (_recentLines.Count > 300) _recentLines.TryDequeue(out _);
        lock (_lock)
        {
            if (!_disposed) _writer?.WriteLine(line);
        }
        // Raised outside the lock, so a slow handler does not hold up file writes from other
        // threads.
        LogLineAdded?.Invoke(line);
    }

    private void PruneOldLogs()
    {
        try
        {
            foreach (var file in new DirectoryInfo(_logDir)
                .GetFiles("Osmium-*.log")
                .OrderByDescending(f => f.CreationTimeUtc)
                .Skip(9))
            {
                try { file.Delete(); } catch { }
            }
        }
        catch { }
    }

    public void Dispose()
    {
        // After this, writes skip the file and ClearLogs returns zeros.
        lock (_lock) { _disposed = true; _writer?.Dispose(); _writer = null; }
    }
}
