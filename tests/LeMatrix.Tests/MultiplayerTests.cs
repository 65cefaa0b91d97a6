/*
 * Runs the example program as a second process in client mode against a host inside the test, then
 * checks the rules that span machines. Clients report their day and tile fingerprint, and a
 * mismatch blocks triggers. A client's player in view holds back a change, clients mirror both the
 * change and its restore, and a client error turns the mod off for the day. Client owns the
 * process, its temporary working folder and a buffer of all it printed; the test drives it with
 * text commands on standard input and polls that buffer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using LeMatrix.Core;
using Xunit;

namespace LeMatrix.Tests
{
    /// <summary>The example started as a client in its own process, joining the test's host.</summary>
    sealed class Client : IDisposable
    {
        readonly Process _p;
        readonly string _dir;
        readonly StringBuilder _out = new StringBuilder();

        public Client(int port, int seed)
        {
            // Each client runs in its own temporary folder, which Dispose deletes again.
            _dir = Directory.CreateTempSubdirectory("lematrix-client").FullName;
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = _dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (var a in new[] { typeof(Example.Program).Assembly.Location, "--client", "--port", port.ToString(), "--seed", seed.ToString() })
                start.ArgumentList.Add(a);
            _p = Process.Start(start);
            // Output lines arrive on another thread, so the buffer is locked both when it is
            // written here and when Output reads it.
            _p.OutputDataReceived += (s, e) => { lock (_out) _out.AppendLine(e.Data); };
            _p.BeginOutputReadLine();
        }

        public string Output { get { lock (_out) return _out.ToString(); } }
        public void Send(string line) { _p.StandardInput.WriteLine(line); _p.StandardInput.Flush(); }

        /// <summary>The client's tile lines after a fresh "tiles".</summary>
        public string Tiles()
        {
            // Only output after this point counts, so an older tile listing cannot end the wait
            // early; "exit: fire exit" marks that the new listing has arrived.
            int from = Output.Length;
            Send("tiles");
            Game.RunUntil(() => Output.Length > from && Output.Substring(from).Contains("exit: fire exit"), 10f, true);
            return Output.Substring(from);
        }

        public void Dispose()
        {
            // Writing "quit" can fail if the process has already closed its input, so that
            // IOException is ignored. The process is killed if it has not exited after 5 s, and
            // the folder is deleted either way.
            try { Send("quit"); } catch (IOException) { }
            if (!_p.WaitForExit(5000)) _p.Kill();
            Directory.Delete(_dir, true);
        }
    }

    public class MultiplayerTests
    {
        [Fact]
        public void ClientsReportMirrorEventsVetoAndCanSwitchTheDayOff()
        {
            var w = Game.Landed("[Rooms]\nModeSealOnly = 0\n");
            using var c = new Client(w.Net.Port, 1234);
            // Wait until the client's own day report carries the host's fingerprint.
            Game.RunUntil(() => Director.Reports.Values.Any(r => r.Hash == Director.Today.Hash), 30f, true);
            ulong id = w.Net.ConnectedClientsIds.Last();
            // The same report with another fingerprint, as from a client with another interior.
            void Report(uint hash)
            {
                // Only the hash differs between the two reports sent below, so the refusal and its
                // lifting hinge on the fingerprint alone.
                var m = Net.Msg(Op.DayReport);
                m.Str("1.0.5"); m.I32(1); m.I32(Director.DayKey); m.I32(20); m.U32(hash); m.Bool(true);
                Director.OnMessage(id, m.ToArray());
            }
            uint good = Director.Today.Hash;
            Report(good + 1);
            Assert.Contains("interior doesn't match the host's", Game.Log);
            Assert.False(Api.Trigger(1));
            // The refusal names the client id, and a matching report afterwards clears it.
            Assert.Equal("Last: Trigger refused: client " + id + "'s interior doesn't match the host's (tile fingerprint)", Api.Status().Last());
            Report(good);
            Assert.True(Api.Trigger(1), Game.Log);
            var rec = Director.Recs[0];
            // The client's own player stands in the room, so it vetoes the change.
            c.Send("goto 1 " + rec.Pick.Tile);
            Game.RunUntil(() => rec.Waiting == "a client can see it", 20f, true);
            // "out 1" moves the client's player away, after which the change commits.
            c.Send("out 1");
            Game.RunUntil(() => rec.IsCommitted, 20f, true);
            // The client lists the changed tile under its original prefab name as inactive.
            string changed = "  " + rec.Pick.Tile + " " + w.Dungeon.AllTiles[rec.Pick.Tile].Prefab.name + " inactive";
            Game.RunUntil(() => c.Tiles().Contains(changed), 10f, true);
            Assert.True(Api.RestoreWhenUnseen());
            Game.RunUntil(() => Director.Recs.Count == 0, 20f, true);
            Game.RunUntil(() => !c.Tiles().Contains(" inactive"), 10f, true);

            Assert.True(Api.Trigger(1));
            Game.RunUntil(() => Director.Recs.Count > 0 && Director.Recs[0].IsCommitted, 20f, true);
            var error = Net.Msg(Op.Error);
            error.I32(Director.Recs[0].Id);
            error.Str("restore incomplete: test");
            Director.OnMessage(w.Net.ConnectedClientsIds.Last(), error.ToArray());
            // A client error on a committed change turns the mod off for the day, and the client's
            // rooms come back.
            Assert.True(Director.Today.Disabled);
            Assert.Contains("LeMatrix is off for the rest of the day: client", Game.Log);
            Game.RunUntil(() => !c.Tiles().Contains(" inactive"), 10f, true);
            // No info line appears in the client's output, since clients drop their log lines.
            Assert.DoesNotContain("[Info", c.Output);
        }
    }
}
