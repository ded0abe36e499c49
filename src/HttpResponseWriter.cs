/*
 * Writes HTTP responses straight to a stream, with no buffering of its own. Text is ASCII-encoded,
 * so non-ASCII characters become "?". WriteLine ends each line with CRLF, as HTTP header lines
 * require, and Flush passes through to the stream.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace AudioReceiverServer
{
	public class HttpResponseWriter
	{
		private Stream stream;

		public HttpResponseWriter(Stream stream)
		{
			this.stream = stream;
		}

		public void WriteBytes(byte[] buffer, int offset, int count)
		{
			stream.Write(buffer, offset, count);
		}

		public void WriteBytes(byte[] buffer)
		{
			WriteBytes(buffer, 0, buffer.Length);
		}

		public void WriteLine(string line)
		{
			byte[] buffer = Encoding.ASCII.GetBytes(line + "\r\n");
			WriteBytes(buffer);
		}

		public void WriteLine(string format, params object[] args)
		{
			WriteLine(String.Format(format, args));
		}

		public void Write(string s)
		{
			byte[] buffer = Encoding.ASCII.GetBytes(s);
			WriteBytes(buffer);
		}

		public void Flush()
		{
			stream.Flush();
		}
	}
}
