using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BelraFen.Core;
using HarmonyLib;

namespace BelraFen.Features
{
    // Terminal: saldo e preços em pontos na loja, o comando "points" e o aviso de pontos insuficientes.
    public static class TerminalCosmetics
    {
        /// <summary>
        /// The store page is the node whose text holds this list of unlockables.
        /// </summary>
        internal const string StoreListTag = "[unlockablesSelectionList]";

        /// <summary>
        /// The price in points of the unlockable at that index of StartOfRound's list; false for
        /// anything out of range or not priced in points.
        /// </summary>
        public static bool TryGetPointPrice(int unlockableID, out int price)
        {
            price = 0;
            List<UnlockableItem> list = StartOfRound.Instance?.unlockablesList?.unlockables;
            if (list == null || unlockableID < 0 || unlockableID >= list.Count) return false;
            return JokeSuits.TryGetPrice(list[unlockableID], out price);
        }

        internal static TerminalNode Screen(string key, params string[] args)
        {
            return new TerminalNode { displayText = Texts.Format(Plugin.Cfg.Lang, key, args) };
        }
    }

    // "points" ou "pontos": mostra o saldo e a porcentagem da venda.
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    internal static class TerminalPointsCommandPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Terminal __instance, ref TerminalNode __result)
        {
            try
            {
                string word = __instance.typedText.Trim().ToLowerInvariant();
                if (word != "points" && word != "pontos") return;
                __result = TerminalCosmetics.Screen("points_command", CosmeticPoints.Value.ToString(), Plugin.Cfg.SalePercent.Value.ToString());
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha no comando de pontos do terminal: {0}", e)); }
        }
    }

    // Roupa paga sem pontos suficientes: o terminal avisa em vez de comprar, no host e no cliente.
    [HarmonyPatch(typeof(Terminal), "LoadNewNodeIfAffordable")]
    internal static class TerminalNotEnoughPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Terminal __instance, TerminalNode node)
        {
            try
            {
                if (node == null || !node.buyUnlockable) return true;
                int price;
                bool eligible = TerminalCosmetics.TryGetPointPrice(node.shipUnlockableID, out price);
                if (!eligible) return true;
                UnlockableItem item = StartOfRound.Instance.unlockablesList.unlockables[node.shipUnlockableID];
                if (!PurchaseRules.ShouldRefuse(eligible, price, item.hasBeenUnlockedByPlayer || item.alreadyUnlocked, CosmeticPoints.Value))
                    return true;
                __instance.LoadNewNode(TerminalCosmetics.Screen("not_enough", price.ToString(), CosmeticPoints.Value.ToString()));
                return false;
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao conferir os pontos no terminal (a compra segue): {0}", e)); return true; }
        }
    }

    // Página da loja: o saldo no topo e o preço em pontos no lugar dos créditos das roupas pagas.
    [HarmonyPatch(typeof(Terminal), "TextPostProcess")]
    internal static class TerminalStorePatch
    {
        [HarmonyPostfix]
        private static void Postfix(TerminalNode node, ref string __result)
        {
            try
            {
                if (node?.displayText == null || !node.displayText.Contains(TerminalCosmetics.StoreListTag)) return;
                Language lang = Plugin.Cfg.Lang;
                foreach (JokeSuit suit in JokeSuitCatalog.Suits)
                {
                    if (suit.Free) continue;
                    string price = Texts.Format(lang, "points_price", suit.PricePoints.ToString());
                    // The suit's line ends in its price in credits ("$0").
                    __result = Regex.Replace(__result, "(" + Regex.Escape(suit.Name) + @"\b.*)\$\d+", m => m.Groups[1].Value + price);
                }
                __result = Texts.Format(lang, "points_header", CosmeticPoints.Value.ToString()) + "\n\n" + __result;
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao mostrar os pontos na loja: {0}", e)); }
        }
    }
}
