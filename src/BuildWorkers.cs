/*
 * Offers worker-count choices for the UI, turns a chosen item into an optional count, and passes a
 * fixed count to a child process through HOOKSHOT_JOBS, leaving it unset for Automatic.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System;
using System.Globalization;

namespace HookshotBuilder;

/// <summary>Build parallelism contract between the GUI and child processes.</summary>
internal static class BuildWorkers
{
    public const string Automatic = "Automatic";

    public static IEnumerable<object> Choices(int processors)
    {
        yield return Automatic;
        // Four processors yield Automatic, 1, 2, 3, 4; zero or negative still offers 1.
        for (var count = 1; count <= Math.Max(1, processors); count++)
            yield return count;
    }

    public static int? Selected(object value) => value switch
    {
        string s when s == Automatic => null,
        int n when n > 0 => n,
        _ => throw new ArgumentException("Choose Automatic or a positive number of build workers.")
    };

    public static void Apply(ProcessStartInfo info, int? count)
    {
        // Null does not match this pattern, so only a non-null count of zero or less throws.
        if (count is <= 0)
            throw new ArgumentOutOfRangeException(nameof(count), "Build workers must be positive.");
        if (count is int n)
            info.Environment["HOOKSHOT_JOBS"] = n.ToString(CultureInfo.InvariantCulture);
    }
}
