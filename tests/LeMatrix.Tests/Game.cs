using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using LeMatrix.Example;
using UnityEngine;
using Xunit;

// The Director, Harmony and the stand-in scene are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LeMatrix.Tests
{
    /// <summary>A fresh round of the example's game for each test, with its log captured.</summary>
    internal static class Game
    {
        internal static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
        static StringWriter _log = new StringWriter();

        internal static string Log => _log.ToString();

        /// <summary>The game up to the plug-in, with the config file holding the given lines.</summary>
        internal static World Start(string config = "", bool client = false, int port = 0, int seed = 1234)
        {
            Frames.UnloadAll();
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config);
            _log = new StringWriter();
            Console.SetOut(_log);
            return World.Start(seed, client, port);
        }

        /// <summary>Started, generated, landed, with player 0 inside at the given tile.</summary>
        internal static World Landed(string config = "", int inside = 12)
        {
            var w = Start(config);
            w.Generate();
            w.Round.shipHasLanded = true;
            w.Round.inShipPhase = false;
            if (inside >= 0) w.Goto(0, inside);
            Frames.Step(0.02f);
            return w;
        }

        /// <summary>Runs frames until done, at most max seconds, and asserts it came.</summary>
        internal static void RunUntil(Func<bool> done, float max = 30f, bool realTime = false)
        {
            for (float t = 0; t < max && !done(); t += 0.02f)
            {
                Frames.Step(0.02f);
                if (realTime) System.Threading.Thread.Sleep(20);
            }
            Assert.True(done(), "timed out; log:\n" + Log);
        }

        /// <summary>A forced event, run until every room of it is changed.</summary>
        internal static List<Rec> Changed(int rooms = 2)
        {
            Assert.True(Api.Trigger(rooms), Log);
            RunUntil(() => Director.Recs.Count > 0 && Director.Recs.All(r => r.IsCommitted));
            return Director.Recs.ToList();
        }

        internal static bool AllBack(World w) =>
            w.Dungeon.AllTiles.All(t => t.gameObject.activeSelf) && UnityEngine.Object.FindObjectsOfType<DunGen.Tile>().Length == w.Dungeon.AllTiles.Count
            && Blockers(w) == 0;

        /// <summary>Seal blockers anywhere in the dungeon, hidden ones included.</summary>
        internal static int Blockers(World w) => w.Dungeon.GetComponentsInChildren<Transform>(true).Count(t => t.name == "WallBlocker(Clone)");
    }
}
