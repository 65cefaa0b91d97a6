/*
 * Parses the command-line options, starts a host or client World with the given seed and port,
 * generates the interior, then drives the simulation in real time. A background thread pushes each
 * line of standard input into a blocking queue. The main loop either runs one typed line through
 * Commands or, when no line arrives within one frame's time, steps one frame. Commands maps each
 * command word and its argument count to an action on the world, the round managers or the
 * plug-in's API, and writes a reply. Quit or the end of input stops the loop and shuts down
 * Netcode.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LeMatrix.Example
{
    /// <summary>
    /// The start: plays the game and BepInEx around the plug-in, runs frames in real time and
    /// reads one command a line from standard input.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// One frame in seconds. It is both the delta given to Frames.Step and the queue's wait
        /// timeout, so an idle program runs about 50 frames a second.
        /// </summary>
        public const float FrameSeconds = 0.02f;
        public const string Usage = "commands: land | time F | wait S | tiles | goto P T | out P | item T | enemy T | trigger N | trigger-for N P | available | status | survey | restore | restore-now | state | show-rooms on|off | day-info on|off | screen | teleport P | ship-teleport | inverse-teleport | leave | end | quit";

        public static int Main(string[] args)
        {
            int seed = 1234, port = 7777;
            bool client = false;
            // Each of --seed and --port consumes the next argument through ++i, so the loop skips
            // it. An unknown word, or either option without a following integer, prints the usage
            // and exits with code 2.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--client") client = true;
                else if (args[i] == "--seed" && i + 1 < args.Length && int.TryParse(args[++i], out int s)) seed = s;
                else if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[++i], out int p)) port = p;
                else { Console.WriteLine("usage: dotnet run --project example [-- [--client] [--seed N] [--port N]]"); return 2; }
            }
            World world;
            // A socket failure while starting Netcode ends the program with exit code 1 before any
            // interior is built.
            try { world = World.Start(seed, client, port); }
            catch (System.Net.Sockets.SocketException e)
            {
                Console.WriteLine((client ? "No host to join" : "Can't listen") + " on port " + port + " of this machine: " + e.Message);
                return 1;
            }
            // Generate must come after Start, because it reads the seed stored on the round and
            // fills the RoundManager that Start created.
            world.Generate();
            Console.WriteLine((client ? "Client" : "Host") + " ready: interior of " + world.Dungeon.AllTiles.Count + " rooms from seed " + seed + ". " + Usage);

            var lines = new BlockingCollection<string>();
            // The thread is a background thread, so a pending ReadLine does not keep the process
            // alive. When input closes, ReadLine returns null and CompleteAdding runs; IsCompleted
            // then turns true once the queue is drained, which ends the main loop.
            new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            var commands = new Commands(world, Console.Out, true);
            while (!lines.IsCompleted)
            {
                // The wait is up to 20 ms. A command takes that slot instead of a frame, so no
                // frames run while a command executes, except the frames that a command such as
                // wait steps itself.
                if (lines.TryTake(out var line, (int)(FrameSeconds * 1000)))
                {
                    if (!commands.Run(line)) break;
                }
                else Frames.Step(FrameSeconds);
            }
            // Reached both on quit and on end of input.
            world.Net.Shutdown();
            return 0;
        }
    }

    /// <summary>The typed commands: the players' and the other plug-ins' actions.</summary>
    public sealed class Commands
    {
        readonly World _w;
        readonly TextWriter _out;
        readonly bool _realTime;

        /// <summary>
        /// Main passes realTime true. With false, Wait steps frames back to back without sleeping.
        /// </summary>
        public Commands(World w, TextWriter output, bool realTime) { _w = w; _out = output; _realTime = realTime; }

        /// <summary>Runs frames for the given seconds, in real time when the program runs for a person.</summary>
        public void Wait(float seconds)
        {
            // The 1e-4 tolerance absorbs float drift in t. For example, wait 1 steps exactly 50
            // frames rather than 51 when t lands just under 1.0. Zero or negative seconds step no
            // frames.
            for (float t = 0; t < seconds - 1e-4f; t += Program.FrameSeconds)
            {
                Frames.Step(Program.FrameSeconds);
                if (_realTime) Thread.Sleep((int)(Program.FrameSeconds * 1000));
            }
        }

        /// <summary>
        /// Two decimals with the invariant culture, so the output uses '.' whatever the machine's
        /// locale.
        /// </summary>
        static string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>False once the program should end.</summary>
        public bool Run(string line)
        {
            // Repeated spaces give no empty words, and a blank line is ignored.
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return true;
            try
            {
                if (a[0] == "quit") return false;
                if (!Do(a)) _out.WriteLine(Program.Usage);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentOutOfRangeException)
            {
                _out.WriteLine(Program.Usage);
            }
            return true;
        }

        /// <summary>
        /// Parses an index and requires 0 &lt;= v &lt; count. An out-of-range value throws
        /// FormatException so Run reports it like a malformed number; for example, with two players
        /// "goto 2 0" prints the usage.
        /// </summary>
        int Int(string s, int count) { int v = int.Parse(s, CultureInfo.InvariantCulture); if (v < 0 || v >= count) throw new FormatException(); return v; }
        /// <summary>
        /// Accepts only the exact words on and off. Anything else throws, which Run turns into the
        /// usage line.
        /// </summary>
        bool On(string s) => s == "on" ? true : s == "off" ? false : throw new FormatException();

        bool Do(string[] a)
        {
            var sor = _w.Round;
            int players = _w.Players.Length, tiles = _w.Dungeon.AllTiles.Count;
            // The switch key is the word plus the argument count; for example, "goto 1 3" becomes
            // "goto/2". A known word with the wrong number of arguments falls to default and
            // returns false, so Run prints the usage.
            switch (a[0] + "/" + (a.Length - 1))
            {
                case "land/0":
                    // Sets the round flags directly. TimeOfDay's Update only advances the clock
                    // while shipHasLanded is true and shipIsLeaving is false.
                    sor.shipHasLanded = true; sor.inShipPhase = false; sor.shipIsLeaving = false;
                    _out.WriteLine("Landed.");
                    return true;
                case "time/1":
                    // The value is clamped to 0..1 and scaled by totalTime. For example, "time
                    // 0.5" with totalTime 720 sets currentDayTime to 360.
                    float f = Mathf.Clamp01(float.Parse(a[1], CultureInfo.InvariantCulture));
                    _w.Day.currentDayTime = f * _w.Day.totalTime;
                    _w.Day.normalizedTimeOfDay = f;
                    _out.WriteLine("Time of day " + F(f) + ".");
                    return true;
                case "wait/1":
                    // Runs frames, so the reported time only moves while the ship is landed and
                    // not leaving.
                    Wait(float.Parse(a[1], CultureInfo.InvariantCulture));
                    _out.WriteLine("Time of day " + F(_w.Day.normalizedTimeOfDay) + ".");
                    return true;
                case "tiles/0": Tiles(); return true;
                case "goto/2":
                    // Both indexes are checked by Int: the player against Players.Length and the
                    // tile against the interior's tile count.
                    _w.Goto(Int(a[1], players), Int(a[2], tiles));
                    _out.WriteLine("Player " + a[1] + " is in tile " + a[2] + ".");
                    return true;
                case "out/1":
                    _w.Players[Int(a[1], players)].EnterShip(sor);
                    _out.WriteLine("Player " + a[1] + " is back in the ship.");
                    return true;
                case "item/1":
                {
                    // Builds a loose GrabbableObject with a NetworkObject and an Item named Bolt.
                    // It is placed 2 units off the tile's origin and 1.5 up.
                    var go = new GameObject("Item");
                    var item = go.AddComponent<GrabbableObject>();
                    go.AddComponent<NetworkObject>();
                    item.itemProperties = ScriptableObject.CreateInstance<Item>();
                    item.itemProperties.itemName = "Bolt";
                    go.transform.position = _w.Centre(Int(a[1], tiles)) + new Vector3(2, 1.5f, 2);
                    _out.WriteLine("A loose item lies in tile " + a[1] + " at " + go.transform.position + ".");
                    return true;
                }
                case "enemy/1":
                {
                    var go = new GameObject("Enemy");
                    var enemy = go.AddComponent<EnemyAI>();
                    go.AddComponent<NetworkObject>();
                    enemy.agent = go.AddComponent<NavMeshAgent>();
                    go.transform.position = _w.Centre(Int(a[1], tiles)) + new Vector3(-2, 0.5f, 2);
                    _out.WriteLine("A living enemy is in tile " + a[1] + ".");
                    return true;
                }
                // The number is passed through as parsed, with no range check here.
                case "trigger/1": _out.WriteLine("Trigger: " + Api.Trigger(int.Parse(a[1]))); return true;
                case "trigger-for/2":
                    // The second argument is a player index, but TriggerFor receives that player's
                    // playerClientId.
                    _out.WriteLine("TriggerFor: " + Api.TriggerFor(int.Parse(a[1]), _w.Players[Int(a[2], players)].playerClientId));
                    return true;
                case "available/0": _out.WriteLine("Available: " + Api.Available); return true;
                case "status/0": foreach (var l in Api.Status()) _out.WriteLine(l); return true;
                case "survey/0": foreach (var l in Api.Survey()) _out.WriteLine(l); return true;
                case "restore/0": _out.WriteLine("RestoreWhenUnseen: " + Api.RestoreWhenUnseen()); return true;
                case "restore-now/0": _out.WriteLine("RestoreImmediately: " + Api.RestoreImmediately()); return true;
                case "state/0":
                    _out.WriteLine("MatrixState: rolled " + MatrixState.Rolled + ", planned at " + F(MatrixState.PlannedAt) + ", active " + MatrixState.Active
                                   + ", pending " + MatrixState.Pending + ", last " + MatrixState.LastResult);
                    return true;
                case "show-rooms/1": Api.ShowRooms = On(a[1]); _out.WriteLine("ShowRooms " + Api.ShowRooms + "."); return true;
                // Toggles the panel of the PerfWatcher runner that World.Start installed.
                case "day-info/1": PerfWatcher.Runner.I.Day.Open = On(a[1]); _out.WriteLine("Day Info panel " + a[1] + "."); return true;
                case "screen/0":
                    // Only labels with text are listed. The continuation lines of a multi-line
                    // label are indented under it.
                    foreach (var d in Screen.Shown.Where(d => d.Text != null))
                        _out.WriteLine("  [" + Colour(d.Color) + "] " + d.Text.Replace("\n", "\n    "));
                    _out.WriteLine(Screen.Shown.Count(d => d.Text != null) + " labels on screen.");
                    return true;
                case "teleport/1":
                {
                    var p = _w.Players[Int(a[1], players)];
                    // Picks main entrance 0 on the player's current side: a player outside
                    // (isInsideFactory false) gets the outside door, whose isEntranceToBuilding is
                    // true, and the reverse for a player inside.
                    var door = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().First(e => e.entranceId == 0 && e.isEntranceToBuilding != p.isInsideFactory);
                    // The local player goes through TeleportPlayer; any other player goes through
                    // the ClientRpc with the player's index.
                    if (p == sor.localPlayerController) door.TeleportPlayer(); else door.TeleportPlayerClientRpc(Int(a[1], players));
                    // isInsideFactory is read after the move, so the message reports the side the
                    // player ended on.
                    _out.WriteLine("Player " + a[1] + (p.isInsideFactory ? " went inside." : " went outside."));
                    return true;
                }
                case "ship-teleport/0": _w.Teleporter.PressTeleportButtonOnLocalClient(); _out.WriteLine("Teleporter pressed."); return true;
                case "inverse-teleport/0": _w.InverseTeleporter.PressTeleportButtonOnLocalClient(); _out.WriteLine("Inverse teleporter pressed."); return true;
                case "leave/0": sor.ShipLeave(); _out.WriteLine("The ship is leaving."); return true;
                case "end/0":
                    // ShipHasLeft first puts every living player back in the ship room; only then
                    // are the loose items outside the ship despawned.
                    sor.ShipHasLeft();
                    _w.Manager.DespawnPropsAtEndOfRound();
                    _out.WriteLine("The round is over.");
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// The checks run in order and the first match wins. Examples: (1, 0.2, 0.2) is red, (1,
        /// 0.9, 0.3) is yellow, (0.2, 1, 0.2) is green, (0.5, 0.5, 0.5) is grey, and pure white
        /// falls through every test to white.
        /// </summary>
        static string Colour(Color c) =>
            c.r > 0.9f && c.g < 0.5f ? "red" : c.r > 0.9f && c.g > 0.8f && c.b < 0.5f ? "yellow" : c.g > 0.9f && c.r < 0.5f ? "green"
            : Math.Abs(c.r - c.g) < 0.01f && c.r < 0.9f ? "grey" : "white";

        void Tiles()
        {
            var all = _w.Dungeon.AllTiles;
            for (int i = 0; i < all.Count; i++)
            {
                var t = all[i];
                // The printed index i is the tile index that goto, out, item and enemy take.
                _out.WriteLine("  " + i + " " + t.Prefab.name + (t.gameObject.activeInHierarchy ? " active " : " inactive ") + t.Bounds.center);
            }
            // Lists Tile objects in the scene that are not in AllTiles, with their yaw.
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Tile>().Where(t => !all.Contains(t)))
                _out.WriteLine("  replacement " + t.name + " at " + t.Bounds.center + ", yaw " + F(t.transform.rotation.eulerAngles.y));
            // Lists only the inside doors, ordered by id. The tile index comes from the door's
            // parent; IndexOf gives -1 when that parent is not one of the listed tiles.
            foreach (var e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where(e => !e.isEntranceToBuilding).OrderBy(e => e.entranceId))
                _out.WriteLine("  exit: " + (e.entranceId == 0 ? "main entrance" : "fire exit " + e.entranceId) + " in tile " + all.IndexOf(e.transform.parent.GetComponent<Tile>()));
        }
    }
}
