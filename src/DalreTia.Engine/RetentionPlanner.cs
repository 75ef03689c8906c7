using System.Globalization;
using DalreTia.Core;

namespace DalreTia.Engine;

internal sealed record RetentionPlan(IReadOnlyList<StoredVersion> Remove);

internal sealed class RetentionPlanner
{
    /// <summary>
    /// Per file, keeps every version within the daily window, the newest of each week within the
    /// weekly window and the newest of each month within the monthly window, at most
    /// MaximumVersionsPerFile of them when that is set. Then the oldest kept versions go while
    /// history uses more than its share of the drive or the drive's free space stays under the
    /// safe reserve.
    /// </summary>
    public RetentionPlan Plan(IReadOnlyList<StoredVersion> versions, RetentionPolicy policy, DateTimeOffset now, long totalCapacity, long freeBytes)
    {
        var remove = new List<StoredVersion>();
        var kept = new List<StoredVersion>();
        foreach (var file in versions.GroupBy(static version => version.LogicalPath, StringComparer.OrdinalIgnoreCase))
        {
            var weeks = new HashSet<(int, int)>();
            var months = new HashSet<(int, int)>();
            var keptForFile = 0;
            foreach (var version in file.OrderByDescending(static version => version.BackedUpUtc))
            {
                var date = version.BackedUpUtc.UtcDateTime;
                // Each week and month is marked by its newest version, whichever rule keeps it.
                var newestOfWeek = weeks.Add((ISOWeek.GetYear(date), ISOWeek.GetWeekOfYear(date)));
                var newestOfMonth = months.Add((date.Year, date.Month));
                var keep = version.BackedUpUtc >= now.AddDays(-policy.DailyDays)
                    || (newestOfWeek && version.BackedUpUtc >= now.AddDays(-7 * policy.WeeklyWeeks))
                    || (newestOfMonth && version.BackedUpUtc >= now.AddMonths(-policy.MonthlyMonths));
                if (keep && (policy.MaximumVersionsPerFile <= 0 || ++keptForFile <= policy.MaximumVersionsPerFile))
                    kept.Add(version);
                else
                    remove.Add(version);
            }
        }
        var historyLimit = totalCapacity * policy.HistoryCapacityPercent / 100;
        var reserve = policy.SafeFreeSpaceReserve(totalCapacity);
        var historyBytes = kept.Sum(static version => version.AllocatedBytes);
        var freed = remove.Sum(static version => version.AllocatedBytes);
        foreach (var version in kept.OrderBy(static version => version.BackedUpUtc))
        {
            if (historyBytes <= historyLimit && freeBytes + freed >= reserve) break;
            remove.Add(version);
            historyBytes -= version.AllocatedBytes;
            freed += version.AllocatedBytes;
        }
        return new RetentionPlan(remove);
    }
}
