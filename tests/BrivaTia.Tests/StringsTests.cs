/*
 * Checks the string table under the invariant culture: a plain lookup, formatting with a value,
 * singular and plural counts, a count with an extra argument, and an unknown key coming back as
 * itself.
 */
using System.Globalization;
using BrivaTia.Client.Resources;

namespace BrivaTia.Tests;

public class StringsTests
{
    [Fact]
    public void TheTableGivesTextWithItsValuesAndFallsBackToTheKey()
    {
        Strings.Culture = CultureInfo.InvariantCulture;
        Assert.Equal("Help", Strings.Get("about.help"));
        Assert.Equal("12 MB", Strings.Format("size.mb", 12));
        Assert.Equal("1 transfer waiting", Strings.Count("device.waitingCount", 1));
        Assert.Equal("3 transfers waiting", Strings.Count("device.waitingCount", 3));
        Assert.Equal("photo.jpg and 2 more", Strings.Count("transfer.nameMore", 2, "photo.jpg"));
        Assert.Equal("no.such.key", Strings.Format("no.such.key", 5));
    }
}
