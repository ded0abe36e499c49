/*
 * Carries the listening socket into an accept callback so the callback can end that accept.
 */
using System.Net.Sockets;

namespace AudioReceiverServer
{
	internal struct AcceptStateObject
	{
		private Socket socket;

		public AcceptStateObject(Socket socket)
		{
			this.socket = socket;
		}

		public Socket Socket
		{
			get
			{
				return socket;
			}
		}
	}
}
