using System.IO;
using System.Linq;
using HarmonyLib;
using Example;
using UnityEngine;
using Xunit;

namespace BoplWithFriends.Tests;

public class LoadTests : PluginTest
{
    [Fact]
    public void Job1_LoadBindsConfigPatchesEveryClassRaisesCapsAndLogs()
    {
        var patchClasses = typeof(Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false)).ToList();
        Assert.All(patchClasses, t => Assert.Contains($"patched class {t.Name}\n", BootLog));
        Assert.DoesNotContain("FAILED", BootLog);
        Assert.Contains("driver created", BootLog);
        Assert.Contains("com.garnemex.boplwithfriends 0.3.1 loaded (MaxPlayers=8)", BootLog);
        Assert.Equal(8, Constants.MAX_PLAYERS);
        Assert.True(AchievementHandler.killsThisFrame.Length >= 8);

        Bwf.MaxPlayersConfig.Value = 6;
        Assert.Contains("MaxPlayers = 6", File.ReadAllText(Program.ConfigPath));
        var again = Logged(() => new GameObject("BepInEx_Manager").AddComponent<Plugin>());
        Assert.Contains("loaded (MaxPlayers=6)", again);
    }
}
