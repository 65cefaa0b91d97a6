using System;
using System.IO;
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
    }
}
