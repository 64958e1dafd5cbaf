/*
 * Checks how AppPaths.MarkerPath names marker files: one path per directory regardless of letter
 * case or trailing separator, and a file placed in MarkersDir. The file name is the lowercased
 * folder name, an underscore, 12 hex digits and the marker suffix.
 */
using System.IO;
using Xunit;

namespace LandeRia.Tests;

public class AppPathsTests
{
    [Fact]
    public void MarkerPath_SameDirectoryGivesSameMarkerWhateverItsSpelling()
    {
        string dir = Path.Combine(Path.GetTempPath(), "FenveRa", "Brino");
        string marker = AppPaths.MarkerPath(".fenvera_installed", dir);

        // Upper case and a trailing separator must give the same marker, while another directory
        // or another suffix must give a different one.
        Assert.Equal(marker, AppPaths.MarkerPath(".fenvera_installed", dir.ToUpperInvariant() + Path.DirectorySeparatorChar));
        Assert.NotEqual(marker, AppPaths.MarkerPath(".fenvera_installed", dir + "2"));
        Assert.NotEqual(marker, AppPaths.MarkerPath(".fenvera_full_installed", dir));
        Assert.Equal(AppPaths.MarkersDir, Path.GetDirectoryName(marker));
        Assert.Matches("^brino_[0-9a-f]{12}\\.fenvera_installed$", Path.GetFileName(marker));
        Assert.True(Directory.Exists(AppPaths.MarkersDir));
    }

    [Fact]
    public void MarkerPath_LongFolderNameKeepsItsFirst24Characters()
    {
        string dir = Path.Combine(Path.GetTempPath(), "World of Warcraft Cataclysm Client");

        // A folder name longer than 24 characters is cut to its first 24, lowercased, before the
        // underscore.
        Assert.StartsWith("world of warcraft catacl_", Path.GetFileName(AppPaths.MarkerPath(".m", dir)));
    }
}
