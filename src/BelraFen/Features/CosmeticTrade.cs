/*
 * Carries the host's points balance to clients through one named Netcode message and enforces
 * point prices on cosmetic purchases. PointsNetwork is attached to the NetworkManager from
 * GameNetworkManager.Start. It registers the message handler when the client side starts, clears
 * the balance when the session stops, sends the current balance to each remote client that
 * connects, and sends the changes requested by CosmeticPoints.SetOnHost. Each message is a
 * length-prefixed body built by PointsCodec, checked on receipt and passed to
 * CosmeticPoints.Apply. On the server, PurchaseRefusePatch can cancel BuyShipUnlockableServerRpc
 * when the balance is too low. PurchaseChargePatch takes the price after UnlockShipObject when
 * PurchaseRules.ShouldCharge accepts the ownership state before and after the unlock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BelraFen.Core;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BelraFen.Features
{
    // Rede dos pontos: 1 mensagem named. Só o host manda; o cliente remoto recebe e aplica.
    public static class PointsNetwork
    {
        /// <summary>
        /// Handlers are looked up by this name, so host and clients must use the same string.
        /// </summary>
        public const string MessageName = "BelraFen.Points";
        /// <summary>
        /// Reliable and ordered delivery, so a client applies balances in the order the host sent
        /// them and ends on the latest one.
        /// </summary>
        private const NetworkDelivery Delivery = NetworkDelivery.ReliableSequenced;

        /// <summary>
        /// The NetworkManager that already has the handlers; it stops a repeated Attach on the same
        /// instance from subscribing twice.
        /// </summary>
        private static NetworkManager _subscribedTo;
        /// <summary>
        /// Set once the message handler is registered and cleared on stop. TryBroadcast refuses to
        /// send while it is false, and the change is then applied locally.
        /// </summary>
        private static bool _registered;

        internal static void Attach(NetworkManager nm)
        {
            // A different NetworkManager instance is subscribed as well; handlers on an earlier
            // instance are not removed.
            if (nm == null || ReferenceEquals(nm, _subscribedTo)) return;
            _subscribedTo = nm;
            nm.OnClientStarted += OnClientStarted;
            nm.OnServerStopped += OnStopped;            // host saiu da partida
            nm.OnClientStopped += OnStopped;            // cliente saiu da partida
            nm.OnClientConnectedCallback += OnClientConnected;
            Plugin.Log.LogInfo("Rede dos pontos de cosmético ligada ao NetworkManager");
        }

        private static void OnClientStarted()
        {
            try
            {
                var nm = NetworkManager.Singleton;
                // Without a messaging manager _registered stays false, so later changes on this
                // peer are applied only locally.
                if (nm == null || nm.CustomMessagingManager == null)
                {
                    Plugin.Log.LogWarning("Cliente começou sem o gerenciador de mensagens");
                    return;
                }
                // Registration happens when the local client starts. Because TryBroadcast also
                // checks _registered, sending from the server depends on this step too.
                nm.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, OnMessage);
                _registered = true;
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao preparar a rede dos pontos: {0}", e)); }
        }

        private static void OnStopped(bool _)
        {
            // Any stop, of server or client, zeroes the displayed balance and blocks sending until
            // the next client start.
            try { _registered = false; CosmeticPoints.Clear(); }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao desligar a rede dos pontos: {0}", e)); }
        }

        // Conexão de um cliente: o host manda o saldo vigente.
        private static void OnClientConnected(ulong clientId)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer || clientId == 0) return;     // host = dono, não se manda
                if (nm.CustomMessagingManager == null) return;
                // Sent with delta 0 and the Sync reason, so the client that joins gets the balance
                // without a sale tip.
                Send(nm, CosmeticPoints.Value, 0, PointsReason.Sync, clientId);
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao mandar o saldo ao jogador {0}: {1}", clientId, e)); }
        }

        // Chamado pelo CosmeticPoints.SetOnHost. Só o servidor manda. Devolve false se a rede não
        // está disponível, aí o chamador aplica o saldo localmente.
        internal static bool TryBroadcast(int points, int delta, PointsReason reason)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Any missing condition returns false and SetOnHost applies the value locally instead,
            // so a change is never lost when the network is down.
            if (nm == null || !nm.IsServer || !nm.IsListening || nm.CustomMessagingManager == null || !_registered)
                return false;
            // A null client id means the message goes to all clients.
            Send(nm, points, delta, reason, null);
            return true;
        }

        // Monta o payload e envia pra todos ou pro cliente indicado.
        private static void Send(NetworkManager nm, int points, int delta, PointsReason reason, ulong? clientId)
        {
            byte[] payload = PointsCodec.Encode(points, delta, reason);
            // The capacity covers the 4-byte int length prefix plus the payload, with room to
            // spare. The writer is disposed when the using block ends.
            using (FastBufferWriter w = new FastBufferWriter(payload.Length + 8, Allocator.Temp))
            {
                // This length prefix is what ReadPayload reads first and checks against the bytes
                // that remain.
                w.WriteValueSafe(payload.Length);
                w.WriteBytesSafe(payload);
                if (clientId != null) nm.CustomMessagingManager.SendNamedMessage(MessageName, clientId.Value, w, Delivery);
                else nm.CustomMessagingManager.SendNamedMessageToAll(MessageName, w, Delivery);
            }
        }

        private static void OnMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Messages from any sender other than the server are dropped, so only the host can
                // set a client's balance.
                if (sender != NetworkManager.ServerClientId) return;
                byte[] payload = ReadPayload(reader);
                // A body that cannot be decoded surfaces as InvalidDataException, which is logged
                // as a warning and does not change the balance.
                var (points, delta, reason) = PointsCodec.Decode(payload);
                CosmeticPoints.Apply(points, delta, reason);
            }
            catch (InvalidDataException e) { Plugin.Log.LogWarning("Mensagem de pontos inválida do host (outra versão do mod?): " + e.Message); }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Erro ao tratar a mensagem de pontos: {0}", e)); }
        }

        // 4 bytes de tamanho (WriteValueSafe(int)) + corpo. Desembrulha e valida contra o restante do buffer.
        private static byte[] ReadPayload(FastBufferReader reader)
        {
            try
            {
                // A buffer too short to hold the prefix throws OverflowException, and the catch
                // below turns it into InvalidDataException for OnMessage.
                reader.ReadValueSafe(out int n);
                // A negative length, or one larger than the bytes that remain, is rejected before
                // any allocation. For example, a prefix of 12 with 10 bytes left throws.
                if (n < 0 || n > reader.Length - reader.Position)
                    throw new InvalidDataException("Tamanho inválido: " + n);
                byte[] body = new byte[n];
                // A length of 0 returns an empty array without reading.
                if (n > 0) reader.ReadBytesSafe(ref body, n);
                return body;
            }
            catch (OverflowException e) { throw new InvalidDataException("Mensagem cortada.", e); }
        }
    }

    // Liga a rede dos pontos no Start do GameNetworkManager.
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    internal static class PointsNetworkStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(GameNetworkManager __instance)
        {
            try
            {
                // Takes the NetworkManager from the same GameObject as GameNetworkManager; without
                // it, points stay local and a single error is logged.
                var nm = __instance.GetComponent<NetworkManager>();
                if (nm == null) { Plugin.Log.LogError("GameNetworkManager sem NetworkManager: os pontos não vão funcionar em rede"); return; }
                PointsNetwork.Attach(nm);
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao ligar a rede dos pontos: {0}", e)); }
        }
    }

    /// <summary>
    /// Uses reflection to read Netcode's internal __rpc_exec_stage field on a NetworkBehaviour, to
    /// tell when a server RPC body is running on the server.
    /// </summary>
    internal static class PurchaseGuardState
    {
        /// <summary>
        /// Null when the field cannot be found. IsHostExecution then always returns false and
        /// ResetStage does nothing, which turns the purchase check off.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ExecStage =
            AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");

        /// <summary>
        /// Compared as integers with the field's value; ResetStage converts SendStage to the
        /// field's enum type before writing it.
        /// </summary>
        private const int ExecuteStage = 1;
        private const int SendStage = 0;

        /// <summary>
        /// Makes the missing-field error appear once per session instead of on every purchase.
        /// </summary>
        private static bool _missingLogged;

        public static bool IsHostExecution(NetworkBehaviour instance)
        {
            if (ExecStage == null)
            {
                if (!_missingLogged)
                {
                    _missingLogged = true;
                    Plugin.Log.LogError("Campo __rpc_exec_stage não encontrado: a conferência de pontos na compra está desligada.");
                }
                return false;
            }
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return false;
            // The boxed enum value is converted to int before it is compared with ExecuteStage.
            return Convert.ToInt32(ExecStage.GetValue(instance)) == ExecuteStage;
        }

        public static void ResetStage(NetworkBehaviour instance)
        {
            if (ExecStage == null) return;
            // Used before BuyShipUnlockableClientRpc in PurchaseRefusePatch, so the stage no
            // longer reads as the execute stage when that RPC is called.
            ExecStage.SetValue(instance, Enum.ToObject(ExecStage.FieldType, SendStage));
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "BuyShipUnlockableServerRpc")]
    internal static class PurchaseRefusePatch
    {
        /// <summary>
        /// Returning false skips the original server RPC, so the refused purchase does not take
        /// place.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(StartOfRound __instance, int unlockableID)
        {
            try
            {
                // Calls that are not the server running the RPC body pass through unchanged, and
                // so does everything when the reflected field is missing.
                if (!PurchaseGuardState.IsHostExecution(__instance))
                    return true;
                int price;
                bool eligible = TerminalCosmetics.TryGetPointPrice(unlockableID, out price);
                // Items without a point price are left to the game's normal purchase.
                if (!eligible) return true;
                List<UnlockableItem> list = __instance.unlockablesList?.unlockables;
                if (list == null || unlockableID < 0 || unlockableID >= list.Count)
                    return true;
                UnlockableItem item = list[unlockableID];
                // Treated as already owned when the player has unlocked the item or it starts
                // unlocked; PurchaseRules.ShouldRefuse receives this together with price and
                // balance.
                bool regCopy = item.hasBeenUnlockedByPlayer || item.alreadyUnlocked;
                if (!PurchaseRules.ShouldRefuse(eligible, price, regCopy, CosmeticPoints.Value))
                    return true;
                try
                {
                    // The stage is reset before the client RPC is called; see ResetStage.
                    PurchaseGuardState.ResetStage(__instance);
                    Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                    // Sends the current group credits back to the clients through the game's
                    // client RPC, with -1 as the second argument.
                    if (terminal != null) __instance.BuyShipUnlockableClientRpc(terminal.groupCredits, -1);
                    else Plugin.Log.LogError("Terminal não encontrado ao recusar a compra; os créditos não foram reenviados.");
                    Plugin.Log.LogInfo(string.Format("Compra de {0} recusada: faltam pontos ({1}/{2})", item.unlockableName, CosmeticPoints.Value, price));
                }
                catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao recusar a compra por falta de pontos (a compra continua recusada): {0}", e)); }
                // The purchase stays refused even if the reply above failed, since the original
                // RPC is still skipped.
                return false;
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao conferir os pontos da compra (a compra segue): {0}", e)); return true; }
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "UnlockShipObject")]
    internal static class PurchaseChargePatch
    {
        [HarmonyPrefix]
        private static void Prefix(StartOfRound __instance, int unlockableID, out bool __state)
        {
            // Defaults to true, so a list that is missing or an id out of range is treated as
            // already owned.
            __state = true;
            try
            {
                List<UnlockableItem> list = __instance.unlockablesList?.unlockables;
                if (list == null || unlockableID < 0 || unlockableID >= list.Count)
                    return;
                UnlockableItem item = list[unlockableID];
                // Records ownership before UnlockShipObject runs, so the postfix can compare it
                // with the state after the unlock.
                __state = item.hasBeenUnlockedByPlayer || item.alreadyUnlocked;
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao guardar o estado do cosmético antes de liberar: {0}", e)); }
        }

        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance, int unlockableID, bool __state)
        {
            try
            {
                if (!CosmeticPoints.IsHost()) return;
                int price;
                bool eligible = TerminalCosmetics.TryGetPointPrice(unlockableID, out price);
                if (!eligible) return;
                List<UnlockableItem> list = __instance.unlockablesList?.unlockables;
                if (list == null || unlockableID < 0 || unlockableID >= list.Count)
                    return;
                // Read after the original method ran, so it shows whether this unlock marked the
                // item as unlocked by the player.
                bool confirmed = list[unlockableID].hasBeenUnlockedByPlayer;
                if (!PurchaseRules.ShouldCharge(eligible, price, __state, confirmed))
                    return;
                // PointsRules.Spend computes the new balance and the delta is -price. For example,
                // a balance of 150 and a price of 100 gives SetOnHost(Spend(150, 100), -100,
                // Purchase).
                CosmeticPoints.SetOnHost(PointsRules.Spend(CosmeticPoints.Value, price), -price, PointsReason.Purchase);
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao descontar os pontos da compra: {0}", e)); }
        }
    }
}
