/*
 * Maps an installed application's display name to a package id, either from a fixed name list or
 * by scoring candidate ids. FindCurated checks the list, while ChooseStrongMatch ranks the
 * supplied ids through Score, which compares both strings after Normalise.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalreTia.Core;

public sealed record ApplicationPackageMatch(
    string PackageId,
    ApplicationMatchConfidence Confidence,
    int Score);

public static class ApplicationPackageMatcher
{
    /// <summary>
    /// Matching takes the first entry whose name appears anywhere in the display name, so longer
    /// names must come before names they contain, such as "keepassxc" before "keepass".
    /// </summary>
    private static readonly (string Name, string PackageId)[] CuratedMappings =
    [
        ("google chrome", "googlechrome"), ("mozilla firefox", "firefox"), ("adobe acrobat reader", "adobereader"),
        ("adobe reader", "adobereader"), ("7-zip", "7zip"), ("notepad++", "notepadplusplus"),
        ("vlc media player", "vlc"), ("microsoft visual studio code", "vscode"), ("libreoffice", "libreoffice-fresh"),
        ("mozilla thunderbird", "thunderbird"), ("filezilla", "filezilla"), ("putty", "putty"),
        ("winscp", "winscp"), ("teamviewer", "teamviewer"), ("anydesk", "anydesk"), ("zoom workplace", "zoom"),
        ("zoom", "zoom"), ("discord", "discord"), ("spotify", "spotify"), ("steam", "steam"), ("gimp", "gimp"),
        ("audacity", "audacity"), ("obs studio", "obs-studio"), ("handbrake", "handbrake"), ("calibre", "calibre"),
        ("keepassxc", "keepassxc"), ("keepass", "keepass"), ("bitwarden", "bitwarden"), ("malwarebytes", "malwarebytes"),
        ("ccleaner", "ccleaner"), ("everything", "everything")
    ];

    public static ApplicationPackageMatch? FindCurated(string displayName)
    {
        var name = displayName.Trim();

        // Names that mention add-ons, runtimes or updates return null before the list is searched.
        if (new[] { "plugin", "plug-in", "add-in", "language pack", "runtime", "update" }
            .Any(term => name.Contains(term, StringComparison.OrdinalIgnoreCase)))
            return null;

        var mapping = CuratedMappings.FirstOrDefault(item => name.Contains(item.Name, StringComparison.OrdinalIgnoreCase));

        // FirstOrDefault yields a default tuple when no entry matches.
        return mapping == default ? null : new(mapping.PackageId, ApplicationMatchConfidence.Curated, 100);
    }

    public static ApplicationPackageMatch? ChooseStrongMatch(string displayName, IEnumerable<string> packageIds)
    {
        var matches = packageIds
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(id => new { Id = id, Score = Score(displayName, id) })
            .Where(item => item.Score >= 82)
            .OrderByDescending(item => item.Score)
            .ToArray();

        // Only scores of 88 or 100 pass the 82 cut, and the best must lead the next by at least 8,
        // so two candidates scoring 88 give null.
        if (matches.Length == 0 || (matches.Length > 1 && matches[0].Score - matches[1].Score < 8))
            return null;

        // Only a score of 100, meaning equal normalised strings, counts as Exact.
        return new(matches[0].Id, matches[0].Score == 100 ? ApplicationMatchConfidence.Exact : ApplicationMatchConfidence.Likely, matches[0].Score);
    }

    public static int Score(string displayName, string packageId)
    {
        var name = Normalise(displayName);
        var package = Normalise(packageId);

        if (name.Length == 0 || package.Length == 0) return 0;
        if (name == package) return 100;

        // Containment scores 88 when the shorter string is at least 45% of the longer and 70
        // otherwise; "audacity" in "audacity34" is 80%, giving 88.
        if (package.Length >= 4 && name.Contains(package, StringComparison.Ordinal))
            return package.Length * 100 / name.Length < 45 ? 70 : 88;

        if (name.Length >= 4 && package.Contains(name, StringComparison.Ordinal))
            return name.Length * 100 / package.Length < 45 ? 70 : 88;

        return 0;
    }

    /// <summary>
    /// Lowercases the value, turns '+' into "plus" and drops other non-alphanumerics, so
    /// "Notepad++" becomes "notepadplusplus".
    /// </summary>
    private static string Normalise(string value) => new(value.ToLowerInvariant()
        .SelectMany(character => character == '+' ? "plus" :
            char.IsLetterOrDigit(character) ? character.ToString() : string.Empty)
        .ToArray());
}
