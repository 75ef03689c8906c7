/*
 * Checks ApplicationPackageMatcher: curated names map to a fixed package ID while add-ons of the
 * same product do not, and a strong match is chosen only when one candidate clearly wins.
 */
using DalreTia.Core;

namespace DalreTia.Tests;

public sealed class ApplicationPackageMatcherTests
{
    [Fact]
    public void FindCuratedMapsCuratedNamesAndRefusesAddOns()
    {
        Assert.Equal(new ApplicationPackageMatch("zoom", ApplicationMatchConfidence.Curated, 100), ApplicationPackageMatcher.FindCurated("Zoom Workplace (64-bit)"));
        Assert.Null(ApplicationPackageMatcher.FindCurated("Zoom Plugin for Outlook"));
    }

    [Fact]
    public void ChooseStrongMatchTakesAClearWinnerAndRefusesATie()
    {
        // The exact candidate wins over the shorter partial one, and a duplicate that differs only
        // in case does not count as a tie.
        Assert.Equal(new ApplicationPackageMatch("googlechrome", ApplicationMatchConfidence.Exact, 100), ApplicationPackageMatcher.ChooseStrongMatch("Google Chrome", ["googlechrome", "chrome", "GoogleChrome"]));
        Assert.Equal(ApplicationMatchConfidence.Likely, ApplicationPackageMatcher.ChooseStrongMatch("Google Chrome", ["chrome"])!.Confidence);
        // Each candidate covers only part of the name and neither wins, so nothing is chosen.
        Assert.Null(ApplicationPackageMatcher.ChooseStrongMatch("Visual Studio Code", ["visualstudio", "studiocode"]));
    }
}
