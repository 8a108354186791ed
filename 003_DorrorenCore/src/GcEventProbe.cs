/*
 * Listens to the runtime's own garbage-collection events and queues one observation per
 * collection (generation, reason, kind and how long the program was paused) for the frame probe.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Tracing;

namespace Dorroren.Core;

/// <summary>Queues the runtime's garbage collections as they happen.</summary>
public sealed class GcEventProbe : EventListener
{
    /// <summary>One collection: generation, reason, kind and pause length.</summary>
    public readonly record struct GcObservation(int Generation, string Reason, string Type, double PauseMs);

    private const int Capacity = 256;
    private static readonly string[] Reasons =
        ["AllocSmall", "Induced", "LowMemory", "Empty", "AllocLarge", "OutOfSpaceSOH", "OutOfSpaceLOH", "InducedNotForced", "Internal", "InducedLowMemory"];
    private static readonly string[] Types = ["NonConcurrent", "Background", "Foreground"];

    private readonly ConcurrentQueue<GcObservation> _queue = new();
    private long _suspendTicks;
    private int _generation;
    private string _reason = "";
    private string _type = "";

    /// <summary>Takes the oldest queued collection.</summary>
    public bool TryDequeue(out GcObservation observation) => _queue.TryDequeue(out observation);

    protected override void OnEventSourceCreated(EventSource source)
    {
        if (source.Name == "Microsoft-Windows-DotNETRuntime")
            EnableEvents(source, EventLevel.Informational, (EventKeywords)1 /* GC */);
    }

    protected override void OnEventWritten(EventWrittenEventArgs e)
    {
        switch (e.EventId)
        {
            case 9: // GCSuspendEEBegin
                _suspendTicks = System.Diagnostics.Stopwatch.GetTimestamp();
                break;
            case 1: // GCStart
                _generation = Convert.ToInt32(Payload(e, "Depth") ?? 0);
                _reason = Name(Reasons, Payload(e, "Reason"));
                _type = Name(Types, Payload(e, "Type"));
                break;
            case 3 when _suspendTicks != 0: // GCRestartEEEnd
                var pauseMs = System.Diagnostics.Stopwatch.GetElapsedTime(_suspendTicks).TotalMilliseconds;
                _suspendTicks = 0;
                if (_queue.Count < Capacity) _queue.Enqueue(new GcObservation(_generation, _reason, _type, pauseMs));
                break;
        }
    }

    private static object? Payload(EventWrittenEventArgs e, string name)
    {
        var i = e.PayloadNames?.IndexOf(name) ?? -1;
        return i >= 0 && e.Payload is { } p && i < p.Count ? p[i] : null;
    }

    private static string Name(string[] names, object? value)
    {
        var i = value is null ? -1 : Convert.ToInt32(value);
        return i >= 0 && i < names.Length ? names[i] : i.ToString();
    }
}
