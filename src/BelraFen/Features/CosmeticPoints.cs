/*
 * Keeps one cosmetic-points balance that the host controls, stores it in the game's save file, and
 * changes it from game events through Harmony patches. Every change goes through SetOnHost, which
 * clamps the value at zero. It then either hands the balance to PointsNetwork for sending or calls
 * Apply locally; Apply updates Value, notifies each Changed subscriber and shows the sale tip. On
 * the host, the Terminal.Start postfix loads the stored balance, the ResetShip postfix sets it to
 * zero and the sale patch turns a sale's credit gain into points. The SaveGameValues postfix
 * writes the balance to the save and the ResetSavedGameValues postfix writes zero, both only when
 * SavingAllowed holds.
 */
using System;
using BelraFen.Core;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BelraFen.Features
{
    public static class CosmeticPoints
    {
        /// <summary>
        /// ES3 key for the balance: read in PointsLoadPatch, and written in PointsSavePatch and
        /// PointsResetSavePatch, always in the current save file.
        /// </summary>
        public const string SaveKey = "QuadenexCosmeticPoints";
        /// <summary>
        /// Save name that SavingAllowed compares with currentSaveFileName; a save with this name
        /// never has points loaded or stored.
        /// </summary>
        private const string ChallengeFile = "LCChallengeFile";

        /// <summary>
        /// Changes only through Apply, so on a client this holds whatever balance the host last
        /// sent.
        /// </summary>
        public static int Value { get; private set; }
        /// <summary>
        /// Arguments arrive in Apply's order: new balance, delta, reason.
        /// </summary>
        public static event Action<int, int, PointsReason> Changed;

        /// <summary>
        /// Entry point for every balance change; the catch stops an error in sending or applying
        /// from reaching the patched game method.
        /// </summary>
        public static void SetOnHost(int newValue, int delta, PointsReason reason)
        {
            try
            {
                // Only the total is clamped and the delta passes through unchanged. For example,
                // SetOnHost(-5, -10, Purchase) stores 0 but still reports a delta of -10.
                if (newValue < 0) newValue = 0;
                // When TryBroadcast reports that it sent the message, this method does not call
                // Apply itself.
                if (PointsNetwork.TryBroadcast(newValue, delta, reason)) return;
                Apply(newValue, delta, reason);
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao mudar os pontos de cosmético: {0}", e)); }
        }

        // Aplica o saldo e avisa os assinados.
        internal static void Apply(int newValue, int delta, PointsReason reason)
        {
            Value = newValue;
            // The host logs each change at info level and other peers at debug level, so client
            // logs stay quieter.
            if (IsHost()) Plugin.Log.LogInfo(string.Format("Pontos de cosmético: {0} ({1}, {2})", newValue, reason, delta));
            else Plugin.Log.LogDebug(string.Format("Pontos de cosmético: {0} ({1}, {2})", newValue, reason, delta));
            // The delegate is copied to a local and each handler is called on its own, so a
            // handler that throws is logged and the rest still run.
            var handlers = Changed;
            if (handlers != null)
                foreach (Action<int, int, PointsReason> h in handlers.GetInvocationList())
                {
                    try { h(newValue, delta, reason); }
                    catch (Exception e) { Plugin.Log.LogError(string.Format("Erro ao tratar a mudança de pontos: {0}", e)); }
                }
            // Runs after the subscribers and checks its own conditions, so only sales can show the
            // tip.
            ShowSaleNotice(newValue, delta, reason);
        }

        // Saiu da partida: zera a exibição no cliente.
        internal static void Clear()
        {
            // Skipped when the balance is already 0. The Sync reason with delta 0 keeps
            // ShowSaleNotice from showing anything.
            if (Value != 0) Apply(0, 0, PointsReason.Sync);
        }

        private static void ShowSaleNotice(int total, int delta, PointsReason reason)
        {
            try
            {
                // Only Sale changes with a positive delta show the tip. For example, delta 30 with
                // total 130 shows the "sale_notice" text with "30" and "130".
                if (reason != PointsReason.Sale || delta <= 0) return;
                // No HUD, for example outside a round, means no tip and no error.
                if (HUDManager.Instance == null) return;
                Language lang = Plugin.Cfg.Lang;
                HUDManager.Instance.DisplayTip(Texts.Format(lang, "sale_title"),
                                               Texts.Format(lang, "sale_notice", delta.ToString(), total.ToString()),
                                               false, false, "LC_Tip1");
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao mostrar o aviso da venda: {0}", e)); }
        }

        /// <summary>
        /// False whenever no NetworkManager exists, so code that calls this outside a session
        /// treats the peer as not the host.
        /// </summary>
        internal static bool IsHost()
        {
            var nm = NetworkManager.Singleton;
            return nm != null && nm.IsServer;
        }

        /// <summary>
        /// Requires a hosted game that is not the challenge save, checked both by file name and by
        /// StartOfRound's flag. A missing StartOfRound does not block saving.
        /// </summary>
        internal static bool SavingAllowed()
        {
            var gnm = GameNetworkManager.Instance;
            if (gnm == null || !gnm.isHostingGame) return false;
            if (gnm.currentSaveFileName == ChallengeFile) return false;
            var start = StartOfRound.Instance;
            return start == null || !start.isChallengeFile;
        }
    }

    /// <summary>
    /// Runs after Terminal.Start to bring the stored balance into the session.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "Start")]
    internal static class PointsLoadPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                if (!CosmeticPoints.IsHost()) return;
                // Stays 0 when saving is not allowed or reading fails, so a challenge save or a
                // save that cannot be read starts at zero.
                int points = 0;
                if (CosmeticPoints.SavingAllowed())
                {
                    // ES3.Load returns the default 0 when the key is missing, for example in an
                    // older save without points.
                    try { points = ES3.Load(CosmeticPoints.SaveKey, GameNetworkManager.Instance.currentSaveFileName, 0); }
                    catch (Exception e) { Plugin.Log.LogWarning("Não consegui ler os pontos do save (começa com 0): " + e.Message); }
                }
                if (points < 0) points = 0;
                // Sent with delta 0 and the Sync reason, so loading never shows the sale tip.
                CosmeticPoints.SetOnHost(points, 0, PointsReason.Sync);
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao carregar os pontos de cosmético: {0}", e)); }
        }
    }

    /// <summary>
    /// Runs after the game writes its own values to the same save file.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), "SaveGameValues")]
    internal static class PointsSavePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                if (!CosmeticPoints.SavingAllowed()) return;
                var start = StartOfRound.Instance;
                if (start == null) return;
                RoundManager rm = RoundManager.Instance;
                // A missing RoundManager counts as no dungeon being generated.
                bool dungeonIsGenerating = rm != null && rm.dungeonIsGenerating;
                // Whether to write is decided by SaveRules.ShouldSavePoints from the ship-phase,
                // level-loading and dungeon-generation flags.
                if (!SaveRules.ShouldSavePoints(true, false, start.inShipPhase, start.beganLoadingNewLevel, dungeonIsGenerating)) return;
                ES3.Save(CosmeticPoints.SaveKey, CosmeticPoints.Value, GameNetworkManager.Instance.currentSaveFileName);
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao salvar os pontos de cosmético: {0}", e)); }
        }
    }

    // Novo save: os pontos começam em 0.
    [HarmonyPatch(typeof(GameNetworkManager), "ResetSavedGameValues")]
    internal static class PointsResetSavePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                if (!CosmeticPoints.SavingAllowed()) return;
                // Writes 0 to the file only; Value in memory is not changed here.
                ES3.Save(CosmeticPoints.SaveKey, 0, GameNetworkManager.Instance.currentSaveFileName);
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao zerar os pontos no save: {0}", e)); }
        }
    }

    // Demissão / reset da partida: manda o saldo a zero.
    [HarmonyPatch(typeof(StartOfRound), "ResetShip")]
    internal static class PointsResetShipPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                if (!CosmeticPoints.IsHost()) return;
                // The delta is the negative of the old balance. For example, 120 points becomes
                // SetOnHost(0, -120, Reset).
                CosmeticPoints.SetOnHost(0, -CosmeticPoints.Value, PointsReason.Reset);
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao zerar os pontos na demissão: {0}", e)); }
        }
    }

    /// <summary>
    /// The prefix records the group credits and the postfix compares them with the credits after
    /// the sale. Harmony passes __state between the two.
    /// </summary>
    [HarmonyPatch(typeof(DepositItemsDesk), "SellItemsOnServer")]
    internal static class PointsSalePatch
    {
        [HarmonyPrefix]
        private static void Prefix(out int __state)
        {
            // -1 means no snapshot, for example on a non-host or when no Terminal exists, and
            // makes the postfix do nothing.
            __state = -1;
            try
            {
                if (!CosmeticPoints.IsHost()) return;
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal != null) __state = terminal.groupCredits;
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao guardar os créditos antes da venda: {0}", e)); }
        }

        [HarmonyPostfix]
        private static void Postfix(int __state)
        {
            try
            {
                if (__state < 0 || !CosmeticPoints.IsHost()) return;
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal == null) return;
                // diferença = créditos ganhos na venda (a venda só adiciona créditos)
                int sold = terminal.groupCredits - __state;
                if (sold <= 0) return;
                int earned = PointsRules.EarnedFromSale(sold, Plugin.Cfg.SalePercent.Value);
                if (earned <= 0) return;
                // Adds to the current Value, so points from several sales add up.
                CosmeticPoints.SetOnHost(CosmeticPoints.Value + earned, earned, PointsReason.Sale);
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao dar os pontos da venda: {0}", e)); }
        }
    }
}
