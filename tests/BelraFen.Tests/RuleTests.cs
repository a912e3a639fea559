/*
 * Checks the mod's rules by calling its static helpers with chosen inputs, plus a few paths
 * through the shared host game: language resolution, config ranges and localized descriptions,
 * text formatting, suit prices, points arithmetic, save conditions, the network codec and purchase
 * decisions. The save test restores the save file name and sale percent in a finally block, and
 * the format test removes its temporary table entry the same way, since later tests share that
 * state.
 */
using System.Reflection;
using BelraFen.Core;
using BelraFen.Features;
using BepInEx.Configuration;

namespace BelraFen.Tests;

// The rules, branches and error paths the jobs rest on.
public class RuleTests
{
    [Fact]
    public void LanguageAutoFollowsThePortugueseSystemAndTheOthersForceTheirs()
    {
        // The second argument is the Portuguese-system flag: Auto follows it, while English and
        // Portugues ignore it.
        Assert.Equal(Language.Portuguese, LanguageChoice.Resolve(LanguageSetting.Auto, true));
        Assert.Equal(Language.English, LanguageChoice.Resolve(LanguageSetting.Auto, false));
        Assert.Equal(Language.English, LanguageChoice.Resolve(LanguageSetting.English, true));
        Assert.Equal(Language.Portuguese, LanguageChoice.Resolve(LanguageSetting.Portugues, false));
    }

    [Fact]
    public void EditedOptionsApplyInsideTheirRangeWithDescriptionsInTheResolvedLanguage()
    {
        string path = Path.Combine(Host.Dir, "edited.cfg");
        File.WriteAllText(path, "[General]\nLanguage = English\n\n[Points]\nSalePercent = 150\n");
        // The second argument is the same flag; in the second file, where Language is missing, the
        // default Auto resolves to Portuguese from it.
        var config = new PluginConfig(new ConfigFile(path), true);
        Assert.Equal(Language.English, config.Lang);
        // 150 and later -5 lie outside the option's range and come out as 100 and 0.
        Assert.Equal(100, config.SalePercent.Value);
        // The descriptions written back to the file are in the language just resolved.
        Assert.Contains("## Percentage of the scrap", File.ReadAllText(path));
        File.WriteAllText(path, "[Points]\nSalePercent = -5\n");
        config = new PluginConfig(new ConfigFile(path), true);
        Assert.Equal(Language.Portuguese, config.Lang);
        Assert.Equal(0, config.SalePercent.Value);
        Assert.Contains("## Porcentagem do dinheiro", File.ReadAllText(path));
    }

    [Fact]
    public void FormatHandlesKeysArgumentsAndBraces()
    {
        // An unknown key comes back as is and a null key gives an empty string.
        Assert.Equal("nope", Texts.Format(Language.English, "nope"));
        Assert.Equal("", Texts.Format(Language.English, null));
        Assert.Equal("Pontos de cosmético: 7", Texts.Format(Language.Portuguese, "points_header", "7"));
        // A placeholder with no matching argument is left in the text.
        Assert.Equal("Not enough cosmetic points.\nIt costs 9 pts and the crew has {1}.", Texts.Format(Language.English, "not_enough", "9"));
        // A single null string argument formats as empty, whereas a null params array leaves {0}
        // untouched.
        Assert.Equal(" pts", Texts.Format(Language.English, "points_price", (string)null));
        Assert.Equal("{0} pts", Texts.Format(Language.English, "points_price", null));
        // Reflection reaches the private Table to add a temporary entry, removed in finally so
        // later tests do not see it.
        var table = (System.Collections.IDictionary)typeof(Texts).GetField("Table", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // The first tuple item is the text used for Portuguese; empty braces, a non-number, an
        // index too large for int and an unclosed brace all stay literal.
        table["test_braces"] = ("{} {x {99999999999} {0", "");
        try { Assert.Equal("{} {x {99999999999} {0", Texts.Format(Language.Portuguese, "test_braces", "a", "b")); }
        finally { table.Remove("test_braces"); }
    }

    [Fact]
    public void PriceIsFoundByInstanceOrNameForPaidSuitsOnly()
    {
        // An empty Run only ensures the host, and with it the suit list, has started.
        Host.Run();
        UnlockableItem clown = JokeSuits.Items.Single(i => i.unlockableName == "Clown suit");
        Assert.True(JokeSuits.TryGetPrice(clown, out int price) && price == 100);
        // A new item carrying only the name still gets the Banana price, so the lookup falls back
        // to the name.
        Assert.True(JokeSuits.TryGetPrice(new UnlockableItem { unlockableName = "Banana suit" }, out price) && price == 250);
        Assert.False(JokeSuits.TryGetPrice(JokeSuits.Items.Single(i => i.unlockableName == "Pajama suit"), out _));
        Assert.False(JokeSuits.TryGetPrice(null, out _));
        int count = StartOfRound.Instance.unlockablesList.unlockables.Count;
        // The last unlockable index gives the Banana suit at 250; index 1 has no point price, and
        // -1 and count are out of range.
        Assert.True(TerminalCosmetics.TryGetPointPrice(count - 1, out price) && price == 250);
        Assert.False(TerminalCosmetics.TryGetPointPrice(1, out _));
        Assert.False(TerminalCosmetics.TryGetPointPrice(-1, out _));
        Assert.False(TerminalCosmetics.TryGetPointPrice(count, out _));
    }

    [Fact]
    public void PointsRulesRoundDownIgnoreNonPositiveAvoidOverflowAndFloorAtZero()
    {
        // Points are sale times percent over 100, rounded down: 9 at 20 is 1.8, so 1; a
        // non-positive sale or percent gives 0.
        Assert.Equal(100, PointsRules.EarnedFromSale(500, 20));
        Assert.Equal(1, PointsRules.EarnedFromSale(9, 20));
        Assert.Equal(0, PointsRules.EarnedFromSale(0, 20));
        Assert.Equal(0, PointsRules.EarnedFromSale(-500, 20));
        Assert.Equal(0, PointsRules.EarnedFromSale(500, 0));
        Assert.Equal(int.MaxValue, PointsRules.EarnedFromSale(int.MaxValue, 100));
        // 2147483647 times 20 over 100 is 429496729.4, rounded down to 429496729 without
        // overflowing int.
        Assert.Equal(429496729, PointsRules.EarnedFromSale(int.MaxValue, 20));
        // Spend subtracts and stops at 0, also where int.MinValue minus int.MaxValue would
        // overflow.
        Assert.Equal(30, PointsRules.Spend(130, 100));
        Assert.Equal(0, PointsRules.Spend(50, 100));
        Assert.Equal(0, PointsRules.Spend(int.MinValue, int.MaxValue));
        // Only this pattern saves; each following case flips exactly one argument and makes it
        // false.
        Assert.True(SaveRules.ShouldSavePoints(true, false, true, false, false));
        Assert.False(SaveRules.ShouldSavePoints(false, false, true, false, false));
        Assert.False(SaveRules.ShouldSavePoints(true, true, true, false, false));
        Assert.False(SaveRules.ShouldSavePoints(true, false, false, false, false));
        Assert.False(SaveRules.ShouldSavePoints(true, false, true, true, false));
        Assert.False(SaveRules.ShouldSavePoints(true, false, true, false, true));
    }

    [Fact]
    public void SaveSkipsTheChallengeFileReadsDamageAsZeroAndStartsOverWhenFiredOrNew()
    {
        // Fired and 500 sold gives 100 points, which the save command stores.
        Host.Run("fired", "sell 500", "save");
        GameNetworkManager game = GameNetworkManager.Instance;
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        try
        {
            Assert.Equal(100, ES3.Load(CosmeticPoints.SaveKey, "LCSaveFile1", -1));
            // Being fired writes 0 to the save file without a save command.
            Host.Run("fired");
            Assert.Equal(0, ES3.Load(CosmeticPoints.SaveKey, "LCSaveFile1", -1));

            game.currentSaveFileName = "LCChallengeFile";
            Host.Run("sell 500", "save");
            // -1 is the default returned when the key is absent, so nothing was saved under the
            // challenge file.
            Assert.Equal(-1, ES3.Load(CosmeticPoints.SaveKey, "LCChallengeFile", -1));
            terminal.Start();
            Assert.Equal(0, CosmeticPoints.Value);

            game.currentSaveFileName = "LCSaveFile9";
            // A non-numeric stored value makes the reload log a warning and fall back to 0.
            File.WriteAllText(Path.Combine(Host.Dir, "LCSaveFile9"), "{\"" + CosmeticPoints.SaveKey + "\":\"abc\"}");
            Host.Run("sell 500");
            Assert.Contains("[Warning:BelraFen] Não consegui ler os pontos do save", Host.Do(terminal.Start));
            Assert.Equal(0, CosmeticPoints.Value);

            game.currentSaveFileName = "LCSaveFile8";
            Host.Run("sell 500");
            // A save file that was never written reloads as 0.
            terminal.Start();
            Assert.Equal(0, CosmeticPoints.Value);

            // With SalePercent at 0 a sale earns nothing.
            Plugin.Cfg.SalePercent.Value = 0;
            Host.Run("sell 500");
            Assert.Equal(0, CosmeticPoints.Value);
        }
        finally
        {
            game.currentSaveFileName = "LCSaveFile1";
            Plugin.Cfg.SalePercent.Value = 20;
        }
    }

    [Fact]
    public void CodecRoundTripsEveryReasonAndRefusesOtherPayloads()
    {
        foreach (PointsReason reason in Enum.GetValues<PointsReason>())
            Assert.Equal((1234, -56, reason), PointsCodec.Decode(PointsCodec.Encode(1234, -56, reason)));
        byte[] body = PointsCodec.Encode(1, 1, PointsReason.Sale);
        // A payload cut to 9 bytes, one with a trailing byte, one whose first byte is 2 and one
        // whose second byte is 9 all throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => PointsCodec.Decode(body[..9]));
        Assert.Throws<InvalidDataException>(() => PointsCodec.Decode([.. body, 0]));
        Assert.Throws<InvalidDataException>(() => PointsCodec.Decode([2, .. body[1..]]));
        Assert.Throws<InvalidDataException>(() => PointsCodec.Decode([1, 9, .. body[2..]]));
    }

    [Fact]
    public void PurchaseIsRefusedAndChargedOnlyForAnEligibleSuitNotOwnedBefore()
    {
        // Refused only for an eligible, unowned suit when the points fall short: 99 against 100 is
        // refused, 100 is not.
        Assert.True(PurchaseRules.ShouldRefuse(true, 100, false, 99));
        Assert.False(PurchaseRules.ShouldRefuse(true, 100, false, 100));
        Assert.False(PurchaseRules.ShouldRefuse(true, 100, true, 0));
        Assert.False(PurchaseRules.ShouldRefuse(false, 100, false, 0));
        // Charged only when eligible, unowned, priced above 0 and with the last flag true; a price
        // of 0 is not charged.
        Assert.True(PurchaseRules.ShouldCharge(true, 100, false, true));
        Assert.False(PurchaseRules.ShouldCharge(true, 100, true, true));
        Assert.False(PurchaseRules.ShouldCharge(true, 100, false, false));
        Assert.False(PurchaseRules.ShouldCharge(false, 100, false, true));
        Assert.False(PurchaseRules.ShouldCharge(true, 0, false, true));
    }
}
