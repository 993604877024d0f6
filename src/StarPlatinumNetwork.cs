/*
 * Carries stand actions between players over one Netcode named message. Clients send to the
 * server, which checks that the sender owns the player index, records summons and time stops,
 * relays to the other clients and applies the action itself. Send is the entry point for local
 * actions; OnMessage decodes incoming ones and passes them to StarPlatinumController.OnRemote. A
 * newly registered client sends RequestState, and the server answers with a Summon for each
 * tracked player plus any time stop still running. Harmony prefixes here skip item use and
 * scanning while the local stand is out and halt the day clock during a time stop.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace StarPlatinumMod
{
    /// <summary>
    /// Синхронизация через named messages: чей стенд (owner), что он делает и куда бьёт.
    /// Аргумент передаётся как ushort с шагом 0.1 в двух байтах.
    /// Сервер только ретранслирует и помнит, у кого сейчас стенд выпущен и идёт ли
    /// остановка времени (для догонки позднего подключения — RequestState).
    /// </summary>
    public static class StarPlatinumNetwork
    {
        const string MsgName = "StarPlatinum.Msg";

        /// <summary>
        /// The manager the handler was registered on. A different manager instance triggers a fresh
        /// registration.
        /// </summary>
        static NetworkManager registeredOn;
        /// <summary>
        /// Used by the server only: players whose stand is out, replayed in answer to RequestState.
        /// </summary>
        static readonly HashSet<int> serverSummoned = new HashSet<int>();

        static float serverTsEnd;
        /// <summary>
        /// A value of -1 means there is no time stop to replay.
        /// </summary>
        static int serverTsOwner = -1;

        public static bool IsRegistered
        {
            get { return registeredOn != null; }
        }

        public static void Register()
        {
            NetworkManager nm = NetworkManager.Singleton;
            StartOfRound sor = StartOfRound.Instance;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;
            if (sor == null || sor.localPlayerController == null) return;

            // Stops a second registration on the same manager when both the patch and the Update
            // poll call this.
            if (registeredOn == nm) return;
            nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgName, OnMessage);
            registeredOn = nm;
            serverSummoned.Clear();
            serverTsOwner = -1;
            Plugin.Log.LogInfo("Сетевой обработчик зарегистрирован (server="
                + nm.IsServer + ").");

            if (!nm.IsServer)
            {
                // A client asks the server for current state, so stands and a time stop already in
                // progress show up for it.
                Send(SpMsg.RequestState, (int)sor.localPlayerController.playerClientId, 0f);
            }
        }

        public static void Reset()
        {
            registeredOn = null;
            serverSummoned.Clear();
            serverTsOwner = -1;
        }

        public static void Send(SpMsg kind, int player, float arg)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;

            // A host records its own action and relays it to every client. A client sends only to
            // the server, which relays it.
            if (nm.IsServer)
            {
                ServerTrack(kind, player, arg);
                Broadcast(nm, kind, player, arg, nm.LocalClientId);
            }
            else
            {
                SendTo(nm, NetworkManager.ServerClientId, kind, player, arg);
            }
        }

        static void Broadcast(NetworkManager nm, SpMsg kind, int player, float arg,
            ulong skipClient)
        {
            IReadOnlyList<ulong> ids = nm.ConnectedClientsIds;
            for (int i = 0; i < ids.Count; i++)
            {
                ulong c = ids[i];
                // The server's id is always skipped because the host applies actions directly; the
                // original sender is skipped as well.
                if (c == NetworkManager.ServerClientId || c == skipClient) continue;
                SendTo(nm, c, kind, player, arg);
            }
        }

        static void SendTo(NetworkManager nm, ulong clientId,
            SpMsg kind, int player, float arg)
        {
            // The argument is sent as tenths, clamped to 0–65535, so negatives become 0. For
            // example, 12.34 becomes 123 and is sent as bytes 0 and 123. The player index is cut
            // to one byte.
            ushort q = (ushort)Mathf.Clamp(Mathf.RoundToInt(arg * 10f), 0, ushort.MaxValue);
            using (FastBufferWriter w = new FastBufferWriter(8, Unity.Collections.Allocator.Temp))
            {
                w.WriteByteSafe((byte)kind);
                w.WriteByteSafe((byte)player);
                w.WriteByteSafe((byte)(q >> 8));
                w.WriteByteSafe((byte)(q & 0xFF));
                nm.CustomMessagingManager.SendNamedMessage(MsgName, clientId, w,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        static void OnMessage(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadByteSafe(out byte kindB);
            reader.ReadByteSafe(out byte playerB);
            reader.ReadByteSafe(out byte arg1B);
            reader.ReadByteSafe(out byte arg2B);
            SpMsg kind = (SpMsg)kindB;
            // Reverses the encoding: the high byte is shifted up, the low byte is added, and the
            // sum is divided by ten.
            float arg = ((arg1B << 8) | arg2B) / 10f;

            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null) return;

            if (nm.IsServer)
            {
                if (kind == SpMsg.RequestState)
                {
                    SendState(nm, senderClientId);
                    return;
                }
                // A client may only report actions for its own player slot. Messages naming
                // another slot are dropped before tracking or relay.
                if (!IsSenderPlayer(senderClientId, playerB)) return;
                ServerTrack(kind, playerB, arg);
                Broadcast(nm, kind, playerB, arg, senderClientId);
            }

            // After relaying, the server falls through and applies the action to its own copy of
            // the stand.
            if (kind == SpMsg.RequestState) return;
            if (StarPlatinumController.Instance != null)
            {
                StarPlatinumController.Instance.OnRemote(kind, playerB, arg);
            }
        }

        static bool IsSenderPlayer(ulong senderClientId, int player)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allPlayerScripts == null) return false;
            if (player < 0 || player >= sor.allPlayerScripts.Length) return false;
            PlayerControllerB p = sor.allPlayerScripts[player];
            return p != null && p.actualClientId == senderClientId;
        }

        static void ServerTrack(SpMsg kind, int player, float arg)
        {
            switch (kind)
            {
                // Repeated Summons or Dismisses leave the set unchanged.
                case SpMsg.Summon: serverSummoned.Add(player); break;
                case SpMsg.Dismiss: serverSummoned.Remove(player); break;
                case SpMsg.TimeStopStart:
                    serverTsOwner = player;
                    serverTsEnd = Time.time + arg;
                    break;
            }
        }

        static void SendState(NetworkManager nm, ulong client)
        {
            foreach (int p in serverSummoned)
            {
                SendTo(nm, client, SpMsg.Summon, p, 1f);
            }
            if (serverTsOwner >= 0 && serverTsEnd > Time.time)
            {
                // Only the remaining time is sent, so the late joiner's stop ends close to the
                // server's.
                SendTo(nm, client, SpMsg.TimeStopStart, serverTsOwner, serverTsEnd - Time.time);
            }
        }
    }

    // =================================================================
    // ПАТЧИ
    // =================================================================

    /// <summary>Пока стенд вызван, предметы использовать нельзя.</summary>
    [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_performed")]
    static class BlockItemUsePatch
    {
        static bool Prefix()
        {
            // A Harmony prefix that returns false skips the original method, so item activation
            // does nothing while the local stand is summoned.
            return !StarPlatinumController.LocalStandSummoned;
        }
    }

    /// <summary>То же для скана.</summary>
    [HarmonyPatch(typeof(HUDManager), "PingScan_performed")]
    static class BlockScanPatch
    {
        static bool Prefix()
        {
            return !StarPlatinumController.LocalStandSummoned;
        }
    }

    /// <summary>Во время остановки времени игровые часы стоят.</summary>
    [HarmonyPatch(typeof(TimeOfDay), "MoveTimeOfDay")]
    static class FreezeDayTimePatch
    {
        static bool Prefix()
        {
            // Both clock methods are skipped on each client whose own time stop is active.
            return !StarPlatinumController.TimeStopActive;
        }
    }

    [HarmonyPatch(typeof(TimeOfDay), "MoveGlobalTime")]
    static class FreezeGlobalTimePatch
    {
        static bool Prefix()
        {
            return !StarPlatinumController.TimeStopActive;
        }
    }

    /// <summary>Как только игрок подключился к сессии, пробуем зарегистрировать
    /// обработчик (отдельно от опроса в Update).</summary>
    [HarmonyPatch(typeof(PlayerControllerB), "ConnectClientToPlayerObject")]
    static class RegisterNetworkPatch
    {
        static void Postfix()
        {
            // Register returns early if the handler already exists on this manager.
            StarPlatinumNetwork.Register();
        }
    }
}
