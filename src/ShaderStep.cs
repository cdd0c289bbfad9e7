/*
 * Builds the shader stage's command-line switch and turns the stage's output into page text. Args
 * adds the skip switch when preparation is off, Reason pulls the cause out of a not-prepared line,
 * Note formats elapsed time with an estimate of what is left, and Skipped picks the summary shown
 * when shaders are left to the game.
 */
using System.Text.RegularExpressions;

namespace HookshotBuilder;

/// <summary>
/// The shader pre-caching stage. This class decides which command line the UI sends and turns the
/// stage's own reply into words.
/// </summary>
internal static class ShaderStep
{
    public const string Id = "shaders";

    /// <summary>The switch that keeps the stage out of the queue.</summary>
    public const string Later = "--no-prepare-shaders";

    public static List<string> Args(List<string> args, bool prepare)
    {
        // Appends to the caller's list and returns that same list, so the argument is changed in
        // place.
        if (!prepare) args.Add(Later);
        return args;
    }

    /// <summary>The reason the stage gave, if this build left the shaders to the game.</summary>
    public static string Reason(string line)
    {
        var m = NotPrepared.Match(line);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>"Preparing the shaders 3:12", the remaining time appended once it is known.</summary>
    public static string Note(double seconds, double fraction, string tail)
    {
        string head = $"Preparing the shaders {(int)seconds / 60}:{(int)seconds % 60:00}";
        if (fraction < 0.03 || seconds < 120)
            return head + " · working out how long this takes. It is 10 to 40 minutes on most PCs, "
                        + "more with fewer CPU cores or a graphics card without mesh shaders" + tail;
        // The remaining time extrapolates the elapsed rate: 600 s at 0.25 done gives 600 × 0.75 /
        // 0.25 = 1800 s, which becomes 30 minutes below. Capping the fraction at 0.999 keeps the
        // estimate positive when progress reports 1 or more.
        double left = seconds * (1 - Math.Min(fraction, 0.999)) / Math.Min(fraction, 0.999);
        if (left < 45) return head + " · Less than a minute left" + tail;
        if (left < 90) return head + " · About a minute left" + tail;
        int total = (int)Math.Round(left / 60);
        return $"{head} · {(total >= 60 ? $"About {total / 60} h {total % 60} min left" : $"About {total} minutes left")}" + tail;
    }

    /// <summary>The summary line above the list, or none. With a reason it names it; without one it
    /// says only that the shaders are left to the game, unless the stage has begun.</summary>
    public static string Skipped(bool began, string reason) =>
        reason != null ? "Left to the game's first start: " + reason
            : began ? null : "Left to the game's first start";

    /// <summary>
    /// Anchored at the line start; the greedy group runs to the last "): " in the line.
    /// </summary>
    private static readonly Regex NotPrepared = new(@"^the shaders were not prepared now \((.*)\): ");
}
