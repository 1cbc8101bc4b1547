using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BoplWithFriends;

public static class FakeSafeLoadPatches
{
    // Adds the extra players' abilities right before the stock load reads the global start-request packet -
    // they exist only in PlayerHandler's roster, not in that global packet (which is sized for the game's 4).
    internal static void ApplyExtraAbilities()
    {
        if (Bwf.Extras.Count == 0) return;
        SteamManager sm = SteamManager.instance;
        StartRequestPacket srp = SteamManager.startParameters;
        var changeAbilities = Bwf.M(typeof(SteamManager), "ChangePlayerAbilites");
        foreach (Player pl in PlayerHandler.Get().PlayerList())
        {
            // Outside test mode, slots 1-4 get their abilities from the start packet. In test
            // mode, every slot found in Extras is applied here.
            if (pl.Id <= 4 && !Bwf.FakeTestMode) continue;
            if (!Bwf.Extras.TryGetValue(pl.Id, out Bwf.ExtraPlayer e)) continue;
            // An extra whose first ability is 0 is skipped and keeps its current abilities.
            if (e.Ab1 == 0) continue;
            changeAbilities.Invoke(null, new object[] { pl, (byte)e.Ab1, (byte)e.Ab2, (byte)e.Ab3, (int)srp.nrOfAbilites, sm.abilityIcons });
        }
    }

    // The game builds the roster from the 4-slot packet; the extras' ids, colours and teams come
    // from Extras, with the same slot rule as ApplyExtraAbilities. An extra holding the user's id
    // is the local player.
    [HarmonyPatch(typeof(CharacterSelectHandler_online), "ForceStartGame")]
    private static class ForceStartGame_Extras_Patch
    {
        private static void Postfix()
        {
            foreach (Player pl in PlayerHandler.Get().PlayerList())
            {
                if (pl.Id <= 4 && !Bwf.FakeTestMode) continue;
                if (!Bwf.Extras.TryGetValue(pl.Id, out Bwf.ExtraPlayer e)) continue;
                pl.steamId = e.SteamId;
                pl.Color = e.Color;
                pl.Team = e.Team;
                pl.IsLocalPlayer = e.SteamId == Steamworks.SteamClient.SteamId.Value;
            }
        }
    }

    private static void ForceLoadNextLevel_Real()
    {
        // Copy of the vanilla level load for test mode: the fake players are never in the transport roster,
        // so they are kept instead of being dropped as disconnected.
        SteamManager sm = SteamManager.instance;
        SteamManager.networkClientHandle?.DeInit();
        StartRequestPacket srp = SteamManager.startParameters;
        List<Player> players = PlayerHandler.Get().PlayerList();
        // With one player or none left, the game is left instead of loading a level.
        if (srp.nrOfPlayers <= 1)
        {
            GameSessionHandler.LeaveGame(true, false);
            return;
        }

        // Iterates backwards so RemoveAt doesn't skip the next player.
        for (int i = players.Count - 1; i >= 0; i--)
        {
            // The local player and registered extras are never dropped.
            if (players[i].IsLocalPlayer || Bwf.Extras.ContainsKey(players[i].Id)) continue;
            bool connected = false;
            foreach (var conn in sm.connectedPlayers) connected |= conn.id.Value == players[i].steamId;
            if (!connected)
            {
                players.RemoveAt(i);
                UnityEngine.Debug.Log("dropping player because they were disconnected");
            }
        }

        var changeAbilities = Bwf.M(typeof(SteamManager), "ChangePlayerAbilites");
        // Only slots 1-4 that are not extras read abilities from the packet. Extras, slots 2-4 of
        // the test match included, got theirs in ApplyExtraAbilities before this ran.
        for (int k = 0; k < players.Count; k++)
        {
            if (Bwf.Extras.ContainsKey(players[k].Id)) continue;
            switch (players[k].Id)
            {
                case 1: changeAbilities.Invoke(null, new object[] { players[k], srp.p1_ability1, srp.p1_ability2, srp.p1_ability3, srp.nrOfAbilites, sm.abilityIcons }); break;
                case 2: changeAbilities.Invoke(null, new object[] { players[k], srp.p2_ability1, srp.p2_ability2, srp.p2_ability3, srp.nrOfAbilites, sm.abilityIcons }); break;
                case 3: changeAbilities.Invoke(null, new object[] { players[k], srp.p3_ability1, srp.p3_ability2, srp.p3_ability3, srp.nrOfAbilites, sm.abilityIcons }); break;
                case 4: changeAbilities.Invoke(null, new object[] { players[k], srp.p4_ability1, srp.p4_ability2, srp.p4_ability3, srp.nrOfAbilites, sm.abilityIcons }); break;
            }
        }

        GameSession.SetCurrentLevel(srp.currentLevel);
        // While paused, the load is queued instead of forced.
        if (!GameSessionHandler.GameIsPaused) CharacterStatsList.ForceNextLevelImmediately();
        else CharacterStatsList.ForceNextLevelLoad();
        Bwf.Info($"ForceLoadNextLevel (fake-safe): {players.Count} players kept");
    }

    [HarmonyPatch(typeof(SteamManager), "ForceLoadNextLevel")]
    private static class ForceLoadNextLevel_FakeSafe_Patch
    {
        private static bool Prefix()
        {
            // Runs in both modes, so extras get their abilities before either the vanilla load or
            // the test-mode copy.
            ApplyExtraAbilities();
            if (!Bwf.FakeTestMode) return true;
            ForceLoadNextLevel_Real();
            return false;
        }
    }

    // Vanilla's overload loses the whole game when every connected client has left. The isolated fake app owns
    // its clients, so its last bot leaving is not a network disconnect and must not tear down the local game.
    [HarmonyPatch(typeof(SteamManager), "ForceBacktoAbilitySelect")]
    private static class ForceBacktoAbilitySelect_FakeSafe_Patch
    {
        private static bool Prefix()
        {
            // Skips vanilla only in test mode when a host exists and has no clients left.
            return !Bwf.FakeTestMode || SteamManager.networkClientHandle == null ||
                ((List<Client>)Bwf.Get(SteamManager.networkClientHandle, typeof(Host), "clients")).Count > 0;
        }
    }
}
