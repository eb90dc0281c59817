/*
 * Checks the text parsers against files that TestData builds in memory: classic GXT key tables,
 * alone and inside a TABL, San Andreas GXT keyed by CRC-32 in 8- and 16-bit text, the stripping of
 * formatting tokens, and how GxtLocator picks a language file. Each test parses the built bytes
 * and then looks up keys. Only the locator test uses the disk, in a fresh temp folder.
 */
using System.Text;
using GtaTrilogyRpc.Games.Common.Data;
using GtaTrilogyRpc.Games.SanAndreas.Data;

namespace GtaTrilogyRpc.Tests;

public class TextDataTests
{
    [Fact]
    public void ClassicGxtReadsASingleTableAndCleansOnLookup()
    {
        // TAXI appears twice, yet Count is 2 and Get returns "Taxi", so the first entry of a
        // repeated key is kept.
        var gxt = ClassicGxt.Parse(TestData.ClassicTable(("REDLIGH", "Red ~r~Light~n~District"), ("TAXI", "Taxi"), ("TAXI", "Cab")));

        Assert.Equal(2, gxt.Count);
        // The key is found despite surrounding spaces and lower case, and the tokens become spaces
        // that collapse.
        Assert.Equal("Red Light District", gxt.Get(" redligh "));
        Assert.Equal("Taxi", gxt.Get("TAXI"));
        Assert.Null(gxt.Get("NOPE"));
        Assert.Null(gxt.Get(""));
    }

    [Fact]
    public void ClassicGxtTablLetsMainWinOverOtherTables()
    {
        var data = TestData.ClassicTabl(
            TestData.ClassicTable(("SHARED", "From main"), ("ONLYMN", "Main")),
            "LUIGI", TestData.ClassicTable(("SHARED", "From Luigi"), ("LM1", "Luigi's Girls")));

        var gxt = ClassicGxt.Parse(data);

        // SHARED is in both tables and MAIN's text wins, while LM1, found only in LUIGI, is still
        // reachable.
        Assert.Equal("From main", gxt.Get("SHARED"));
        Assert.Equal("Luigi's Girls", gxt.Get("LM1"));
        // Eight bytes that start with neither TKEY nor TABL make Parse throw.
        Assert.Throws<InvalidDataException>(() => ClassicGxt.Parse("XXXXYYYY"u8.ToArray()));
    }

    [Fact]
    public void SaGxtLooksUpKeysByTheirCrc32In8And16BitText()
    {
        Assert.Equal(0x9604C521u, SaGxt.Hash("GAN1"));
        // The hash ignores case, so lookups by "gan1" match "GAN1".
        Assert.Equal(SaGxt.Hash("GAN1"), SaGxt.Hash("gan1"));

        var narrow = SaGxt.Parse(TestData.SaGxt(false, ("GAN1", "Ganton"), ("CJ", "Caf\u00e9 ~y~CJ")));
        Assert.Equal("Ganton", narrow.Get("gan1"));
        Assert.Equal("Caf\u00e9 CJ", narrow.Get("CJ"));

        var wide = SaGxt.Parse(TestData.SaGxt(true, ("GAN1", "\u30AC\u30F3\u30C8\u30F3")));
        Assert.Equal("\u30AC\u30F3\u30C8\u30F3", wide.Get("GAN1"));
        // CJ is absent from this table, so Get returns null.
        Assert.Null(wide.Get("CJ"));

        var badVersion = TestData.SaGxt(false);
        // Changing the version word from 4 to 3 makes Parse reject the file.
        badVersion[0] = 3;
        Assert.Throws<InvalidDataException>(() => SaGxt.Parse(badVersion));
    }

    [Theory]
    [InlineData("A~n~~n~B ", "A B")]
    [InlineData("~r~Red~w~ Light", "Red Light")]
    [InlineData("50~ off", "50~ off")]
    [InlineData("A~~B~N~C", "AB C")]
    public void GxtTextDropsTokensAndCollapsesSpaces(string raw, string expected) =>
        Assert.Equal(expected, GxtText.Clean(raw));

    [Fact]
    public void GxtLocatorPrefersAmericanThenEnglishThenTheFirstByName()
    {
        var dir = TestData.TempDir();
        Assert.Null(GxtLocator.Find(Path.Combine(dir, "missing")));
        // A missing folder and an empty folder both give null.
        Assert.Null(GxtLocator.Find(dir));

        File.WriteAllText(Path.Combine(dir, "spanish.gxt"), "");
        File.WriteAllText(Path.Combine(dir, "French.gxt"), "");
        // With neither preferred name present, French.gxt wins because it sorts before
        // spanish.gxt.
        Assert.Equal("French.gxt", Path.GetFileName(GxtLocator.Find(dir)));

        File.WriteAllText(Path.Combine(dir, "english.gxt"), "");
        Assert.Equal("english.gxt", Path.GetFileName(GxtLocator.Find(dir)));

        File.WriteAllText(Path.Combine(dir, "american.gxt"), "");
        Assert.Equal("american.gxt", Path.GetFileName(GxtLocator.Find(dir)));
    }
}
