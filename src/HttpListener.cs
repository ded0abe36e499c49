/*
 * Accepts HTTP connections on TCP port 12078 at the first address of the configured or local host
 * name. Run listens and loops, starting one asynchronous accept at a time and waiting until it
 * completes or Stop signals the event. HandleConnection ends each accept on a callback thread and
 * queues the client socket to the thread pool. There, HandleClient gives it to an
 * HttpClientHandler, which answers and closes it. Run blocks its thread until Stop is called or an
 * exception ends it.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AudioReceiverServer
{
	public class HttpListener
	{
		private const string daemonName = "httpd";

		private const int HTTP_PORT = 12078;

		private IPEndPoint localEndPoint;

		private ManualResetEvent stopEvent;

		public HttpListener()
		{
			stopEvent = new ManualResetEvent(false);
			localEndPoint = CreateEndPoint(HTTP_PORT);
		}

		/// <summary>
		/// Uses the same lookup as AsyncDaemon: the serverHostName setting or else the machine
		/// name, then the first resolved address. An empty address list throws while the listener
		/// is constructed.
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

		public void Run()
		{
			Trace.WriteLine(String.Format(
				"{0}: Enter Run", daemonName));
			
			try
			{
				Socket listenSocket = new Socket(
					AddressFamily.InterNetwork,
					SocketType.Stream,
					ProtocolType.Tcp);
				listenSocket.Bind(localEndPoint);
				Trace.WriteLine(String.Format(
					"{0}: Bind to {1}", daemonName,
					localEndPoint.ToString()));
				listenSocket.Listen(Int32.MaxValue);

				while (true)
				{
					IAsyncResult asyncResult =
						listenSocket.BeginAccept(
						new AsyncCallback(HandleConnection),
						new AcceptStateObject(listenSocket)
						);
					Trace.WriteLine(String.Format(
						"{0}: Waiting...", daemonName));

					WaitHandle[] waitHandles = { asyncResult.AsyncWaitHandle, stopEvent };
					// Index 0 means a connection was accepted, and the loop starts the next
					// accept. Index 1 means Stop was called.
					int index = WaitHandle.WaitAny(waitHandles);
					if (index == 1)
					{
						break;
					}
				}

				listenSocket.Close();
			}
			catch (Exception e)
			{
				Trace.WriteLine(String.Format(
					"{0}: Run: caught exception", daemonName));
				Trace.WriteLine(String.Format(
					"{0}", e.Message));
				Trace.WriteLine(String.Format(
					"{0}", e.StackTrace));
			}
			
			Trace.WriteLine(String.Format(
				"{0}: Leave Run", daemonName));
		}

		private void HandleConnection(IAsyncResult asyncResult)
		{
			Trace.WriteLine(String.Format(
				"{0}: HandleConnection", daemonName));
			
			try
			{
				AcceptStateObject state =
					(AcceptStateObject) asyncResult.AsyncState; 
				Socket listenSocket = state.Socket; 

				Socket clientSocket = listenSocket.EndAccept(asyncResult);

				IPEndPoint remoteIpEndPoint =
					(IPEndPoint) clientSocket.RemoteEndPoint;
				Trace.WriteLine(String.Format(
					"{0}: Accepted connection from {1}",
					daemonName, remoteIpEndPoint.ToString()));

				// Queuing the client to the thread pool lets the accept callback return at once,
				// so a slow client does not hold it.
				ThreadPool.QueueUserWorkItem(new
					WaitCallback(HandleClient), clientSocket);
			}
			catch (Exception e)
			{
				Trace.WriteLine(String.Format(
					"{0}: HandleConnection: caught exception",
					daemonName));
				Trace.WriteLine(String.Format(
					"{0}", e.Message));
				Trace.WriteLine(String.Format(
					"{0}", e.StackTrace));
			}
		}

		private void HandleClient(Object state)
		{
			Socket clientSocket = (Socket) state;
			HttpClientHandler clientHandler =
				new HttpClientHandler(clientSocket);
			clientHandler.Run();
		}

		public void Stop()
		{
			stopEvent.Set();
		}

		public IPEndPoint GetEndPoint()
		{
			return localEndPoint;
		}
	}		
}
