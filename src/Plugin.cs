/*
 * BepInEx entry point that sets up the larger player cap. On Awake it binds the MaxPlayers setting
 * (2-16, default 8) and applies each Harmony patch class separately, so a failing class is only
 * logged. It then writes the cap into the game's Constants and kill-count array. LogPalettes
 * reports the size of each loaded color asset once. EnsurePalettes grows any TeamColors,
 * PlayerColors or ColorPool shorter than the cap with hue-rotated copies of existing entries,
 * using ShiftHue and ShiftMaterialHue; both helpers work on every instance found through
 * Resources.FindObjectsOfTypeAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BoplWithFriends;

[BepInPlugin("com.garnemex.boplwithfriends", "BoplWithFriends", "0.3.1")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set on the first LogPalettes call so later calls return at once.
    /// </summary>
    private static bool palettesLogged;

    private void Awake()
    {
        // The logger is handed over first so the patching and cap steps below can log.
        Bwf.Log = Logger;

        Bwf.MaxPlayersConfig = Config.Bind(
            "General", "MaxPlayers", 8,
            new ConfigDescription(
                "Maximum number of players in an online lobby (2-16). " +
                "All players need this mod; the host's setting is used for the match.",
                new AcceptableValueRange<int>(2, 16)));

        PatchEverythingIndividually();
        // The cap is written once at load, after patching.
        RaiseCaps();

        BwfDriver.Create();

        Bwf.Info($"com.garnemex.boplwithfriends 0.3.1 loaded (MaxPlayers={Bwf.MaxPlayers})");
    }

    // A patch method that throws on first access surfaces as a cached
    // TypeInitializationException and aborts the whole PatchAll. Patch each
    // class in its own batch so one broken patch can't silence the rest.
    private static void PatchEverythingIndividually()
    {
        var harmony = new Harmony("com.garnemex.boplwithfriends");
        var failed = new List<string>();

        // deterministic order
        var types = typeof(Plugin).Assembly.GetTypes();
        Array.Sort(types, (a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));

        foreach (var type in types) {
            // Only types carrying a HarmonyPatch attribute directly are processed, which includes
            // nested private patch classes. Each gets its own PatchClassProcessor, so an exception
            // stops only that class.
            if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
            try {
                new PatchClassProcessor(harmony, type).Patch();
                Bwf.Info($"patched class {type.Name}");
            } catch (Exception e) {
                failed.Add($"{type.Name}: {e.Message}");
                Bwf.Error($"patch class {type.Name} FAILED: {e}");
            }
        }

        if (failed.Count > 0)
            Bwf.Warn($"{failed.Count} patch class(es) failed: [{string.Join("; ", failed)}]");
    }

    // Raise the 4-player cap in Constants and grow the per-player kill
    // counter array to match.
    internal static void RaiseCaps()
    {
        // MAX_PLAYERS is a static field set by reflection, so code reading it afterwards sees the
        // raised cap.
        typeof(Constants).GetField("MAX_PLAYERS").SetValue(null, Bwf.MaxPlayers);
        var killsThisFrame = AccessTools.Field(typeof(AchievementHandler), "killsThisFrame");
        // The array is replaced only when it is shorter than the cap; the replacement starts at
        // all zeros, and a longer array is kept.
        if (killsThisFrame.GetValue(null) is int[] k && k.Length < Bwf.MaxPlayers)
            killsThisFrame.SetValue(null, new int[Bwf.MaxPlayers]);
    }

    public static void LogPalettes()
    {
        if (palettesLogged) return;
        palettesLogged = true;

        foreach (var tc in Resources.FindObjectsOfTypeAll(typeof(TeamColors)).Cast<TeamColors>())
            Bwf.Info($"TeamColors '{tc.name}': {tc.teamColors?.Length ?? 0} entries");

        foreach (var pc in Resources.FindObjectsOfTypeAll(typeof(PlayerColors)).Cast<PlayerColors>())
            Bwf.Info($"PlayerColors '{pc.name}': {pc.playerColors?.Length ?? 0} entries");

        foreach (var cp in Resources.FindObjectsOfTypeAll(typeof(ColorPool)).Cast<ColorPool>())
            Bwf.Info($"ColorPool '{cp.name}': {cp.colors?.Count ?? 0} colors");
    }

    // Color assets with fewer entries than the player cap are expanded in
    // place, synthesizing hue-rotated variants of the existing entries, so
    // all machines end up with identical data.
    public static void EnsurePalettes()
    {
        foreach (var tc in Resources.FindObjectsOfTypeAll(typeof(TeamColors)).Cast<TeamColors>())
        {
            // Assets with no array, or already holding at least MaxPlayers entries, are skipped,
            // so repeated calls do not grow them again.
            if (tc.teamColors == null || tc.teamColors.Length >= Bwf.MaxPlayers) continue;
            var n = tc.teamColors.Length;
            // Example with 4 entries and a cap of 8: slots 4–7 copy entries 0–3, rotated by 4–7
            // hue steps. Their team is set to their own index.
            var arr = new TeamColor[Bwf.MaxPlayers];
            for (var i = 0; i < Bwf.MaxPlayers; i++) {
                arr[i] = tc.teamColors[i % n];
                if (i >= n) {
                    var tcInfo = arr[i];
                    tcInfo.fill = ShiftHue(tcInfo.fill, i);
                    tcInfo.border = ShiftHue(tcInfo.border, i);
                    tcInfo.saturated = ShiftHue(tcInfo.saturated, i);
                    tcInfo.team = i;
                    arr[i] = tcInfo;
                }
            }
            tc.teamColors = arr;
            Bwf.Info($"TeamColors '{tc.name}' expanded {n} -> {arr.Length}");
        }

        foreach (var pc in Resources.FindObjectsOfTypeAll(typeof(PlayerColors)).Cast<PlayerColors>())
        {
            if (pc.playerColors == null || pc.playerColors.Length >= Bwf.MaxPlayers) continue;
            var n = pc.playerColors.Length;
            var arr = new PlayerColor[Bwf.MaxPlayers];
            for (var i = 0; i < Bwf.MaxPlayers; i++) {
                var e = pc.playerColors[i % n];
                // Entries past the original count get colorIndex set to their own index and
                // hue-shifted copies of their materials; null materials stay null.
                if (i >= n) {
                    e.colorIndex = i;
                    if (e.uiMaterial != null) e.uiMaterial = ShiftMaterialHue(e.uiMaterial, i);
                    if (e.playerMaterial != null) e.playerMaterial = ShiftMaterialHue(e.playerMaterial, i);
                }
                arr[i] = e;
            }
            pc.playerColors = arr;
            Bwf.Info($"PlayerColors '{pc.name}' expanded {n} -> {arr.Length}");
        }

        foreach (var cp in Resources.FindObjectsOfTypeAll(typeof(ColorPool)).Cast<ColorPool>())
        {
            if (cp.colors == null || cp.colors.Count >= Bwf.MaxPlayers) continue;
            var n = cp.colors.Count;
            var list = new List<Material>(cp.colors);
            // Only the missing tail is added: the first n materials are kept, and shifted clones
            // of entry i % n are appended up to the cap.
            for (var i = n; i < Bwf.MaxPlayers; i++)
            {
                var src = cp.colors[i % n];
                list.Add(src != null ? ShiftMaterialHue(src, i) : null);
            }
            cp.colors = list;
            Bwf.Info($"ColorPool '{cp.name}' expanded {n} -> {list.Count}");
        }
    }

    // rotate hue by golden-ratio steps; near-grey colors are left as they are
    private static Color ShiftHue(Color c, int step)
    {
        Color.RGBToHSV(c, out var h, out var s, out var v);
        // Example: hue 0.1 at step 5 gives 0.1 + 3.09 = 3.19, which wraps to 0.19.
        h = (h + 0.618f * step) % 1f;
        if (s > 0.01f) return Color.HSVToRGB(h, Mathf.Clamp01(s), v);
        return c;
    }

    private static Material ShiftMaterialHue(Material m, int step)
    {
        // A new Material built from m receives the changes, so m itself is not modified. Only
        // color properties the shader exposes are shifted, and the clone is named after m plus
        // _bwf and the step, such as _bwf5.
        var c = new Material(m);
        if (c.HasProperty("_Color")) c.color = ShiftHue(c.color, step);
        if (c.HasProperty("_BaseColor")) c.SetColor("_BaseColor", ShiftHue(c.GetColor("_BaseColor"), step));
        if (c.HasProperty("_ShadowColor")) c.SetColor("_ShadowColor", ShiftHue(c.GetColor("_ShadowColor"), step));
        c.name = m.name + $"_bwf{step}";
        return c;
    }
}
