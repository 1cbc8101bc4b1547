/*
 * Extends lockstep input to player slots above 4. A prefix replaces Host.ProcessNetworkPackets: it
 * repeats the same flow through the host's private fields and, for each quad it adds to
 * InputBuffer, adds to ExtraBuf one array indexed by slot, or null. The TickSimulation prefix
 * takes one ExtraBuf entry per call and feeds it to the players above slot 4. Each entry pairs
 * with its tick's quad only while both queues are consumed at the same rate. ExtraBuf is emptied
 * on Host.Init and by ResetExtraInputs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Steamworks;

namespace BoplWithFriends
{
    // Carries network input for players beyond the game's four slots in a side buffer that stays aligned
    // with the vanilla input quads.
    public static class InputPatches
    {

    /// <summary>
    /// Caps the side-buffer mismatch error at 10 log lines.
    /// </summary>
    private static int bufMismatchLogs;

    public static void ResetExtraInputs()
    {
        ExtraBuf.Clear();
    }

    /// <summary>
    /// Returns the highest extra slot, never less than 4. Arrays are sized to this value plus 1 so
    /// a slot indexes them directly. For example, extras in slots 5 and 7 give 7 and an array of
    /// length 8, with indices 0-4 unused.
    /// </summary>
    private static int MaxExtraSlot()
    {
        int max = 4;
        foreach (var k in Bwf.Extras.Keys) if (k > max) max = k;
        return max;
    }

    private static readonly Queue<InputPacket[]> ExtraBuf = new Queue<InputPacket[]>();

    // A freshly initialised host starts with an empty side buffer.
    [HarmonyPatch(typeof(Host), "Init")]
    private static class Host_Init_Patch
    {
        private static void Postfix() => ExtraBuf.Clear();
    }

    // Harmony rewrite of the vanilla Host.ProcessNetworkPackets that also queues the packets of players beyond
    // slot 4 into `InputPatches.ExtraBuf`, one entry per input quad.
    [HarmonyPatch(typeof(Host), "ProcessNetworkPackets")]
    private static class Host_ProcessNetworkPackets_Patch
    {
        private static bool Prefix(Host __instance)
        {
            // These reads copy the private fields into locals. Queues and arrays are shared
            // references and are changed in place. The int and bool copies are not, so
            // UpdatesPlacedInDelayBuffer and allClientsSynced must be written back, which happens
            // further down and in PersistState.
            List<Client> clients = (List<Client>)Bwf.Get(__instance, typeof(Host), "clients");
            TimedInputPacket[] inputHistory = (TimedInputPacket[])Bwf.Get(__instance, typeof(Host), "inputHistory");
            bool adaptiveInputDelayBuffer = __instance.AdaptiveInputDelayBuffer;
            uint inputPacketsSent = __instance.inputPacketsSent;
            int localPlayerId = (int)Bwf.Get(__instance, typeof(Host), "localPlayerId");
            var InputBuffer = (Queue<InputPacketQuad>)Bwf.Get(__instance, typeof(Host), "InputBuffer");
            var sentPacketHistory = (Queue<InputPacket>)Bwf.Get(__instance, typeof(Host), "sentPacketHistory");
            int UpdatesPlacedInDelayBuffer = (int)Bwf.Get(__instance, typeof(Host), "UpdatesPlacedInDelayBuffer");
            int delayBufferSize = (int)Bwf.Get(typeof(Host), "delayBufferSize");
            bool allClientsSynced = (bool)Bwf.Get(__instance, typeof(Host), "allClientsSynced");

            if (clients.Count == 0) MonoBehaviour.print("There are no clients");
            for (int i = 0; i < clients.Count; i++)
            {
                if (!clients[i].steamConnection.Connected && !clients[i].steamConnection.Connecting)
                    MonoBehaviour.print(" a client is not connected nor connecting");
            }

            bool allClientsJoined = true;
            for (int i = 0; i < clients.Count; i++)
            {
                clients[i].ProcessNetworkPackets(Time.unscaledTime, inputHistory, adaptiveInputDelayBuffer, (byte)localPlayerId);
                allClientsJoined &= clients[i].HasReceivedSyncAck;
                allClientsJoined &= clients[i].HasSentSyncAck;
            }

            // On the first pass where every client has sent and received its sync ack,
            // delayBufferSize empty quads prime the delay. Each is paired with a null side entry,
            // so extra players get default input during that delay.
            if (allClientsJoined && !allClientsSynced)
            {
                allClientsSynced = true;
                for (int i = 0; i < delayBufferSize; i++)
                {
                    InputBuffer.Enqueue(default(InputPacketQuad));
                    ExtraBuf.Enqueue(null); // keep ExtraBuf in step with InputBuffer
                }
            }

            // Until sync completes, no quads are built. The flag is persisted and the original
            // method is still skipped.
            if (!allClientsSynced)
            {
                PersistState(__instance, allClientsSynced);
                return false;
            }

            // A tick is ready only once every client and the local side have it. Example: clients
            // at 10 and 12, 11 sent locally, 8 already placed -> 10 ticks available, 2 new quads.
            uint ticksAvailable = uint.MaxValue;
            for (int i = 0; i < clients.Count; i++)
            {
                if (clients[i].InputPacketsReceived < ticksAvailable) ticksAvailable = clients[i].InputPacketsReceived;
            }
            if (inputPacketsSent < ticksAvailable) ticksAvailable = inputPacketsSent;

            // If the available count is not above the placed count, this is zero or negative and
            // the loop below does not run.
            int newQuads = (int)ticksAvailable - UpdatesPlacedInDelayBuffer;

            int maxExtra = MaxExtraSlot();
            for (int i = 0; i < newQuads; i++)
            {
                InputPacketQuad input = default(InputPacketQuad);
                // Side-channel for players beyond the original 4, captured per tick.
                InputPacket[] extraInput = maxExtra > 4 ? new InputPacket[maxExtra + 1] : null;
                byte targetDelay = 0;
                for (int j = 0; j < clients.Count; j++)
                {
                    // Every client contributes exactly one packet to each quad, in step with the
                    // local packet dequeued below.
                    InputPacket packet = clients[j].inputHistory.Dequeue();
                    int slot = clients[j].PlayerId;
                    switch (slot)
                    {
                        case 1: input.p1 = packet; break;
                        case 2: input.p2 = packet; break;
                        case 3: input.p3 = packet; break;
                        case 4: input.p4 = packet; break;
                        default:
                            if (extraInput != null && slot < extraInput.Length)
                            {
                                extraInput[slot] = packet;
                                // Tracks the largest delay-buffer request coming from slots above
                                // 4.
                                if (packet.targetDelayBufferSize > targetDelay) targetDelay = packet.targetDelayBufferSize;
                            }
                            break;
                    }
                }
                {
                    InputPacket packet = sentPacketHistory.Dequeue();
                    switch (localPlayerId)
                    {
                        case 1: input.p1 = packet; break;
                        case 2: input.p2 = packet; break;
                        case 3: input.p3 = packet; break;
                        case 4: input.p4 = packet; break;
                        default:
                            if (extraInput != null && localPlayerId < extraInput.Length)
                            {
                                extraInput[localPlayerId] = packet;
                                if (packet.targetDelayBufferSize > targetDelay) targetDelay = packet.targetDelayBufferSize;
                            }
                            break;
                    }
                }
                // That request is folded into p1's field, the only place in the quad it can
                // travel. p1's value is only ever raised.
                if (targetDelay > input.p1.targetDelayBufferSize) input.p1.targetDelayBufferSize = targetDelay;
                InputBuffer.Enqueue(input);
                // Enqueued straight after its quad, so both queues grow by one together.
                ExtraBuf.Enqueue(extraInput); // index-aligned with InputBuffer
                UpdatesPlacedInDelayBuffer++;
            }

            Bwf.Set(__instance, typeof(Host), "UpdatesPlacedInDelayBuffer", UpdatesPlacedInDelayBuffer);

            // Logs an error when the two queue counts differ, up to the cap in bufMismatchLogs.
            if (ExtraBuf.Count != InputBuffer.Count)
            {
                if (bufMismatchLogs++ < 10)
                    Bwf.Error($"lockstep side buffer out of step: extras {ExtraBuf.Count} vs quads {InputBuffer.Count}");
            }

            try
            {
                // Desync checks run only when the local player is slot 1. Any exception from them
                // ends the game immediately.
                if (localPlayerId == 1)
                {
                    for (int i = 0; i < clients.Count; i++) clients[i].CheckForDesyncs();
                }
            }
            catch (Exception ex)
            {
                // a failed desync check ends the game.
                Debug.LogError("Desync occured, ending game " + ex);
                GameSessionHandler.EndGameImmediately();
            }

            PersistState(__instance, allClientsSynced);
            return false;
        }

        private static void PersistState(Host host, bool allClientsSynced)
            => Bwf.Set(host, typeof(Host), "allClientsSynced", allClientsSynced);
    }

    // Before each simulation tick, applies the side-buffer entry queued by the host-side patch to every player
    // beyond slot 4 (default input when nothing was queued for them).
    [HarmonyPatch(typeof(Updater), "TickSimulation")]
    private static class Updater_TickSimulation_Extras_Patch
    {
        private static void Prefix()
        {
            // Acts only in an online, non-replay game with an initialised host. It also skips when
            // there are no extras and nothing is queued.
            if (!GameLobby.isOnlineGame || GameLobby.isPlayingAReplay) return;
            Host host = SteamManager.networkClientHandle;
            if (host == null || !host.hasBeenInitialized) return;
            if (Bwf.Extras.Count == 0 && ExtraBuf.Count == 0) return;
            // An empty buffer gives null, so every player above slot 4 receives default input for
            // this tick.
            InputPacket[] extraPackets = ExtraBuf.Count > 0 ? ExtraBuf.Dequeue() : null;

            var players = PlayerHandler.Get().PlayerList();
            for (int i = 0; i < players.Count; i++)
            {
                Player pl = players[i];
                // Slots 1-4 are left to the quad.
                if (pl.Id <= 4) continue;
                InputPacket packet = (extraPackets != null && pl.Id < extraPackets.Length)
                    ? extraPackets[pl.Id] : default(InputPacket);
                pl.OverrideInputWithNetworkInput(packet);
            }
        }
    }
    }
}
