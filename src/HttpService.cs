/*
 * Windows service that hosts the built-in HTTP listener. OnStart runs the listener on its own
 * thread and registers its endpoint with the discovery service under HTTP_GUID. OnStop stops the
 * listener, waits for its thread and unregisters the same endpoint.
 */
using System.Diagnostics;
using System.Net;
using System.ServiceProcess;
using System.Threading;

namespace AudioReceiverServer
{
	public class HttpService : System.ServiceProcess.ServiceBase
	{
		public const string HTTP_GUID = "1D274DB0-F053-11d3-BF72-0050DA689B2F";

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private ServiceDiscoveryService discoveryService;

		private HttpListener httpListener;
		private Thread httpListenerThread;

		public HttpService(ServiceDiscoveryService discoveryService)
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			this.discoveryService = discoveryService;
		}

		private void InitializeComponent()
		{
			// 
			// HttpService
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
			Trace.WriteLine("HttpService.OnStart");

			// The endpoint is resolved in the listener's constructor, so it can be registered
			// right after the thread starts.
			httpListener = new HttpListener();
			httpListenerThread = new Thread(new ThreadStart(httpListener.Run));
			httpListenerThread.Start();

			IPEndPoint serverEndPoint = httpListener.GetEndPoint();

			discoveryService.RegisterService(HTTP_GUID, serverEndPoint);
		}

		protected override void OnStop()
		{
			Trace.WriteLine("HttpService.OnStop");

			httpListener.Stop();
			// Join waits for Run to return before the endpoint is unregistered.
			httpListenerThread.Join();

			IPEndPoint serverEndPoint = httpListener.GetEndPoint();
			discoveryService.UnregisterService(HTTP_GUID, serverEndPoint);
		}
	}
}
