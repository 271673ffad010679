/*
 * Feeds SessionClock elapsed-ms readings with a state name and checks the WorkEvent each reading
 * returns. Span asserts the session and the state transition, then returns start, end and sequence
 * number for comparison. The third argument acts as a heartbeat in seconds, and the tests cover
 * forced events, a stop, gaps, sleeps seen through the awake clock, and bad input.
 */
using SolreTor.Core;

namespace SolreTor.Core.Tests;

public class SessionClockTests
{
    [Fact]
    public void StateChangeHeartbeatForceAndStop()
    {
        var clock = new SessionClock("s1");
        Assert.Null(clock.Observe(1000, "active", 3));
        // The first reading opens the span at 0, so the change at 2000 closes 0–2000 as sequence
        // 1.
        Assert.Equal(new[] { 0L, 2000L, 1L }, Span(clock.Observe(2000, "idle", 3), "active", "idle"));
        Assert.Null(clock.Observe(4000, "idle", 3));
        // 3000 ms after the last event at 2000 reaches the 3 s heartbeat. At 4000 only 2000 ms had
        // passed.
        Assert.Equal(new[] { 2000L, 5000L, 2L }, Span(clock.Observe(5000, "idle", 3), "idle", "idle"));
        Assert.Equal(new[] { 5000L, 5500L, 3L }, Span(clock.Observe(5500, "idle", 3, force: true), "idle", "idle"));
        Assert.Equal(new[] { 5500L, 6000L, 4L }, Span(clock.Observe(6000, "stopped", 3), "idle", "stopped"));
        // Once stopped, even forced readings give no event and the state stays stopped.
        Assert.Null(clock.Observe(7000, "active", 3, force: true));
        Assert.Equal("stopped", clock.State);
    }

    [Fact]
    public void GapClosesSpanAtPreviousReadingAndLocksWithoutAwakeClock()
    {
        var clock = new SessionClock("s1");
        Assert.Null(clock.Observe(1000, "active", 60));
        // With no awake clock, the 7000 ms jump closes the span at the previous reading (1000),
        // excludes the gap and moves the state to locked.
        Assert.Equal(new[] { 0L, 1000L, 1L }, Span(clock.Observe(8000, "active", 60), "active", "locked"));
        Assert.Equal((7000L, 7000L, 1, true, "locked"),
            (clock.LastGapMs, clock.ExcludedGapMs, clock.GapCount, clock.GapDetected, clock.State));
        Assert.Equal(new[] { 8000L, 9000L, 2L }, Span(clock.Observe(9000, "active", 60), "locked", "active"));
    }

    [Fact]
    public void SleepSeenThroughAwakeClockLocksUntilClearGap()
    {
        var clock = new SessionClock("s1");
        Assert.Null(clock.Observe(1000, "active", 60, awakeElapsed: 1000));
        // 2000 ms passed but the awake clock stood still: a sleep, though under 5000 ms.
        Assert.Equal(new[] { 0L, 1000L, 1L }, Span(clock.Observe(3000, "active", 60, awakeElapsed: 1000), "active", "locked"));
        Assert.True(clock.SleepDetected);
        Span(clock.Observe(4000, "active", 60, awakeElapsed: 2000), "locked", "active");
        // A short gap with the awake clock running stays locked while GapDetected is set.
        Span(clock.Observe(10000, "active", 60, awakeElapsed: 8000), "active", "locked");
        Assert.False(clock.SleepDetected);
        clock.ClearGap();
        Span(clock.Observe(16000, "active", 60, awakeElapsed: 14000), "locked", "active");
        Assert.False(clock.GapDetected);
        // The excluded gaps are 2000 + 6000 + 6000 = 14000 ms over 3 gaps.
        Assert.Equal(("active", 14000L, 3), (clock.State, clock.ExcludedGapMs, clock.GapCount));
    }

    [Fact]
    public void RejectsReadingsGoingBackAndUnknownStates()
    {
        var clock = new SessionClock("s1");
        clock.Observe(2000, "idle", 60);
        // A reading earlier than the last one is refused, and so is a state name the clock does
        // not know.
        Assert.Throws<ArgumentOutOfRangeException>(() => clock.Observe(1000, "idle", 60));
        Assert.Throws<ArgumentException>(() => clock.Observe(3000, "asleep", 60));
    }

    private static long[] Span(WorkEvent? evt, string state, string nextState)
    {
        Assert.NotNull(evt);
        Assert.Equal(("s1", state, nextState), (evt.SessionId, evt.State, evt.NextState));
        return [evt.StartMs, evt.EndMs, evt.Seq];
    }
}
