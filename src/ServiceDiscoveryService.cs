using System;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace AudioReceiverServer
{
	/// <summary>
	/// Windows service that answers the Receiver's discovery broadcast with the
	/// endpoints that the other services register under their GUIDs.
	/// </summary>
	public class ServiceDiscoveryService : System.ServiceProcess.ServiceBase
	{
		/// <summary>
		/// The UDP port the Receiver broadcasts its discovery requests to.
		/// </summary>
		private const int DISCOVERY_PORT = 21075;

		/// <summary>
		/// The prefix must match in case. The GUID after it is looked up ignoring case, so
		/// lowercase and uppercase GUIDs find the same entry.
		/// </summary>
		private const string requestPrefix = "upnp:uuid:";

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Maps GUIDs to the endpoints registered under them.
		/// </summary>
		private Hashtable endPoints = Hashtable.Synchronized(
			new Hashtable(StringComparer.OrdinalIgnoreCase));

		private DiscoveryDaemon discoveryDaemon;
		private Thread discoveryDaemonThread;

		public ServiceDiscoveryService()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			// 
			// ServiceDiscoveryService
			// 
			this.ServiceName = "AudioReceiverDiscovery";
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		protected override void OnStart(string[] args)
		{
			Trace.WriteLine("ServiceDiscoveryService.OnStart");

			discoveryDaemon = new DiscoveryDaemon(this);
			discoveryDaemonThread = new Thread(new ThreadStart(discoveryDaemon.Run));
			discoveryDaemonThread.Start();
		}

		protected override void OnStop()
		{
			Trace.WriteLine("ServiceDiscoveryService.OnStop");

			discoveryDaemon.Stop();
			// Join returns once Run leaves, which happens at its first wait after Stop.
			discoveryDaemonThread.Join();
		}

		public void RegisterService(string guid, IPEndPoint endPoint)
		{
			Trace.WriteLine(String.Format(
				"RegisterService({0}, {1})", guid, endPoint));
			// Registering a GUID again replaces the earlier endpoint.
			endPoints[guid] = endPoint;
		}

		public void UnregisterService(string guid, IPEndPoint endPoint)
		{
			Trace.WriteLine(String.Format(
				"UnregisterService({0}, {1})", guid, endPoint));
			// Removal goes by GUID alone. The endpoint argument is only logged, so this removes
			// whatever endpoint is registered under the GUID.
			endPoints.Remove(guid);
		}

		/// <summary>
		/// Answers "upnp:uuid:GUID" with "http://ADDRESS:PORT/descriptor.xml",
		/// the endpoint registered under that GUID.
		/// </summary>
		private class DiscoveryDaemon : AsyncDaemon
		{
			private ServiceDiscoveryService discoveryService;

			public DiscoveryDaemon(ServiceDiscoveryService discoveryService)
				: base("discovery", DISCOVERY_PORT)
			{
				this.discoveryService = discoveryService;
			}

			public override void HandlePacket(byte[] packet, int bytes,
				Socket udpSocket, IPEndPoint remoteEndPoint)
			{
				// Only trailing '\n' and '\0' are trimmed. A request that ends in "\r\n" keeps its
				// '\r' and finds no GUID.
				string request = Encoding.ASCII.GetString(packet, 0, bytes)
					.TrimEnd('\n', '\0');
				Trace.WriteLine(String.Format(
					"{0}: request {1} from {2}", daemonName, request, remoteEndPoint));
				if (!request.StartsWith(requestPrefix))
					return;

				IPEndPoint endPoint = (IPEndPoint) discoveryService.endPoints[
					request.Substring(requestPrefix.Length)];
				// An unknown GUID or another request gets no reply at all, so the sender can only
				// time out.
				if (endPoint == null)
					return;

				byte[] reply = Encoding.ASCII.GetBytes(String.Format(
					"http://{0}/descriptor.xml\n", endPoint));
				udpSocket.SendTo(reply, remoteEndPoint);
			}
		}
	}
}
