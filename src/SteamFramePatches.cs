using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BoplWithFriends;

// SteamFrame is the character-select UI strip with a fixed pool of avatar
// squares. These patches grow that pool on demand so slots beyond the
// vanilla ones each get an avatar + spinner, and squeeze the row so all of
// them fit.
public static class SteamFramePatches
{
    private static bool grownFailed;

    // Build squares [existing..count) by cloning the last square and spinner
    // with constant offsets, then grow the per-square color array to match.
    private static void EnsureSquares(SteamFrame frame, int count)
    {
        // At least two squares are needed to measure spacing. Once the pool reaches count, later
        // calls return immediately.
        if (grownFailed || frame.squares.Count >= count || frame.squares.Count < 2) return;

        var sq = frame.squares[0];
        var sqStep = Rect(frame.squares[1]).anchoredPosition - Rect(sq).anchoredPosition;
        var circ = frame.lookingForPlayersCircles[0];
        // With a single spinner, spinners use the square spacing.
        var circStep = frame.lookingForPlayersCircles.Length > 1
            ? frame.lookingForPlayersCircles[1].rectTransform.anchoredPosition - circ.rectTransform.anchoredPosition
            : sqStep;

        var vanillaSquares = frame.squares.Count;
        var circles = new Image[count];
        Array.Copy(frame.lookingForPlayersCircles, circles,
            Math.Min(frame.lookingForPlayersCircles.Length, count));

        var proto = frame.squares[vanillaSquares - 1];
        var protoCirc = frame.lookingForPlayersCircles[Math.Min(vanillaSquares,
            frame.lookingForPlayersCircles.Length) - 1];

        for (var i = vanillaSquares; i < count; i++)
        {
            var go = UnityEngine.Object.Instantiate(proto.gameObject, proto.transform.parent, false);
            go.name = proto.gameObject.name + $" (bwf {i})";
            // Clones line up after the last vanilla square, one step apart.
            Rect(go.GetComponent<SteamFrameButton>()).anchoredPosition =
                Rect(proto).anchoredPosition + sqStep * (i - vanillaSquares + 1);
            var fb = go.GetComponent<SteamFrameButton>();
            // own material so each avatar has its own _ProfileTexture
            if (fb.image.material != null)
                fb.image.material = new Material(fb.image.material);
            fb.image.material.SetTexture("_ProfileTexture", Texture2D.blackTexture);
            // start with a white outline
            fb.image.materialForRendering.SetColor("_Blue", Color.white);
            // The index is copied per iteration because a lambda capturing i would see its final
            // value.
            var kickIndex = i;
            fb.button.onClick = new Button.ButtonClickedEvent();
            fb.button.onClick.AddListener(() => frame.ClickKickPlayer(kickIndex));
            // New squares and spinners start hidden.
            go.SetActive(false);
            frame.squares.Add(fb);

            var ci = UnityEngine.Object.Instantiate(protoCirc.gameObject, protoCirc.transform.parent, false)
                .GetComponent<Image>();
            ci.rectTransform.anchoredPosition =
                protoCirc.rectTransform.anchoredPosition + circStep * (i - vanillaSquares + 1);
            ci.enabled = false;
            circles[i] = ci;
        }
        frame.lookingForPlayersCircles = circles;

        // squeeze the row so all squares fit the game viewport
        var total = count + 1;
        if (total > 8)
        {
            var f = 8f / total;
            var first = Rect(frame.SelfSquare).anchoredPosition;
            frame.SelfSquare.transform.localScale = frame.SelfSquare.transform.localScale * f;
            for (var i = 0; i < frame.squares.Count; i++)
            {
                var r = Rect(frame.squares[i]);
                r.localScale = r.localScale * f;
                r.anchoredPosition = first + sqStep * (f * (i + 1));
                var c = Rect(circles[i]);
                c.localScale = c.localScale * f;
                c.anchoredPosition = r.anchoredPosition;
            }
        }

        var prev = (int[])Bwf.Get(frame, typeof(SteamFrame), "currentSquareColors");
        var grown = new int[count];
        for (var i = 0; i < count; i++)
            grown[i] = i < prev.Length ? prev[i] : -1;
        Bwf.Set(frame, typeof(SteamFrame), "currentSquareColors", grown);
        Bwf.Set(frame, typeof(SteamFrame), "nrOfSquares", -1);

        Bwf.Info($"SteamFrame: avatar squares {vanillaSquares} -> {count}");
    }

    private static RectTransform Rect(Component c) { return c.GetComponent<RectTransform>(); }

    // Grow the pool at the start of each Update: one square for every other
    // player. A failure disables further attempts.
    [HarmonyPatch(typeof(SteamFrame), "Update")]
    private static class SteamFrame_Update_Grow_Patch
    {
        private static void Prefix(SteamFrame __instance)
        {
            // One square is created for every player other than the local one.
            try { EnsureSquares(__instance, Bwf.MaxPlayers - 1); }
            catch (Exception e)
            {
                Bwf.Error($"SteamFrame grow failed: {e}");
                // After a failure, growth is never attempted again, because nothing here clears
                // the flag.
                grownFailed = true;
            }
        }
    }
}
