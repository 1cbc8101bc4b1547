/*
 * Runs the mod's per-frame work from a postfix on SteamManager.Update. Each frame it writes
 * startup heartbeat logs, detects scene changes, runs the test-mode update and repeats the lobby
 * version check every two seconds while the user owns the lobby. Scene changes arrive both from
 * SceneManager.sceneLoaded, subscribed once in Create, and from comparing the active scene's
 * handle each frame. Either route re-runs the plugin's cap, palette and version setup. Create
 * records the starting scene, and OnFrame compares later scenes against it.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplWithFriends;

// The plugin is driven from the game's own SteamManager.Update postfix.
public static class BwfDriver
{
    private static int frames;
    private static int heartbeatsLogged;
    /// <summary>
    /// Starts at 0, so the first frame logs at once. The three heartbeats land about 0, 5 and 10
    /// seconds after the first frame.
    /// </summary>
    private static float nextHeartbeat;
    private static Scene lastScene;
    /// <summary>
    /// Stops a second Create call from subscribing the handler twice.
    /// </summary>
    private static bool sceneHandlerSubscribed;
    private const string VersionKey = "bwf_version";
    private static float nextVersionPublish;

    public static void Create()
    {
        if (!sceneHandlerSubscribed)
        {
            SceneManager.sceneLoaded += OnSceneLoadedStatic;
            sceneHandlerSubscribed = true;
        }
        lastScene = SceneManager.GetActiveScene();
        Bwf.Info("driver created (Harmony-driven)");
    }

    // Runs in SteamManager.Update's postfix.
    public static void OnFrame()
    {
        frames++;
        // startup heartbeat: three lines, five seconds apart, show that the driver is alive.
        if (Time.realtimeSinceStartup >= nextHeartbeat && heartbeatsLogged < 3)
        {
            nextHeartbeat = Time.realtimeSinceStartup + 5f;
            heartbeatsLogged++;
            Bwf.Info($"heartbeat: Update postfix running (frames={frames}, inMenus={GameSession.inMenus})");
        }
        Scene cur = SceneManager.GetActiveScene();
        // OnSceneLoadedStatic does not update lastScene, so a load seen by the event is seen here
        // again and OnSceneChanged runs a second time.
        if (cur.handle != lastScene.handle)
        {
            lastScene = cur;
            OnSceneChanged(cur);
        }
        TestMode.OnUpdate();
        // The timer runs on real time, so pausing or time scaling does not delay it. Only the
        // lobby owner repeats the check here; members check only on scene changes.
        if (Time.realtimeSinceStartup >= nextVersionPublish)
        {
            nextVersionPublish = Time.realtimeSinceStartup + 2f;
            SteamManager sm = SteamManager.instance;
            if (sm != null && sm.currentLobby.Id.Value != 0UL && sm.currentLobby.IsOwnedBy(Steamworks.SteamClient.SteamId))
                CheckLobbyModVersion();
        }
    }

    private static void OnSceneLoadedStatic(Scene scene, LoadSceneMode mode) => OnSceneChanged(scene);

    private static void OnSceneChanged(Scene scene)
    {
        Bwf.Info($"scene loaded: {scene.name} (build index {scene.buildIndex})");
        Plugin.RaiseCaps();
        Plugin.EnsurePalettes();
        Plugin.LogPalettes();
        CheckLobbyModVersion();
    }

    // The lobby owner publishes its mod version; other members are warned when theirs differs.
    private static void CheckLobbyModVersion()
    {
        try
        {
            SteamManager sm = SteamManager.instance;
            if (sm == null || sm.currentLobby.Id.Value == 0UL) return;
            if (sm.currentLobby.IsOwnedBy(Steamworks.SteamClient.SteamId))
            {
                if (sm.currentLobby.GetData(VersionKey) != "0.3.1")
                    sm.currentLobby.SetData(VersionKey, "0.3.1");
                return;
            }
            string hostVersion = sm.currentLobby.GetData(VersionKey);
            if (string.IsNullOrEmpty(hostVersion) || hostVersion == "0.3.1") return;
            string message = "BoplWithFriends version mismatch: host has " + hostVersion + ", you have 0.3.1. Everyone needs the same version.";
            Bwf.Warn(message);
            TestMode.Toast(message, 15f);
        }
        catch (Exception e) { Bwf.Warn("lobby version check failed: " + e.Message); }
    }
}

[HarmonyPatch(typeof(SteamManager), "Update")]
internal static class SteamManager_Update_Driver_Patch
{
    /// <summary>
    /// Runs after every SteamManager.Update, which makes this the mod's per-frame hook.
    /// </summary>
    private static void Postfix() => BwfDriver.OnFrame();
}
