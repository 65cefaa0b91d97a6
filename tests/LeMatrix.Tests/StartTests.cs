/*
 * Drives a generated world through the text command interface, writing to a captured StringWriter.
 * Each scripted line must return true, and the output must show a triggered, changed room. A
 * longer wait must then put every room back, and "quit" is the one command that returns false.
 */
using System.IO;
using LeMatrix.Example;
using Xunit;

namespace LeMatrix.Tests
{
    public class StartTests
    {
        [Fact]
        public void ScriptedCommandsChangeRoomsAndPutThemBack()
        {
            var w = Game.Start();
            w.Generate();
            var output = new StringWriter();
            var commands = new Commands(w, output, false);
            foreach (var line in new[] { "land", "goto 0 12", "trigger 2", "wait 5", "status", "tiles", "bogus" }) Assert.True(commands.Run(line));
            string during = output.ToString();
            Assert.Contains("Trigger: True", during);
            Assert.Contains(": changed, restore allowed in", during);
            Assert.Contains(" inactive (", during);
            Assert.Contains("replacement ", during);
            Assert.Contains(Program.Usage, during);

            // Clearing the buffer lets the later checks see only what the long wait and tile
            // listing print.
            output.GetStringBuilder().Clear();
            commands.Run("wait 40");
            commands.Run("tiles");
            Assert.DoesNotContain(" inactive (", output.ToString());
            Assert.DoesNotContain("replacement ", output.ToString());
            Assert.Contains("Event over: every changed room is back.", Game.Log);
            Assert.False(commands.Run("quit"));
        }
    }
}
