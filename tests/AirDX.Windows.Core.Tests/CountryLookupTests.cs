/*
 * Tests country lookup by coordinates. A point inside a country gives its ISO code and English
 * name, including a country enclosed by another and points near other countries' borders; sea
 * points give null and an empty flag text. It also tests name lookup by code, which ignores case
 * and returns unknown codes unchanged, and flag emoji, which needs exactly two letters.
 */
using AirDX.Windows.Core.Map;

namespace AirDX.Windows.Core.Tests;

public class CountryLookupTests
{
    [Theory]
    [InlineData(-15.8, -47.9, "BR", "Brazil")]
    [InlineData(-26.2, 28.0, "ZA", "South Africa")]
    [InlineData(-29.5, 28.25, "LS", "Lesotho")]   // buraco da África do Sul
    [InlineData(48.9, 2.35, "FR", "France")]
    [InlineData(-16.5, -68.15, "BO", "Bolivia")]   // faixa do anel de Fiji
    [InlineData(66.5, 25.7, "FI", "Finland")]      // faixa do anel da Rússia
    [InlineData(68.97, 33.08, "RU", "Russia")]
    [InlineData(40.71, -74.0, "US", "United States of America")]   // costa
    public void PointInsideACountryGivesItsCodeAndName(double lat, double lon, string iso, string name)
    {
        Assert.Equal((iso, name), CountryLookup.CountryAt(lat, lon));
        Assert.Equal(iso, CountryLookup.IsoAt(lat, lon));
    }

    [Fact]
    public void SeaAndNoPositionGiveNothing()
    {
        Assert.Null(CountryLookup.CountryAt(0, -30));
        Assert.Null(CountryLookup.CountryAt(0, 0));
        Assert.Null(CountryLookup.CountryAt(-16.3, -30));
        Assert.Null(CountryLookup.CountryAt(66, 0));
        Assert.Equal("", CountryLookup.FlagAndCountry(0, 0));
        Assert.Equal("", CountryLookup.FlagAndCountry(-40, -20));
    }

    [Fact]
    public void NamesAndFlags()
    {
        Assert.Equal("Brazil", CountryLookup.CountryName("br"));
        Assert.Equal("XX", CountryLookup.CountryName("XX"));
        // The flag is two Unicode regional indicator symbols built from the code's letters,
        // followed by a space and the country name.
        Assert.Equal("\U0001F1E7\U0001F1F7 Brazil", CountryLookup.FlagAndCountry(-15.8, -47.9));
        Assert.Equal("\U0001F1EB\U0001F1F7", CountryLookup.FlagEmoji("fr"));
        // A code containing a digit, or with three letters, gives no flag.
        Assert.Equal("", CountryLookup.FlagEmoji("B1"));
        Assert.Equal("", CountryLookup.FlagEmoji("BRA"));
    }
}
