/*
 * Immutable positional record bundling setup choices: backup destination and sources, triggers,
 * reminders, schedule, retention periods, retry limit and update settings, compared by value and
 * copied with `with`.
 */
using System.Collections.Generic;


namespace DalreTia.Shared;

/// <summary>
/// Only DestinationRootPath and SourcePaths are required; all others default, for example
/// ScheduleTimeLocal "18:00", which is kept as a string.
/// </summary>
public sealed record SetupConfiguration(
    string DestinationRootPath,
    IReadOnlyList<string> SourcePaths,
    bool TriggerOnDriveConnection = true,
    int MinimumAutomaticIntervalHours = 12,
    bool RemindersEnabled = true,
    int FirstReminderDays = 7,
    int ProminentReminderDays = 14,
    string Verification = "Standard",
    bool RunWhenFilesChangedOnReconnect = false,
    string? OwnerName = null,
    bool ScheduleEnabled = false,
    string ScheduleTimeLocal = "18:00",
    bool ScheduleRequiresMainsPower = false,
    int HistoryCapacityPercent = 20,
    int DailyRetentionDays = 30,
    int WeeklyRetentionWeeks = 8,
    int MonthlyRetentionMonths = 6,
    Guid? ExistingMachineId = null,
    string? ExistingMachineName = null,
    int MaximumCopyRetries = 3,
    bool WindowsNotificationsEnabled = true,
    bool IncludeInstalledApplications = true,
    bool AutomaticUpdatesEnabled = true,
    int MaximumVersionsPerFile = 0);
