/*
 * Calls Program.Main in-process with console output captured, then checks exit codes and printed
 * lines. The setup has a Cyvira serial, "Reader A" holding a card, and "Reader B" without one.
 */
using System;
using System.IO;
using CyroRel;
using Xunit;

namespace Tests
{
    [Collection("Stand-in")]
    public class ProgramTests
    {
        /// <summary>
        /// Restoring Console.Out and filling output in the finally block means both happen even if
        /// Main throws, so later tests write to the real console.
        /// </summary>
        private static int Run(out string output, params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
                output = writer.ToString();
            }
        }

        [Fact]
        public void RunsScriptAgainstCardAfterChoosingAntenna()
        {
            StandIn.Settings(".cyvira", "1.2\nCY0000000001\n", "Reader A", "3B00 BACK", "Reader B", "");
            string script = Path.Combine(Directory.CreateTempSubdirectory().FullName, "script.apdu");
            File.WriteAllText(script, "# select\n00A4040002A0A1\nA0A19000\n00B0000004\nXXXX\n");

            Assert.Equal(0, Run(out string output, script));
            Assert.Contains("Antenna: BACK", output);
            Assert.Contains("Script: script", output);
            Assert.Contains("Response: A0A19000 (expected A0A19000)", output);
            // The pattern "XXXX" is printed as it stands, and a mismatched response still gives
            // exit code 0.
            Assert.Contains("Response: 9000 (expected XXXX)", output);

            Assert.Equal(1, Run(out output, script, "Reader B"));
            // Reader B has no card, so Connect throws, and Main prints the SCardException message
            // and returns 1.
            Assert.Contains("no Smart Card", output);
            Assert.Equal(1, Run(out output));
            Assert.StartsWith("Usage:", output);
        }
    }
}
