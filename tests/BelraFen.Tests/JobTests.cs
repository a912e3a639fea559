/*
 * Drives the shared host game with the commands a player types and checks what the mod visibly
 * does: the plugin load and its config file, catalog suits in the unlockables list, points from
 * selling and their save and reload, sync to a separately started client process, the terminal
 * store texts, and buying suits. Most tests begin with "fired", after which a sale of 500 gives a
 * total of 100, so the balance starts from 0. Suit finds an unlockable by exact name and throws
 * unless exactly one matches.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using BelraFen.Core;
using BelraFen.Features;
using HarmonyLib;
using UnityEngine;

namespace BelraFen.Tests;

// One test a job, through examples/Game as the player types it.
public class JobTests
{
    private static UnlockableItem Suit(string name) => StartOfRound.Instance.unlockablesList.unlockables.Single(u => u.unlockableName == name);

    [Fact]
    public void PluginLoadsWritesItsOptionsAndAppliesEveryPatchClass()
    {
        string log = Host.StartOutput;
        // The load line is in Portuguese while the resolved text language is English, so the
        // plugin's log lines do not follow the Language option.
        Assert.Contains("BelraFen 1.0.0 carregado", log);
        Assert.Contains("Idioma dos textos do mod: English", log);
        Assert.DoesNotContain("[Error:", log);
        string cfg = File.ReadAllText(Path.Combine(Host.Dir, "BepInEx/config/BelraFen.cfg"));
        Assert.Contains("Language = Auto", cfg);
        Assert.Contains("SalePercent = 20", cfg);
        // Each type carrying a HarmonyPatch attribute must be the declaring type of at least one
        // applied prefix or postfix, and no other type may; Distinct folds a class that patches
        // several methods into one entry.
        var patchClasses = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any());
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(p => p.Prefixes.Concat(p.Postfixes)).Select(p => p.PatchMethod.DeclaringType);
        Assert.Equal(patchClasses.OrderBy(t => t.Name), applied.Distinct().OrderBy(t => t.Name));
    }

    [Fact]
    public void CatalogSuitsAreRegisteredSoldAndDressedWithTheirOwnTexture()
    {
        string store = Host.Run("terminal store");
        // Index 0 holds the game's Orange suit, whose material no catalog suit may share.
        Material orange = StartOfRound.Instance.unlockablesList.unlockables[0].suitMaterial;
        Assert.Equal("Orange suit", StartOfRound.Instance.unlockablesList.unlockables[0].unlockableName);
        foreach (JokeSuit suit in JokeSuitCatalog.Suits)
        {
            UnlockableItem item = Suit(suit.Name);
            Texture texture = item.suitMaterial.GetTexture("_BaseColorMap");
            Assert.NotSame(orange, item.suitMaterial);
            // The texture is named after the suit and set under both _BaseColorMap and _MainTex of
            // the suit's own material.
            Assert.Equal(suit.Name, texture.name);
            Assert.Same(texture, item.suitMaterial.GetTexture("_MainTex"));
            // A free suit comes unlocked with no store node; a paid one is locked and has a node
            // to buy it through.
            Assert.Equal(suit.Free, item.alreadyUnlocked);
            Assert.Equal(suit.Free, item.shopSelectionNode == null);
        }
        Assert.Contains("* Banana suit  //  Price: 250 pts", store);
        // The ship's scene loads again: the suit's material is rebuilt and the old one released.
        Material before = Suit("Clown suit").suitMaterial;
        // In the stub, adding a StartOfRound runs its Awake and Start at once, which stands for
        // the ship scene loading again.
        new GameObject().AddComponent<StartOfRound>();
        // The stub's == treats a destroyed object as null, so this checks that the old material
        // was destroyed.
        Assert.True(before == null);
        Assert.Equal("Clown suit", Suit("Clown suit").suitMaterial.GetTexture("_MainTex").name);
    }

    [Fact]
    public void SellingGivesPointsWithATipAndTheSaveKeepsThem()
    {
        Host.Run("fired");
        // 500 sold at the default 20 percent earns 100 points.
        Assert.Contains("[Tip] Cosmetic points: +100 cosmetic points (total 100)", Host.Run("sell 500"));
        // 100 is saved and the next sale raises the balance to 200 in memory only; Terminal.Start
        // reloads the save and brings it back to 100.
        Host.Run("save", "sell 500");
        Assert.Equal(200, CosmeticPoints.Value);
        UnityEngine.Object.FindObjectOfType<Terminal>().Start();
        Assert.Equal(100, CosmeticPoints.Value);
    }

    [Fact]
    public void HostBalanceReachesAClientThatJoinsLateAndEveryChangeAfter()
    {
        Host.Run("fired", "sell 500");
        // The client runs the same assembly in client mode, in its own folder under Dir, and joins
        // the host's port.
        var client = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { typeof(Program).Assembly.Location, "client", "--dir", Path.Combine(Host.Dir, "client"), "--port", Host.Port.ToString() },
            Environment = { ["LANG"] = "en_US.UTF-8" },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        });
        var output = new StringBuilder();
        client.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        client.BeginOutputReadLine();
        // Shows polls the collected output for up to 20 seconds and returns false on timeout,
        // which fails the assertion.
        bool Shows(string text) => SpinWait.SpinUntil(() => { lock (output) return output.ToString().Contains(text); }, 20000);
        try
        {
            // The client's Portuguese log line shows the host's balance of 100 arriving after the
            // join, marked Sync.
            Assert.True(Shows("Pontos de cosmético: 100 (Sync, 0)"));
            Host.Run("sell 500");
            Assert.True(Shows("[Tip] Cosmetic points: +100 cosmetic points (total 200)"));
            client.StandardInput.WriteLine("terminal points");
            Assert.True(Shows("You have 200 cosmetic points."));
            client.StandardInput.WriteLine("quit");
            // After quit the client logs its balance as 0.
            Assert.True(Shows("Pontos de cosmético: 0 (Sync, 0)"));
        }
        finally { if (!client.WaitForExit(10000)) client.Kill(); }
    }

    [Fact]
    public void TerminalShowsPointsInTheStoreOnCommandAndWhenTooFew()
    {
        // Selling 250 at 20 percent leaves 50 points after the reset.
        Host.Run("fired", "sell 250");
        string store = Host.Run("terminal store");
        Assert.StartsWith("Cosmetic points: 50\n\n", store);
        // Green suit keeps a dollar price while the catalog's Clown suit is priced in points.
        Assert.Contains("* Green suit  //  Price: $60", store);
        Assert.Contains("* Clown suit  //  Price: 100 pts", store);
        Assert.Contains("You have 50 cosmetic points.\nSell scrap at the Company to earn more (20% of the value).", Host.Run("terminal points"));
        // With 50 points the 100 point suit is refused and stays locked.
        Assert.Contains("Not enough cosmetic points.\nIt costs 100 pts and the crew has 50.", Host.Run("terminal Clown suit"));
        Assert.False(Suit("Clown suit").hasBeenUnlockedByPlayer);
        // A second sale of 250 brings the balance to 100, exactly the price, which the order then
        // spends down to 0.
        Host.Run("sell 250");
        Assert.Contains("Ordered the Clown suit.", Host.Run("terminal Clown suit"));
        Assert.True(Suit("Clown suit").hasBeenUnlockedByPlayer);
        Assert.Equal(0, CosmeticPoints.Value);
    }

    [Fact]
    public void BuyingASuitIsRefusedWithoutPointsThenChargedOnce()
    {
        Host.Run("fired");
        Assert.Contains("(nothing bought)", Host.Run("buy Clown suit"));
        Assert.False(Suit("Clown suit").hasBeenUnlockedByPlayer);
        // 750 sold gives 150 points; the Clown suit costs 100, leaving 50.
        Host.Run("sell 750", "buy Clown suit");
        Assert.True(Suit("Clown suit").hasBeenUnlockedByPlayer);
        Assert.Equal(50, CosmeticPoints.Value);
        // The Clown suit is already owned and the Pajama suit is free, so neither purchase changes
        // the balance.
        Host.Run("buy Clown suit", "buy Pajama suit");
        Assert.Equal(50, CosmeticPoints.Value);
    }
}
