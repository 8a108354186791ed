/*
 * Listens to the .NET runtime's own garbage-collection events in process (EventListener on
 * "Microsoft-Windows-DotNETRuntime", GC keyword) and turns each collection into one observation:
 * its generation, reason, kind and how long the runtime had managed threads paused (from
 * SuspendEE begin to RestartEE end). The timing probe drains the queue on the UI thread, so frame
 * hitches can be lined up with collections. The queue is bounded: when nobody drains it the oldest
 * observations are dropped.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Tracing;

namespace Dorroren.WinUI;

/// <summary>In-process listener for runtime GC events, queued as <see cref="GcObservation"/>s.</summary>
internal sealed class GcEventProbe : EventListener
{
    /// <summary>One finished collection.</summary>
    public readonly record struct GcObservation(int Generation, string Reason, string Type, double PauseMs);

    private const string RuntimeSource = "Microsoft-Windows-DotNETRuntime";
    private const EventKeywords GcKeyword = (EventKeywords)0x1;
    private const int GCStart = 1, GCRestartEEEnd = 3, GCSuspendEEBegin = 9;
    private const int Capacity = 256;

    private static readonly string[] Reasons =
    [
        "AllocSmall", "Induced", "LowMemory", "Empty", "AllocLarge", "OutOfSpaceSOH", "OutOfSpaceLOH",
        "InducedNotForced", "Internal", "InducedLowMemory", "InducedCompacting", "LowMemoryHost", "PMFullGC",
        "LowMemoryHostBlocking",
    ];
    private static readonly string[] Types = ["NonConcurrent", "Background", "Foreground"];

    private readonly ConcurrentQueue<GcObservation> _queue = new();
    private readonly object _sync = new();
    private DateTime? _suspendStart;
    private (int Generation, string Reason, string Type)? _current;

    /// <summary>Take the oldest queued observation, if any.</summary>
    public bool TryDequeue(out GcObservation observation) => _queue.TryDequeue(out observation);

    protected override void OnEventSourceCreated(EventSource source)
    {
        if (source.Name == RuntimeSource)
            EnableEvents(source, EventLevel.Informational, GcKeyword);
    }

    protected override void OnEventWritten(EventWrittenEventArgs e)
    {
        lock (_sync)
        {
            switch (e.EventId)
            {
                case GCSuspendEEBegin:
                    _suspendStart = e.TimeStamp;
                    break;
                case GCStart:
                    _current = (ToInt(Payload(e, "Depth")),
                        Name(Reasons, ToInt(Payload(e, "Reason"))),
                        Name(Types, ToInt(Payload(e, "Type"))));
                    break;
                case GCRestartEEEnd:
                    if (_current is { } gc)
                    {
                        var pause = _suspendStart is { } start ? (e.TimeStamp - start).TotalMilliseconds : 0;
                        _queue.Enqueue(new GcObservation(gc.Generation, gc.Reason, gc.Type, Math.Max(0, pause)));
                        while (_queue.Count > Capacity && _queue.TryDequeue(out _)) { }
                    }
                    _current = null;
                    _suspendStart = null;
                    break;
            }
        }
    }

    private static object? Payload(EventWrittenEventArgs e, string name)
    {
        var index = e.PayloadNames?.IndexOf(name) ?? -1;
        return index >= 0 && e.Payload is { } payload && index < payload.Count ? payload[index] : null;
    }

    private static int ToInt(object? value) => value is IConvertible c ? c.ToInt32(null) : -1;

    private static string Name(string[] names, int value) =>
        value >= 0 && value < names.Length ? names[value] : value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
