using System;
using System.Net;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;
using System.ServiceProcess;

namespace AudioReceiverServer {
	/// <summary>
	/// Windows service that runs the portmapper, mount and NFS daemons over the receiver archive.
	/// </summary>
	public class NfsService : ServiceBase {
		/// <summary>
		/// Both identifiers are advertised with the same endpoint, the portmapper's.
		/// </summary>
		private const string NFS_GUID1 = "1D274DB1-F053-11d3-BF72-0050DA689B2F";
		private const string NFS_GUID2 = "1D274DB1-F053-11d3-BF72-0050DA689B30";
		
		ServiceDiscoveryService discoveryService;
		TarFile tarFile;
		PortMapper portMapper;
		MountDaemon mountDaemon;
		NfsDaemon nfsDaemon;
		Thread portMapperThread;
		Thread mountDaemonThread;
		Thread nfsDaemonThread;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Instantiate a NfsService.
		/// </summary>
		public NfsService(ServiceDiscoveryService discoveryService) {
			this.discoveryService = discoveryService;
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.ServiceName = "AudioReceiverNfs";
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Set things in motion so your service can do its work.
		/// </summary>
		protected override void OnStart(string[] args) {
			Trace.WriteLine("NfsService.OnStart");
			try {
				// Only a missing setting falls back to the default path. An empty value is passed
				// to TarFile as it is.
				string archivePath = ConfigurationSettings.AppSettings["receiverArchive"];
				if (archivePath == null)
					archivePath = @"C:\Program Files\Audio Receiver\receiver.arf";
				tarFile = new TarFile(archivePath);
				portMapper = new PortMapper();
				// The daemons register their ports with portMapper in their constructors. So
				// portMapper must exist first, and its table is complete before any thread runs.
				mountDaemon = new MountDaemon(portMapper, tarFile);
				nfsDaemon = new NfsDaemon(portMapper, tarFile);
				Trace.WriteLine("Starting portmapper");
				// Each daemon's Run gets its own thread so the three listeners run side by side.
				portMapperThread = new Thread(new ThreadStart(portMapper.Run));
				portMapperThread.Start();
				Trace.WriteLine("Starting mountd");
				mountDaemonThread = new Thread(new ThreadStart(mountDaemon.Run));
				mountDaemonThread.Start();
				Trace.WriteLine("Starting nfsd");
				nfsDaemonThread = new Thread(new ThreadStart(nfsDaemon.Run));
				nfsDaemonThread.Start();
				// The endpoint is advertised only after all three daemons have started.
				IPEndPoint endPoint =	portMapper.GetEndPoint();
				discoveryService.RegisterService(NFS_GUID1, endPoint);
				discoveryService.RegisterService(NFS_GUID2, endPoint);
			} catch (Exception e) {
				Trace.WriteLine(String.Format("Exception in NfsService.OnStart: {0}", e.Message));
				throw;	// the service didn't start
			}
		}
 
		/// <summary>
		/// Stop this service.
		/// </summary>
		protected override void OnStop() {
			Trace.WriteLine("NfsService.OnStop");
			// This relies on every field set by a completed OnStart. Discovery entries are removed
			// first. All daemons are told to stop before any join, so they wind down together. The
			// archive closes last, once no daemon thread can read it.
			IPEndPoint endPoint = portMapper.GetEndPoint();
			discoveryService.UnregisterService(NFS_GUID1, endPoint);
			discoveryService.UnregisterService(NFS_GUID2, endPoint);
			portMapper.Stop();
			mountDaemon.Stop();
			nfsDaemon.Stop();
			portMapperThread.Join();
			mountDaemonThread.Join();
			nfsDaemonThread.Join();
			tarFile.Close();
		}
	}
}
