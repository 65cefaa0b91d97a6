/*
 * Tests the plugin's setup and its component filter. The first test loads a config holding old
 * default values and checks three things: they are replaced, every static config entry is written
 * to the file under its section, and StartOfRound.ShipLeave carries a Harmony patch; it then
 * checks that level generation builds the dungeon view. The second checks which components
 * Components.Check gives a reason for: network components, modded ones until listed in
 * AllowedComponents, but not the game's own.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LeMatrix.Tests
{
    /// <summary>
    /// A component from the test assembly, which no allow list names until the test adds it.
    /// </summary>
    public class ModdedThing : MonoBehaviour { }

    public class PluginTests
    {
        [Fact]
        public void LoadBindsConfigMigratesOldDefaultsHooksAndStartsTheRunner()
        {
            var w = Game.Start("[Rooms]\nExitWeights = 0, 8, 5, 3, 2, 1, 1\nMaxRooms = 9\n[Interiors]\nAllowedComponents = JLL.Components.JModConfigGrabber\n");
            Assert.Equal(Plugin.NewExitWeights, Plugin.ExitWeights.Value);
            Assert.Equal(Plugin.DefaultAllowedComponents, Plugin.AllowedComponents.Value);
            // A MaxRooms of 9 in the file comes back as 5.
            Assert.Equal(5, Plugin.MaxRooms.Value);
            string file = File.ReadAllText(Game.ConfigPath);
            var entries = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Select(f => f.GetValue(null)).OfType<ConfigEntryBase>().ToList();
            // The 42 static non-public ConfigEntryBase fields must each appear in the file as
            // "[Section]" and as "Key = " at the start of a line.
            Assert.Equal(42, entries.Count);
            foreach (var e in entries) Assert.Contains("[" + e.Section + "]", file);
            foreach (var e in entries) Assert.Contains("\n" + e.Key + " = ", file);
            Assert.Contains("ExitWeights = " + Plugin.NewExitWeights, file);
            Assert.Contains("ExitWeights was the old default", Game.Log);
            Assert.NotNull(Director.Runner);
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(StartOfRound), "ShipLeave")));

            w.Generate();   // the game's RoundManager.FinishGeneratingLevel
            Assert.NotNull(Director.View);
            Assert.Equal(20, Director.View.Tiles.Count);
            Assert.Contains("Day 1234 on Facility (flow Level1Flow, 20 tiles", Game.Log);
        }

        [Fact]
        public void ComponentsRefuseNetworkAndUnlistedModdedComponents()
        {
            Game.Start();
            var net = new GameObject("Net");
            net.AddComponent<NetworkObject>();
            Assert.Equal("network component NetworkObject", Components.Check(net, true));

            var modded = new GameObject("Modded");
            modded.AddComponent<ModdedThing>();
            Assert.Equal("component LeMatrix.Tests.ModdedThing (LeMatrix.Tests)", Components.Check(modded, false));
            // Listing it clears the cached verdict.
            Plugin.AllowedComponents.Value = "LeMatrix.Tests.ModdedThing";
            Assert.Null(Components.Check(modded, false));
            var own = new GameObject("Own");
            own.AddComponent<Light>();
            // Light is a Unity component and passes without being listed.
            Assert.Null(Components.Check(own, false));
        }
    }
}
