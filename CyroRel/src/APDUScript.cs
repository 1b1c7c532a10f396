using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

namespace CyroRel
{
	/// <summary>
	/// APDUInstruction class for the parsing of the APDU files
	/// </summary>
	internal class APDUInstruction			
	{
		private string m_comment;
		private string m_cmd;
		private string m_resp;

		public string Comment
		{
			get{ return m_comment; }
		}

		public string Command
		{
			get{ return m_cmd; }
		}

		public string Resp
		{
			get{ return m_resp; }
		}

		public APDUInstruction(string comment, string cmd, string resp)
		{
			m_comment= comment;
			m_cmd= cmd;
			m_resp= resp;
		}
	}

	/// <summary>
	/// APDUScript Class for the loading of the APDU files
	/// </summary>
	internal class APDUScript 
	{
		private string			m_name;
		public ArrayList		listAPDU;

		public APDUScript(string name, ArrayList listAPDU)
		{
			m_name= name;

			if (listAPDU==null)
				throw new ArgumentException ("The ArrayList containing the APDU is incorrect.");

			this.listAPDU= listAPDU;
		}

		public APDUScript(string fileName)
		{
			Regex rx = new Regex("^[0-9a-fA-F]+$");
			Regex rxResp = new Regex("^[0-9a-fA-FxX]+$");
				
			using (StreamReader sr= new StreamReader(fileName))
			{
				ArrayList list= new ArrayList();	
				string line;
				string comment="";
				string cmd="";
				string resp="";

				while (sr.Peek()>= 0)
				{
					line= sr.ReadLine().Trim();

					if(line.Length>0)
					{
						if (line[0]=='#' || line[0]=='*')
							comment+= line + "\r\n";
						else
							if (cmd=="")
							{
								// Drops the trailing "\r\n" of the last comment line, so a
								// two-character or shorter comment keeps its separator.
								if (comment.Length>2)
									comment=comment.Remove(comment.Length-2,2);

								// Every character of the line must be a hex digit, so "ZZ1" is
								// refused.
								if (!rx.IsMatch(line))
									throw new ArgumentException ("The line is not an hexadecimal command");

								cmd= line;
							}
							else
							{
								// A response may also hold x or X characters, and nothing
								// else.
								if (!rxResp.IsMatch(line))
									throw new ArgumentException ("The line is not an hexadecimal response");

									resp= line;

									// A pair is stored only when its response line arrives; a
									// command with no response at end of file is dropped.
									list.Add(new APDUInstruction(comment, cmd, resp));

									comment="";
									cmd="";
									resp="";
							}

					} // if

				} // while

				if (list.Count>0)
				{
					int pos1= fileName.LastIndexOfAny(new char[] {'\\', '/'})+1;
					int pos2= fileName.LastIndexOf('.');
					// The name is the text between the last backslash (or slash) and the last dot:
					// "C:\\s\\test.apdu" gives pos1 3, pos2 7, name "test". A file name with no
					// dot keeps the whole file name.
					if (pos2<pos1)
						pos2= fileName.Length;
					m_name= fileName.Substring(pos1,pos2-pos1);
				}
				else
				{
					throw new ArgumentException ("The file doesn't contain any command.");
				}

				this.listAPDU= list;

			}		
		}


		public override string ToString()
		{
			return m_name;
		}

		public static string toHexaString (byte[] bytes)
		{
			StringBuilder sb= new StringBuilder(bytes.Length*2);

			foreach (byte c in bytes)
			{
				sb.Append(String.Format("{0:X2}",c));
			}

			return sb.ToString();
		}

		public static byte[] toBytes (string str)
		{
			byte[] b;

			try
			{
				b= new byte[str.Length/2];

				for (int i=0; i<b.Length; i++)
				{
					// An odd-length string ignores its last character; a non-hex pair makes
					// Byte.Parse throw FormatException.
					b[i]= Byte.Parse(str.Substring(i*2,2),System.Globalization.NumberStyles.HexNumber);
				}

			}
			catch
			{
				throw;
			}

			return b;
		}


	} // class APDUScript
} // namespace
