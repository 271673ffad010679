/*
 * Turns millisecond elapsed readings into state-change events for one session. Each Observe call
 * does one of three things: it closes the current span with an event, returns nothing for a
 * repeated state until the heartbeat interval passes, or handles a gap. On a jump over 5000 ms or
 * a sleep, it emits the span up to the previous reading and restarts from the new one, so the gap
 * is counted nowhere.
 */
using System;

namespace SolreTor.Core;

public sealed class SessionClock
{
    private readonly string _sessionId;
    /// <summary>
    /// Starts at 0, so the first awake reading is compared against zero. Passing a null awake
    /// reading stores null and turns off the sleep check on the next call.
    /// </summary>
    private long? _lastAwake = 0;

    public SessionClock(string sessionId)
    {
        _sessionId = sessionId;
        State = "active";
        LastObserved = 0;
        StartOffset = 0;
        Seq = 0;
        GapDetected = false;
        LastGapMs = 0;
        ExcludedGapMs = 0;
        GapCount = 0;
        SleepDetected = false;
    }

    public string State { get; private set; }
    public long LastObserved { get; private set; }
    public long StartOffset { get; private set; }
    public long Seq { get; private set; }
    public bool GapDetected { get; private set; }
    public long LastGapMs { get; private set; }
    public long ExcludedGapMs { get; private set; }
    public int GapCount { get; private set; }
    public bool SleepDetected { get; private set; }

    public WorkEvent? Observe(
        long elapsed,
        string nextState,
        int heartbeatSeconds,
        bool force = false,
        long? awakeElapsed = null)
    {
        if (elapsed < LastObserved) throw new ArgumentOutOfRangeException(nameof(elapsed));
        if (State == "stopped") return null;

        ReadOnlySpan<string> valid = ["active", "idle", "break", "locked", "stopped"];
        if (!valid.Contains(nextState)) throw new ArgumentException("Invalid state");

        var delta = elapsed - LastObserved;
        // For example, 20000 ms elapsed against 5000 ms awake gives 15000, which is over 1000, so
        // this counts as sleep.
        var sleep = awakeElapsed is not null && _lastAwake is not null &&
                    delta - (awakeElapsed.Value - _lastAwake.Value) > 1000;
        var awake = awakeElapsed is not null && _lastAwake is not null &&
                    awakeElapsed.Value >= _lastAwake.Value && !sleep;
        _lastAwake = awakeElapsed;

        if (delta > 5000 || sleep)
        {
            LastGapMs = delta;
            ExcludedGapMs += delta;
            GapCount++;
            SleepDetected = sleep;

            // With no awake reading, awake is false, so every gap becomes locked. A gap also stays
            // locked while GapDetected is still set.
            var interrupted = GapDetected || sleep || delta >= 30000L || !awake;
            var replacement = nextState == "stopped" ? "stopped" : interrupted ? "locked" : nextState;
            // This runs before StartOffset and State change, so the event spans the old start up
            // to the last reading and leaves the gap out.
            var evt = Make(LastObserved, replacement);
            StartOffset = elapsed;
            LastObserved = elapsed;
            State = replacement;
            GapDetected = interrupted && replacement != "stopped";
            return evt;
        }

        LastObserved = elapsed;
        // With a heartbeat of 60, an unchanged state returns null until 60000 ms have passed since
        // StartOffset.
        if (!force && nextState == State && elapsed - StartOffset < heartbeatSeconds * 1000L)
            return null;

        var evt2 = Make(elapsed, nextState);
        StartOffset = elapsed;
        State = nextState;
        return evt2;
    }

    private WorkEvent Make(long end, string nextState)
    {
        var seq = ++Seq;
        return new WorkEvent(_sessionId, seq, StartOffset, end, State, nextState,
            DateTimeOffset.UtcNow.ToString("O"));
    }

    /// <summary>
    /// After this, a short gap with the awake clock running keeps the requested state again.
    /// </summary>
    public void ClearGap() => GapDetected = false;
}
