/*
 * Describes backup sources and retention limits, with defaults for history periods, versions and
 * free-space reserve.
 */
using System;

namespace DalreTia.Core;

public sealed record BackupSource(Guid Id, string FriendlyName, string RootPath, string OwnerName, bool Enabled = true);

public sealed record RetentionPolicy(
    int DailyDays = 30,
    int WeeklyWeeks = 8,
    int MonthlyMonths = 6,
    int HistoryCapacityPercent = 20,
    long MinimumFreeBytes = 6L * 1024 * 1024 * 1024,
    int MinimumFreePercent = 5,
    int MaximumVersionsPerFile = 0)
{
    /// <summary>
    /// Takes the smaller value: 5% of a 100 GB volume is 5 GB, which is under the 6 GiB default.
    /// </summary>
    public long SafeFreeSpaceReserve(long totalCapacity) => Math.Min(MinimumFreeBytes, totalCapacity * MinimumFreePercent / 100L);
}
