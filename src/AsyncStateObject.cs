/*
 * Pairs a socket with its own receive buffer for one asynchronous receive. The 1024-byte buffer
 * caps the datagram size a daemon can take in.
 */
using System;
using System.Net.Sockets;

namespace AudioReceiverServer
{
	internal class AsyncStateObject
	{
		private const int MAX_PACKET_SIZE = 1024;

		private Socket socket;
		private byte[] buffer;

		public AsyncStateObject(Socket socket)
		{
			this.socket = socket;
			this.buffer = new byte[MAX_PACKET_SIZE];
		}

		public Socket Socket
		{
			get
			{
				return socket;
			}
		}

		public byte[] Buffer
		{
			get
			{
				return buffer;
			}
		}

		public int BufferLength
		{
			get
			{
				return buffer.Length;
			}
		}
	}
}
