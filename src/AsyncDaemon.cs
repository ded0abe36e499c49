/*
 * Base for UDP servers, where a derived class supplies HandlePacket. Run binds a datagram socket
 * and loops, starting one asynchronous receive at a time. It waits until that receive completes or
 * Stop signals the shared event. Each completed receive invokes Handler on a callback thread,
 * which ends the receive and passes the buffer, byte count, socket and sender to HandlePacket. Run
 * blocks its calling thread until Stop is called or an exception ends the loop.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AudioReceiverServer
{
	public abstract class AsyncDaemon
	{
		protected string daemonName;
		private IPEndPoint localEndPoint;
		/// <summary>
		/// Manual-reset, so once Stop sets it, it stays set, and any later wait on it in Run
		/// returns at once.
		/// </summary>
		private ManualResetEvent stopEvent;

		public abstract void HandlePacket(byte[] packet, int bytes, 
			Socket udpSocket, IPEndPoint remoteEndPoint);

		public AsyncDaemon(string daemonName, int portNumber)
		{
			this.daemonName = daemonName;
			localEndPoint = CreateEndPoint(portNumber);
			stopEvent = new ManualResetEvent(false);
		}

		/// <summary>
		/// Uses the serverHostName app setting or, if that is absent, the machine name, and takes
		/// the first address it resolves to. An empty address list throws here, during
		/// construction.
		/// </summary>
		private IPEndPoint CreateEndPoint(int portNumber)
		{
			string serverHostName =
				ConfigurationSettings.AppSettings["serverHostName"];
			if (serverHostName == null)
				serverHostName = Dns.GetHostName();
			Trace.WriteLine(String.Format(
				"serverHostName: {0}", serverHostName));
			IPHostEntry host = Dns.Resolve(serverHostName); 
			foreach (IPAddress address in host.AddressList)
			{
				Trace.WriteLine(address.ToString());
			}
			IPAddress localAddress = host.AddressList[0];
			return new IPEndPoint(localAddress, portNumber);
		}

		public IPEndPoint GetEndPoint()
		{
			return localEndPoint;
		}

		public void Run()
		{
			Trace.WriteLine(String.Format(
				"{0}: Enter AsyncDaemon.Run", daemonName));

			Socket socket = new Socket(AddressFamily.InterNetwork,
				SocketType.Dgram, ProtocolType.Udp);
			try
			{
				Trace.WriteLine(String.Format("{0}: AsyncDaemon: " +
					"Bind to {1}", daemonName, localEndPoint.ToString()));
				socket.Bind(localEndPoint);

				while (true)
				{
					EndPoint remoteEndPoint =
						new IPEndPoint(IPAddress.Any, 0);
					// A fresh state and buffer for each receive means a Handler still reading one
					// packet cannot have it overwritten by the next receive.
					AsyncStateObject state =
						new AsyncStateObject(socket);
					IAsyncResult asyncResult =
						socket.BeginReceiveFrom(state.Buffer,
						0, state.BufferLength,
						SocketFlags.None, ref remoteEndPoint,
						new AsyncCallback(Handler), state);
					Trace.WriteLine(String.Format(
						"{0}: Waiting...", daemonName));

					WaitHandle[] waitHandles = { asyncResult.AsyncWaitHandle, stopEvent };
					// Index 0 means the receive finished, and the loop starts another. Index 1
					// means Stop was called.
					int index = WaitHandle.WaitAny(waitHandles);
					if (index == 1)
					{
						break;
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(String.Format(
					"{0}: AsyncDaemon.Run: caught exception", daemonName));
				Trace.WriteLine(String.Format(
					"{0}", e.Message));
				Trace.WriteLine(String.Format(
					"{0}", e.StackTrace));
			}
			finally
			{
				socket.Close();
			}

			Trace.WriteLine(String.Format(
				"{0}: Leave AsyncDaemon.Run", daemonName));
		}

		public void Stop()
		{
			Trace.WriteLine(String.Format(
				"{0}: AsyncDaemon.Stop", daemonName));
			stopEvent.Set();
		}

		private void Handler(IAsyncResult asyncResult)
		{
			Trace.WriteLine(String.Format(
				"{0}: AsyncDaemon.Handler", daemonName));
			try
			{
				// Retrieve state object.
				AsyncStateObject state =
					(AsyncStateObject) asyncResult.AsyncState; 

				// Retrieve the socket.
				Socket socket = state.Socket; 
	
				// Retrieve the packet data.
				EndPoint endPoint =
					new IPEndPoint(IPAddress.Any, 0);
				int bytes =
					socket.EndReceiveFrom(asyncResult, ref endPoint);

				HandlePacket(state.Buffer, bytes, socket,
					(IPEndPoint) endPoint);
			}
			catch (Exception e)
			{
				Trace.WriteLine(String.Format(
					"{0}: AsyncDaemon.Handler: caught exception", daemonName));
				Trace.WriteLine(String.Format(
					"{0}", e.Message));
				Trace.WriteLine(String.Format(
					"{0}", e.StackTrace));
			}
		}
	}
}
