/*
 * Checks how APDUScript parses script files written into a fresh temporary folder, builds a script
 * from a ready list, and converts between hex and bytes.
 */
using System;
using System.Collections;
using System.IO;
using CyroRel;
using Xunit;

namespace Tests
{
    public class APDUScriptTests
    {
        private static string WriteScript(string name, string text)
        {
            // A new subdirectory per call keeps scripts with the same name from overwriting each
            // other across tests.
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void LoadsCommentsCommandsAndResponses()
        {
            // In this text, the '#' and '*' lines join into one Comment with CRLF. The command is
            // trimmed of surrounding spaces. The blank line ends the first instruction, so the
            // second one has an empty Comment. The script name is the file name without ".apdu".
            // An expected response may hold X characters, as in "XX9000".
            APDUScript script = new APDUScript(WriteScript("select.apdu",
                "# first\n* second\n  00A4040000  \n9000\n\n00B0000002\nXX9000\n"));

            Assert.Equal("select", script.ToString());
            Assert.Equal(2, script.listAPDU.Count);
            APDUInstruction first = (APDUInstruction)script.listAPDU[0];
            Assert.Equal("# first\r\n* second", first.Comment);
            Assert.Equal("00A4040000", first.Command);
            Assert.Equal("9000", first.Resp);
            APDUInstruction second = (APDUInstruction)script.listAPDU[1];
            Assert.Equal("", second.Comment);
            Assert.Equal("00B0000002", second.Command);
            Assert.Equal("XX9000", second.Resp);
        }

        [Fact]
        public void RejectsLinesWithoutHexAndFilesWithoutCommand()
        {
            // The failing cases are a non-hex line where a command is due, a non-hex line where a
            // response is due, and a command with no response line after it.
            Assert.Throws<ArgumentException>(() => new APDUScript(WriteScript("a.apdu", "# c\nZZZZ\n9000\n")));
            Assert.Throws<ArgumentException>(() => new APDUScript(WriteScript("b.apdu", "00A4040000\nZZZZ\n")));
            Assert.Throws<ArgumentException>(() => new APDUScript(WriteScript("c.apdu", "# only a comment\n00A4040000\n")));
        }

        [Fact]
        public void BuildsFromListAndRejectsNull()
        {
            ArrayList list = new ArrayList { new APDUInstruction("", "00", "9000") };
            Assert.Equal("mine", new APDUScript("mine", list).ToString());
            Assert.Throws<ArgumentException>(() => new APDUScript("mine", null));
        }

        [Fact]
        public void ConvertsBetweenHexAndBytes()
        {
            // toBytes accepts lowercase hex, while toHexaString always writes uppercase.
            Assert.Equal(new byte[] { 0x00, 0xA4, 0xff }, APDUScript.toBytes("00A4ff"));
            Assert.Equal("00A4FF", APDUScript.toHexaString(new byte[] { 0x00, 0xA4, 0xff }));
            // A bad hex digit raises FormatException here, unlike the ArgumentException the
            // constructor raises for a bad line.
            Assert.Throws<FormatException>(() => APDUScript.toBytes("0G"));
        }
    }
}
