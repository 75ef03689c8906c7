/*
 * Checks the picker text: the root in upper case, then the label, then the capacity in binary
 * units. A label that only repeats the root shows as "Unnamed drive", and 1,649,267,441,664 bytes
 * shows as 1.5 TB.
 */
using DalreTia.Shared;

namespace DalreTia.Tests;

public sealed class PickerDisplayNameTests
{
    [Theory]
    [InlineData("  e:\\  ", 1_649_267_441_664L, "E:\\  —  Unnamed drive  —  1.5 TB")]
    [InlineData(" Backup ", 500L * 1024 * 1024 * 1024, "E:\\  —  Backup  —  500 GB")]
    public void PickerDisplayNameShowsLabelAndCapacity(string label, long capacity, string expected)
        => Assert.Equal(expected, new DestinationOption("E:\\", label, "NTFS", capacity, 0, true, false, false).PickerDisplayName);
}
