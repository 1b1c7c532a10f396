/*
 * Runs an APDU script file against a smart card through PC/SC and prints each exchange. It
 * establishes a context and takes the reader from the second argument, or else the first listed
 * reader. When a Cyvira reader serial is listed, it first selects that reader's antenna. Each
 * instruction's hex command is turned into bytes, transmitted, and printed beside its expected
 * response, which is only shown and never compared. The three caught error kinds end with exit
 * code 1, and the finally block releases the context on every path.
 */
using System;
using AldaTo;

namespace CyroRel
{
	/// <summary>
	/// Start of the program: runs an APDU script against the card in a reader
	/// </summary>
	internal class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length<1)
			{
				Console.WriteLine("Usage: CyroRel SCRIPT [READER]");
				return 1;
			}

			SCardManager manager= new SCardManager();
			try
			{
				manager.EstablishContext(SCOPE.User);
				string reader= args.Length>1 ? args[1] : manager.ListReaders()[0];

				// The antenna is chosen only when a Cyvira reader is there.
				string[] serials= CyviraRDRControl.RDR_ListReaders();
				if (serials.Length>0)
				{
					CyviraRDRAntennaSelect antennaSelect= new CyviraRDRAntennaSelect(manager);
					Console.WriteLine("Antenna: " + antennaSelect.select(serials[0], reader));
				}

				APDUScript script= new APDUScript(args[0]);
				Console.WriteLine("Script: " + script);

				SCardConnection conn= manager.CreateConnection(reader);
				conn.Connect(SHARE.Shared, PROTOCOL.T0orT1);
				foreach (APDUInstruction instruction in script.listAPDU)
				{
					Console.WriteLine(instruction.Comment);
					Console.WriteLine("Command:  " + instruction.Command);
					byte[] cmd= APDUScript.toBytes(instruction.Command);
					byte[] resp= conn.Transmit(cmd, (uint)cmd.Length);
					Console.WriteLine("Response: " + APDUScript.toHexaString(resp) + " (expected " + instruction.Resp + ")");
				}
				conn.Disconnect(DISCONNECT.Leave);
			}
			catch (Exception e) when (e is SCardException || e is CyviraRDRException || e is ArgumentException)
			{
				Console.WriteLine(e.Message);
				return 1;
			}
			finally
			{
				manager.ReleaseContext();
			}
			return 0;
		}
	}
}
