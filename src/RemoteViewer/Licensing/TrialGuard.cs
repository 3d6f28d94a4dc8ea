/*
 * Decides at start-up whether a trial build has passed its allowed days. If it has, it prints a
 * banner and ends the process with exit code 3; otherwise it prints the days left. Trial status
 * and the build timestamp come from assembly metadata read through Meta, and environment variables
 * can turn on trial mode and set the day count.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace RemoteViewer.Licensing;

/// <summary>
/// Trial builds (assembly metadata <c>RvTrial=true</c>, or env <c>RV_TRIAL</c>) embed a build timestamp
/// and run only <c>DefaultDays</c> after it. Licensed builds (<c>RvTrial</c> false/absent) skip the
/// check entirely. Call <see cref="Enforce"/> at start.
/// </summary>
public static class TrialGuard
{
    /// <summary>Default trial length; override at runtime with the RV_TRIAL_DAYS env var.</summary>
    public const int DefaultDays = 100;

    public static void Enforce(string serviceName)
    {
        // The entry assembly carries the metadata, and the calling assembly is used only when
        // there is no entry assembly.
        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
        if (asm is null || !IsTrial(asm)) return;   // licensed (non-trial) build — no check

        int days = DefaultDays;
        var envDays = Environment.GetEnvironmentVariable("RV_TRIAL_DAYS");
        // Only a non-negative integer replaces the default, so text or negative values keep
        // DefaultDays.
        if (!string.IsNullOrEmpty(envDays) && int.TryParse(envDays, out var d) && d >= 0) days = d;

        if (!TryBuildTimestampUtc(asm, out var built)) built = DateTime.UtcNow;  // fail open if unknown
        var expiry = built.AddDays(days);
        var now = DateTime.UtcNow;

        if (now >= expiry)
        {
            Console.WriteLine("========================================================================");
            Console.WriteLine($" {serviceName}: TRIAL EXPIRED");
            Console.WriteLine($"   built {built:yyyy-MM-dd} UTC · {days}-day trial ended {expiry:yyyy-MM-dd} UTC");
            Console.WriteLine("   Please obtain a licensed build to continue. Exiting.");
            Console.WriteLine("========================================================================");
            Environment.Exit(3);
            return;
        }

        // Partial days round up, so 89.2 days remaining shows as 90.
        int left = (int)Math.Ceiling((expiry - now).TotalDays);
        Console.WriteLine($"{serviceName}: TRIAL — {left} day(s) left (built {built:yyyy-MM-dd} UTC, expires {expiry:yyyy-MM-dd} UTC).");
    }

    private static bool IsTrial(Assembly asm)
    {
        var meta = Meta(asm, "RvTrial");
        // The metadata match is exact and case-sensitive, while the RV_TRIAL value is compared
        // ignoring case.
        if (meta is "true" or "1") return true;
        var env = Environment.GetEnvironmentVariable("RV_TRIAL");
        return env == "1" || string.Equals(env, "true", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryBuildTimestampUtc(Assembly asm, out DateTime utc)
    {
        var raw = Meta(asm, "BuildTimestampUtc");
        // A timestamp without an offset is taken as UTC, and one with an offset is converted to
        // UTC.
        if (!string.IsNullOrEmpty(raw) && DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc))
            return true;
        utc = default;
        return false;
    }

    private static string? Meta(Assembly asm, string key)
    {
        // The first attribute whose key matches, ignoring case, supplies the value.
        foreach (var a in asm.GetCustomAttributes<AssemblyMetadataAttribute>())
            if (string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase)) return a.Value;
        return null;
    }
}
