using DalreTia.Core;
using DalreTia.Engine;

namespace DalreTia.Tests;

public sealed class RetentionPlannerTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Versions of one file, given by age in days; the planner's removals come back as ages.
    /// </summary>
    [Theory]
    // Daily window keeps everything; the weekly window keeps the newest of each week only.
    [InlineData(new[] { 1, 2, 3, 40, 41 }, 0, 1_000_000_000L, new[] { 41 })]
    // Past the weekly window only the newest of a month stays, and nothing past the monthly one.
    [InlineData(new[] { 100, 101, 400 }, 0, 1_000_000_000L, new[] { 101, 400 })]
    // At most two versions per file.
    [InlineData(new[] { 1, 2, 3 }, 2, 1_000_000_000L, new[] { 3 })]
    // Too little free space removes the oldest kept versions until the reserve is met.
    [InlineData(new[] { 1, 2, 3 }, 0, 49_800L, new[] { 3, 2 })]
    public void PlanRemovesWhatThePolicyDoesNotKeep(int[] agesInDays, int maximumVersions, long freeBytes, int[] removedAges)
    {
        var versions = agesInDays.Select(age => new StoredVersion(Guid.NewGuid(), "x/report.txt", Now.AddDays(-age), 100)).ToArray();
        var policy = new RetentionPolicy(DailyDays: 30, WeeklyWeeks: 8, MonthlyMonths: 6, HistoryCapacityPercent: 20, MinimumFreeBytes: 50_000, MaximumVersionsPerFile: maximumVersions);

        var plan = new RetentionPlanner().Plan(versions, policy, Now, 1_000_000, freeBytes);

        Assert.Equal(removedAges, plan.Remove.Select(version => (int)(Now - version.BackedUpUtc).TotalDays));
    }

    [Fact]
    public void HistoryOverItsShareLosesItsOldestVersions()
    {
        var versions = new[] { 1, 2, 3 }.Select(age => new StoredVersion(Guid.NewGuid(), $"x/{age}.txt", Now.AddDays(-age), 100_000)).ToArray();

        var plan = new RetentionPlanner().Plan(versions, new RetentionPolicy(HistoryCapacityPercent: 20, MinimumFreeBytes: 0), Now, 1_000_000, 1_000_000);

        Assert.Equal(3, (int)(Now - Assert.Single(plan.Remove).BackedUpUtc).TotalDays);
    }
}
