/*
 * Provides solo test tooling in two parts: on-screen UI (a toast banner, a main-menu panel with
 * cycle and test buttons, and a char-select test button) and a fake-match starter. OnUpdate must
 * run every frame, because it expires toasts, throttles the keyboard probe, handles F7/F8 and
 * shows or hides the char-select button. StartFakeGame fills in a StartRequestPacket for the local
 * player and fills Bwf.Extras with synthetic players for slots 2..N. It then sets FakeTestMode,
 * stages the packet in SteamManager.startParameters and forces the game start. The UI objects are
 * built once, stored in static fields and reused.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BoplWithFriends
{
    /// <summary>
    /// Developer/test tooling:
    ///  - main-menu overlay button cycling the configured player count
    ///  - a "test mode" that fakes a StartRequestPacket for the configured player count so the whole pipeline
    ///    can be exercised solo: F7 anywhere cycles the count, F8 in the lobby starts a fake game
    /// </summary>
    public static class TestMode
    {
        /// <summary>
        /// Null until the main-menu overlay is built; RefreshOverlayLabel does nothing while it is
        /// null.
        /// </summary>
        static Text overlayLabel;
        /// <summary>
        /// Checked with Unity's overloaded null test, so a canvas destroyed with its scene counts
        /// as null and the Start patch builds a new one.
        /// </summary>
        static GameObject overlayRoot;
        static GameObject toastRoot;
        static Text toastText;
        /// <summary>
        /// Deadline in unscaled real time, so toasts still expire while Time.timeScale is zero.
        /// </summary>
        static float toastUntil;
        /// <summary>
        /// Real-time deadline that limits KeyboardProbe to at most one sample per second.
        /// </summary>
        static float nextProbe;
        /// <summary>
        /// Starts empty, so the first sample never matches it and is always logged.
        /// </summary>
        static string lastProbeState = "";

        /// <summary>
        /// Lazily creates the toast canvas once; DontDestroyOnLoad keeps it across scene loads, and
        /// sortingOrder 30000 draws it above the overlay canvas at 29000.
        /// </summary>
        static void EnsureToastRoot()
        {
            if (toastRoot != null) return;
            var go = new GameObject("BWF_ToastCanvas", typeof(Canvas), typeof(CanvasGroup));
            UnityEngine.Object.DontDestroyOnLoad(go);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30000;
            toastText = MakeLabel(canvas.transform as RectTransform, Vector2.zero, Vector2.one,
                TextAnchor.MiddleCenter, 34, new Color(1f, 0.85f, 0.3f), "", "toast");
            var rt = toastText.GetComponent<RectTransform>();
            // Stretches the text over a bottom band from 15% to 85% of the width and 2% to 9% of
            // the height.
            rt.anchorMin = new Vector2(0.15f, 0.02f);
            rt.anchorMax = new Vector2(0.85f, 0.09f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            toastRoot = go;
            toastRoot.SetActive(false);
        }

        /// <summary>
        /// A new toast replaces any visible one and resets the deadline: Toast at t=100 with 6
        /// seconds stays up until the first update at t&gt;=106.
        /// </summary>
        public static void Toast(string msg, float seconds = 6f)
        {
            EnsureToastRoot();
            toastText.text = msg;
            toastRoot.SetActive(true);
            toastUntil = Time.realtimeSinceStartup + seconds;
            Bwf.Info("[toast] " + msg);
        }

        /// <summary>
        /// Hiding depends on OnUpdate calling this each frame; nothing else turns the toast off.
        /// </summary>
        static void UpdateToast()
        {
            if (toastRoot == null) return;
            if (toastRoot.activeSelf && Time.realtimeSinceStartup >= toastUntil)
                toastRoot.SetActive(false);
        }

        /// <summary>
        /// Per-frame entry point; the toast and the probe are updated before the keyboard check, so
        /// they still run when no keyboard exists.
        /// </summary>
        public static void OnUpdate()
        {
            UpdateToast();
            KeyboardProbe();
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb == null) return;
            if (kb.f7Key.wasPressedThisFrame) CycleMaxPlayers();
            // F8 uses Bwf.MaxPlayers, while the overlay label and the cycling use
            // Bwf.ConfiguredMaxPlayers.
            if (kb.f8Key.wasPressedThisFrame) StartFakeGame(Bwf.MaxPlayers);
            // backup button is only shown while nobody else is connected
            if (testButtonRoot != null)
            {
                // The button is visible when there is no SteamManager or nobody is connected;
                // SetActive is called only when the state differs.
                bool show = SteamManager.instance == null || SteamManager.instance.connectedPlayers.Count == 0;
                if (testButtonRoot.activeSelf != show) testButtonRoot.SetActive(show);
            }
        }

        /// <summary>
        /// Returns false when there is no SteamManager, so the solo-only guards let the call
        /// through in that case.
        /// </summary>
        static bool OthersInLobby()
        {
            return SteamManager.instance != null && SteamManager.instance.connectedPlayers.Count > 0;
        }

        /// <summary>Logs a one-line keyboard state whenever it changes, so a "F7 does nothing"
        /// report can be diagnosed without asking the user to test functions by hand.</summary>
        static void KeyboardProbe()
        {
            // Samples only while in the menus.
            if (!GameSession.inMenus) return;
            if (Time.realtimeSinceStartup < nextProbe) return;
            nextProbe = Time.realtimeSinceStartup + 1f;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            string state = kb == null
                ? "Keyboard.current=NULL"
                : $"current={kb.displayName ?? kb.name} enabled={kb.enabled} anyKey={kb.anyKey.wasPressedThisFrame} devices={UnityEngine.InputSystem.InputSystem.devices.Count(d => d is UnityEngine.InputSystem.Keyboard)}";
            // Logs only changes, so a steady keyboard state gives a single line instead of one
            // every second.
            if (state != lastProbeState)
            {
                lastProbeState = state;
                Bwf.Info("keyboard probe: " + state);
            }
        }

        /// <summary>
        /// Refuses while others are connected, because SetMaxPlayers leaves the current lobby.
        /// </summary>
        public static void CycleMaxPlayers()
        {
            if (OthersInLobby())
            {
                Toast("BWF: change the player count before friends join (it recreates the lobby)", 5f);
                return;
            }
            int[] presets = { 4, 8, 16 };
            // A value outside the presets wraps to the start: a configured 6 gives index -1, which
            // is treated as 0, so the next value is 8; 16 wraps to 4.
            int cur = Array.IndexOf(presets, Bwf.ConfiguredMaxPlayers);
            if (cur < 0) cur = 0;
            SetMaxPlayers(presets[(cur + 1) % presets.Length]);
        }

        public static void SetMaxPlayers(int players)
        {
            // Clamped to 2..16 before it is stored, so 20 is saved as 16 and 1 as 2.
            players = Math.Clamp(players, 2, 16);
            Bwf.MaxPlayersConfig.Value = players;
            Bwf.Info($"MaxPlayers set to {players}");
            Toast($"MaxPlayers set to {players}", 3f);
            // Checks Bwf.MaxPlayers after the config write, so RaiseCaps runs only for sizes above
            // 4.
            if (Bwf.MaxPlayers > 4) Plugin.RaiseCaps();
            var sm = SteamManager.instance;
            // A lobby Id of 0 means no lobby is open; otherwise the lobby is left so the new
            // capacity can take effect.
            if (sm != null && sm.currentLobby.Id != 0)
            {
                sm.LeaveLobby();
                Bwf.Info("recreated lobby with new capacity");
                Toast($"lobby recreated, capacity {players}", 6f);
            }
            RefreshOverlayLabel();
        }

        /// <summary>
        /// Solo test: build a roster of the given size at the character select screen, stage it in
        /// <see cref="SteamManager.startParameters"/> and trigger the game-start flow. No other
        /// players needed.
        /// </summary>
        public static void StartFakeGame(int players)
        {
            try
            {
                // Same 2..16 clamp as SetMaxPlayers, so F8 with a larger configured value still
                // stages at most 16.
                players = Math.Clamp(players, 2, 16);
                if (OthersInLobby())
                {
                    Toast("BWF test is solo-only: other players are in your lobby", 6f);
                    return;
                }
                if (!GameSession.inMenus)
                {
                    Toast("BWF test: start a fake match from the menus", 6f);
                    return;
                }
                // Read reflectively from a static field of CharacterSelectHandler_online; null
                // means the online character select is not up yet.
                var selfRef = (CharacterSelectHandler_online)Bwf.Get(typeof(CharacterSelectHandler_online), "selfRef");
                if (selfRef == null)
                {
                    Toast("BWF test: go ONLINE (online play -> wait until you see your slime + Ready button), then press F8 again", 6f);
                    return;
                }
                var icons = SteamManager.instance.abilityIcons;
                int icon = -1;
                // Searches from index 1 and takes the first entry that has both a sprite and a
                // GameObject; if [1] lacks a sprite but [2] has both, icon is 2.
                for (int i = 1; i < icons.sprites.Count && icon < 0; i++)
                    if (icons.sprites[i].sprite != null && icons.sprites[i].associatedGameObject != null) icon = i;
                if (icon < 0)
                {
                    Bwf.Warn("no ability sprite with index >= 1 available; aborting fake lobby");
                    Toast("BWF test: no ability icons found", 6f);
                    return;
                }
                // Palette sizes are used to wrap the synthetic players' colors and teams.
                int teamCount = CountTeamPalette();
                int colorCount = CountColorPalette();

                var p = new StartRequestPacket();
                p.seqNum = 1;
                // TickCount can be negative; the uint cast wraps it instead of failing.
                p.seed = (uint)Environment.TickCount;
                p.frameBufferSize = 8;
                p.isDemoMask = 0xFF;
                p.nrOfAbilites = (byte)Settings.Get().NumberOfAbilities;
                p.currentLevel = GameSession.CurrentLevel();
                p.nrOfPlayers = (byte)players;

                // The local player is slot 1 with the real Steam id, color 1, team 0 and the found
                // icon in all three ability slots.
                p.p1_id = SteamClient.SteamId.Value;
                p.p1_color = 1;
                p.p1_team = 0;
                p.p1_ability1 = (byte)icon;
                p.p1_ability2 = (byte)icon;
                p.p1_ability3 = (byte)icon;

                Bwf.ResetExtras();
                Bwf.ResetExtraInputQueues();
                // Fills slots 2..players. With 8 players and a color palette of 4, slot 5 gets
                // SteamId 245 and color (5-1)%4 = 0, and its team wraps the same way.
                for (int slot = 2; slot <= players; slot++)
                {
                    Bwf.Extras[slot] = new Bwf.ExtraPlayer
                    {
                        Slot = slot,
                        SteamId = 240UL + (ulong)slot,
                        Color = (slot - 1) % colorCount,
                        Team = (slot - 1) % teamCount,
                        Ab1 = (byte)icon, Ab2 = (byte)icon, Ab3 = (byte)icon
                    };
                }

                Bwf.FakeTestMode = true;

                // the host's own character select runs without input, so it needs keyboard input to be started
                var localInit = (PlayerInit)Bwf.Get(typeof(CharacterSelectHandler_online), "localPlayerInit");
                localInit.usesKeyboardMouse = true;
                localInit.inputDevice = UnityEngine.InputSystem.Keyboard.current;
                localInit.keybindOverride = null;
                Bwf.Set(typeof(CharacterSelectHandler_online), "localPlayerInit", localInit);

                // The packet has to be staged before ForceStartGame, which starts the game from
                // it.
                SteamManager.startParameters = p;
                Bwf.Info($"FAKE LOBBY: {players} players (icon {icon}, teamPalette {teamCount}, colorPalette {colorCount})");
                Toast($"BWF test: {players} players staged. On the ability screen: pick your abilities, press START (jump) to begin the round", 12f);
                CharacterSelectHandler_online.ForceStartGame(null);
            }
            catch (Exception e)
            {
                Bwf.Error($"fake lobby failed: {e}");
                Toast("BWF test failed — check the BepInEx log", 8f);
            }
        }

        /// <summary>
        /// Returns the length of the first loaded TeamColors with a non-empty array, and 4 if none
        /// is found; FindObjectsOfTypeAll also returns loaded assets that are not in the scene.
        /// </summary>
        static int CountTeamPalette()
        {
            foreach (var t in Resources.FindObjectsOfTypeAll(typeof(TeamColors)).Cast<TeamColors>())
                if (t.teamColors != null && t.teamColors.Length > 0) return t.teamColors.Length;
            return 4;
        }

        /// <summary>
        /// Same search as CountTeamPalette, for PlayerColors, with the same fallback of 4.
        /// </summary>
        static int CountColorPalette()
        {
            foreach (var t in Resources.FindObjectsOfTypeAll(typeof(PlayerColors)).Cast<PlayerColors>())
                if (t.playerColors != null && t.playerColors.Length > 0) return t.playerColors.Length;
            return 4;
        }

        // ---------- main menu overlay button ----------

        [HarmonyPatch(typeof(MainMenu), "Start")]
        static class MainMenu_Start_Overlay_Patch
        {
            /// <summary>
            /// Runs after every MainMenu.Start; once the overlay exists it only refreshes the
            /// label.
            /// </summary>
            static void Postfix(MainMenu __instance)
            {
                try
                {
                    if (TestMode.overlayRoot != null)
                    {
                        TestMode.RefreshOverlayLabel();
                        return;
                    }
                    BuildOverlay(__instance);
                    TestMode.RefreshOverlayLabel();
                }
                catch (Exception e)
                {
                    Bwf.Error($"overlay build failed: {e}");
                }
            }

            /// <summary>
            /// Builds a separate scaled canvas at a 1920x1080 reference, matched halfway between
            /// width and height, drawn below the toast canvas.
            /// </summary>
            static void BuildOverlay(MainMenu menu)
            {
                // own top-level canvas so it is independent of the menu's layout
                var canvasGo = new GameObject("BWF_OverlayCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
                var canvas = canvasGo.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 29000;
                var scaler = canvasGo.GetComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                scaler.matchWidthOrHeight = 0.5f;

                var panelGo = new GameObject("BWF_Overlay", typeof(RectTransform), typeof(CanvasGroup));
                var panel = panelGo.GetComponent<RectTransform>();
                panel.SetParent(canvasGo.transform, false);
                // Anchors the panel to the upper-left corner: 1.2% to 20% of the width and 80% to
                // 91.5% of the height.
                panel.anchorMin = new Vector2(0.012f, 0.8f);
                panel.anchorMax = new Vector2(0.2f, 0.915f);
                panel.offsetMin = Vector2.zero;
                panel.offsetMax = Vector2.zero;

                // The label takes the upper 45% of the panel, above the button row.
                overlayLabel = TestMode.MakeLabel(panel, new Vector2(0f, 0.55f), Vector2.one,
                    TextAnchor.MiddleLeft, 34, new Color(0.35f, 0.8f, 1f), $"BWF Players: {Bwf.ConfiguredMaxPlayers}", "label");

                // row 2: [Cycle] [TEST]
                var cycleGo = new GameObject("BWF_CycleButton", typeof(RectTransform), typeof(Image), typeof(Button));
                var cycleRt = cycleGo.GetComponent<RectTransform>();
                cycleRt.SetParent(panel, false);
                cycleRt.anchorMin = new Vector2(0f, 0.05f);
                cycleRt.anchorMax = new Vector2(0.48f, 0.5f);
                cycleRt.offsetMin = Vector2.zero;
                cycleRt.offsetMax = Vector2.zero;
                cycleGo.GetComponent<Image>().color = new Color(0.15f, 0.4f, 0.6f, 0.85f);
                cycleGo.GetComponent<Button>().onClick.AddListener(TestMode.CycleMaxPlayers);
                TestMode.MakeLabelChild(cycleRt, "cycle", 26);

                var testGo = new GameObject("BWF_TestButton", typeof(RectTransform), typeof(Image), typeof(Button));
                var testRt = testGo.GetComponent<RectTransform>();
                testRt.SetParent(panel, false);
                testRt.anchorMin = new Vector2(0.52f, 0.05f);
                testRt.anchorMax = new Vector2(1f, 0.5f);
                testRt.offsetMin = Vector2.zero;
                testRt.offsetMax = Vector2.zero;
                testGo.GetComponent<Image>().color = new Color(0.6f, 0.3f, 0.35f, 0.85f);
                // Checks inMenus itself, so clicks outside the menus do nothing and show no toast.
                testGo.GetComponent<Button>().onClick.AddListener(() =>
                {
                    if (GameSession.inMenus) TestMode.StartFakeGame(Bwf.MaxPlayers);
                });
                TestMode.MakeLabelChild(testRt, "test", 26);

                // Assigned only after the whole build succeeds, so an exception leaves it null and
                // the next MainMenu.Start builds again.
                TestMode.overlayRoot = canvasGo;
                Bwf.Info("MainMenu overlay built (cycle MaxPlayers / test fake lobby)");
            }
        }

        /// <summary>Backup one-click solo test button at the bottom of the char-select screen.
        /// Hidden automatically while other players are connected.</summary>
        static GameObject testButtonRoot;

        /// <summary>
        /// Adds the backup button when the online character-select handler wakes.
        /// </summary>
        [HarmonyPatch(typeof(CharacterSelectHandler_online), "Awake")]
        static class CharSelect_TestButton_Patch
        {
            static void Postfix(CharacterSelectHandler_online __instance)
            {
                // Skipped at 4 or fewer players, and created only once while the button object
                // still exists.
                if (Bwf.MaxPlayers <= 4) return;
                if (testButtonRoot != null) return;
                try
                {
                    // Attaches to the first Canvas under the handler's root object, or to the
                    // handler's parent if there is none.
                    var parentCanvas = __instance.transform.root.GetComponentInChildren<Canvas>();
                    var parent = parentCanvas != null ? parentCanvas.transform : __instance.transform.parent;

                    var go = new GameObject("BWF_TestButton_CharSelect", typeof(RectTransform), typeof(Image), typeof(Button));
                    var rt = go.GetComponent<RectTransform>();
                    rt.SetParent(parent, false);
                    rt.anchorMin = new Vector2(0.43f, 0.01f);
                    rt.anchorMax = new Vector2(0.57f, 0.055f);
                    rt.offsetMin = Vector2.zero;
                    rt.offsetMax = Vector2.zero;
                    go.GetComponent<Image>().color = new Color(0.6f, 0.3f, 0.35f, 0.9f);
                    go.GetComponent<Button>().onClick.AddListener(() => TestMode.StartFakeGame(Bwf.MaxPlayers));
                    // The count in the label is fixed when the button is created and is not
                    // refreshed later.
                    TestMode.MakeLabel(rt, Vector2.zero, Vector2.one, TextAnchor.MiddleCenter, 30, Color.white,
                        $"BWF TEST ({Bwf.MaxPlayers})", "charselect");
                    testButtonRoot = go;
                    Bwf.Info("char-select test button created");
                }
                catch (Exception e)
                {
                    Bwf.Error($"char-select test button failed: {e}");
                }
            }
        }

        /// <summary>
        /// Called after every count change so that the main-menu label matches the config.
        /// </summary>
        public static void RefreshOverlayLabel()
        {
            if (overlayLabel != null)
                overlayLabel.text = $"BWF Players: {Bwf.ConfiguredMaxPlayers}";
        }

        /// <summary>
        /// Creates a Text that fills its anchor box exactly, since the offsets are zeroed;
        /// "BWF_Label_" plus the suffix names the object.
        /// </summary>
        static Text MakeLabel(RectTransform parent, Vector2 anchorMin, Vector2 anchorMax, TextAnchor align,
            int size, Color color, string text, string suffix)
        {
            var go = new GameObject("BWF_Label_" + suffix, typeof(RectTransform), typeof(Text));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var t = go.GetComponent<Text>();
            t.alignment = align;
            t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf") ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = size;
            t.color = color;
            t.text = text;
            return t;
        }

        /// <summary>
        /// Centered white label filling its parent, using the suffix as both the name and the shown
        /// text.
        /// </summary>
        static void MakeLabelChild(RectTransform parent, string suffix, int fontSize)
        {
            MakeLabel(parent, Vector2.zero, Vector2.one, TextAnchor.MiddleCenter,
                fontSize, Color.white, suffix, suffix);
        }
    }
}
