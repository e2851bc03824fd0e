/*
 * Holds a saved AI connection record and a summary of the local account data available to import,
 * which reports whether anything is present and produces a label for each present item.
 */
using System.Collections.Generic;

namespace FtpBuilder;

public sealed record AiConnection(
    string Id,
    string Name,
    long Created,
    long LastUsed);

/// <summary>What is available to import for the current local account.</summary>
internal readonly record struct LocalAccountData(
    int Rides,
    int Plans,
    int Workouts,
    bool Profile,
    bool Recovery,
    bool IntervalsKey)
{
    /// <summary>
    /// False only when every count is zero or below and every flag is false.
    /// </summary>
    public bool Any =>
        Rides > 0 || Plans > 0 || Workouts > 0 || Profile || Recovery || IntervalsKey;

    /// <summary>
    /// Labels come in a fixed order and skip zero counts and false flags, so the sequence is empty
    /// exactly when Any is false.
    /// </summary>
    public IEnumerable<string> Labels()
    {
        if (Rides > 0)
        {
            yield return L.Count(Rides, "ride", "rides");
        }

        if (Plans > 0)
        {
            yield return L.Count(Plans, "plan", "plans");
        }

        if (Workouts > 0)
        {
            yield return L.Count(Workouts, "own workout", "own workouts");
        }

        if (Profile)
        {
            yield return L.T("Profile");
        }

        if (Recovery)
        {
            yield return L.T("Recovery data");
        }

        if (IntervalsKey)
        {
            yield return L.T("intervals.icu key");
        }
    }
}
