/*
 * Advertises an HTTP server that runs elsewhere rather than hosting one. The constructor turns a
 * "host" or "host:port" string into an endpoint. Starting or stopping the service registers or
 * unregisters that endpoint with the shared discovery service under the HTTP service id. It uses
 * the same service name as the built-in HTTP service, and Main adds only one of the two.
 */
using System;
using System.ServiceProcess;
using System.Net;

namespace AudioReceiverServer
{
	public class AlternateHttpService : System.ServiceProcess.ServiceBase
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private ServiceDiscoveryService discoveryService;

		private IPEndPoint serverEndPoint;

		public AlternateHttpService(ServiceDiscoveryService discoveryService,
			string alternateAddress)
		{
			System.Diagnostics.Trace.WriteLine(String.Format(
				"Using alternateAddress: {0}", alternateAddress));

			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			this.discoveryService = discoveryService;

			// Splits at the first colon. "media:8080" gives host "media" and port 8080, while
			// "media" keeps port 80. A non-numeric or empty port, as in "media:", makes int.Parse
			// throw.
			string serverHostName = alternateAddress;
			int portNumber = 80;
			int pos = alternateAddress.IndexOf(':');
			System.Diagnostics.Trace.WriteLine(String.Format("pos = {0}", pos));
			if (pos != -1)
			{
				serverHostName = alternateAddress.Substring(0, pos);
				portNumber = int.Parse(alternateAddress.Substring(pos + 1));
			}

			System.Diagnostics.Trace.WriteLine(String.Format(
				"serverHostName = {0}, portNumber = {1}",
				serverHostName, portNumber));

			IPHostEntry host = Dns.Resolve(serverHostName);
			IPAddress localAddress = host.AddressList[0];
			serverEndPoint = new IPEndPoint(
				localAddress, portNumber);
			System.Diagnostics.Trace.WriteLine(String.Format(
				"Using alternateHttpServer: {0}",
				serverEndPoint.ToString()));
		}

		private void InitializeComponent()
		{
			// 
			// AlternateHttpService
			// 
			this.ServiceName = "AudioReceiverHttp";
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
			discoveryService.RegisterService(HttpService.HTTP_GUID, serverEndPoint);
		}

		protected override void OnStop()
		{
			discoveryService.UnregisterService(HttpService.HTTP_GUID, serverEndPoint);
		}
	}
}
