namespace FtpBuilder;

internal static class IntervalBeeps
{
    /// <summary>Short beeps ahead of a real transition; a countdown for a damned short step is noise.</summary>
    internal const int Countdown = 3;
    private const int MinStepForCountdown = 10;

    /// <summary>What, if anything, should sound when playback crosses into this second.</summary>
    internal static IntervalBeep? At(IReadOnlyList<Step> steps, int position)
    {
        var start = 0;
        for (var i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            var end = start + step.Duration;
            if (position >= end) { start = end; continue; }
            if (position == start)
                return i > 0 && Changes(steps[i - 1], step) ? IntervalBeep.Long : null;
            // Short beeps only in the last three seconds of a step of at least ten seconds that is
            // followed by a different step.
            return end - position <= Countdown && step.Duration >= MinStepForCountdown && i + 1 < steps.Count
                && Changes(step, steps[i + 1]) ? IntervalBeep.Short : null;
        }
        // Past the end of the workout nothing sounds.
        return null;
    }

    // The same interval carried across consecutive blocks is not a transition.
    private static bool Changes(Step from, Step to) =>
        from.Free != to.Free || Math.Abs(from.End - to.Start) >= .01;
}
