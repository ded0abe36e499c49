/*
 * Wraps the bytes of a file handle without copying them. ToString prints two lowercase hex digits
 * per byte, so {0x0a, 0xff} gives "0aff".
 */
using System;

namespace AudioReceiverServer
{
	public class FileHandle
	{
		public static int SIZE = 32;

		private byte[] fhandle;		

		public FileHandle(byte[] bytes)
		{
			fhandle = bytes;
		}

		public byte[] GetBytes()
		{
			return fhandle;
		}

		public override string ToString()
		{
			string s = "";
			foreach ( byte b in fhandle )
			{
				s += String.Format("{0:x2}", b);
			}
			return s;
		}
	}
}
