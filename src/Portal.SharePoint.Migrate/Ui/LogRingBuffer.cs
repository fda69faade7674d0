using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using Serilog.Events;

namespace Portal.SharePoint.Migrate.Ui;

/// <summary>
/// Serilog ILogEventSink that keeps the last N formatted log lines in memory
/// so the UI can tail them without needing file access. Thread-safe.
/// </summary>
public sealed class LogRingBuffer : Serilog.Core.ILogEventSink
{
    private readonly int _capacity;
    private readonly ConcurrentQueue<string> _lines = new();

    public LogRingBuffer(int capacity = 500) { _capacity = capacity; }

    public void Emit(LogEvent logEvent)
    {
        var sb = new StringBuilder(256);
        sb.Append($"{logEvent.Timestamp:HH:mm:ss.fff} [{logEvent.Level}] {logEvent.RenderMessage()}");
        if (logEvent.Exception != null) sb.Append(" | ").Append(logEvent.Exception.Message);
        _lines.Enqueue(sb.ToString());
        // Trims after enqueueing, so concurrent emitters can briefly exceed capacity; with
        // capacity zero or less every line is dropped.
        while (_lines.Count > _capacity && _lines.TryDequeue(out _)) { }
    }

    public IReadOnlyList<string> Snapshot(int? afterIndex = null)
    {
        var arr = _lines.ToArray();
        if (afterIndex is null or < 0) return arr;
        if (afterIndex.Value >= arr.Length) return Array.Empty<string>();
        // Positions count from the oldest retained line and shift once trimming starts; with 5
        // lines, 3 returns the last 2.
        return arr[afterIndex.Value..];
    }

    public int Count => _lines.Count;
}
