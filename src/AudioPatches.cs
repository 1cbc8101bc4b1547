/*
 * Harmony prefixes on three AudioManager play methods pass the sound name through Remap before the
 * original method runs. Any per-player sound numbered above 4 is therefore played with one of the
 * four existing variants.
 */
using System;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace BoplWithFriends;

// Per-player sounds only exist for players 1-4; players 5 and up reuse those variants
// (player 5 -> 1, player 6 -> 2, ...).
//
//   beamCharge1/2  (PlayInterruptable)
//   slimeJump1/2   (Play / Play3)
//   slimeLand1/2   (Play)
public static class AudioPatches
{
    [HarmonyPatch(typeof(AudioManager), "PlayInterruptable")]
    private static class PlayInterruptable_Remap_Patch
    {
        private static void Prefix(ref string name) => name = Remap(name);
    }

    [HarmonyPatch(typeof(AudioManager), "Play", new Type[] { typeof(string), typeof(float) })]
    private static class Play2_Remap_Patch
    {
        private static void Prefix(ref string name) => name = Remap(name);
    }

    [HarmonyPatch(typeof(AudioManager), "Play", new Type[] { typeof(string), typeof(float), typeof(float) })]
    private static class Play3_Remap_Patch
    {
        private static void Prefix(ref string name) => name = Remap(name);
    }

    /// <summary>
    /// The pattern is anchored at both ends, so it matches only one of the three prefixes followed
    /// by digits and nothing else.
    /// </summary>
    private static readonly Regex PerPlayerSound = new Regex(@"^(beamCharge|slimeJump|slimeLand)(\d+)$", RegexOptions.Compiled);

    internal static string Remap(string name)
    {
        if (name == null) return null;
        Match m = PerPlayerSound.Match(name);
        // Null input, a non-matching name, digits too long for an int, and numbers 1-4 all come
        // back unchanged.
        if (!m.Success || !int.TryParse(m.Groups[2].Value, out int n) || n <= 4) return name;
        // The number cycles through 1-4. For example, slimeJump6 gives (6-1)%4+1 = 2, so
        // slimeJump2 plays, and beamCharge8 plays beamCharge4.
        return m.Groups[1].Value + ((n - 1) % 4 + 1);
    }
}
