using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace AudioReceiverServer {
	/// <summary>
	/// Installs the discovery, NFS and HTTP services.
	/// </summary>
	[RunInstallerAttribute(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		/// <summary>
		/// Service process installer/runner
		/// </summary>
		private System.ServiceProcess.ServiceProcessInstaller processInstaller;

		/// <summary>
		/// Service installers/runners
		/// </summary>
		private System.ServiceProcess.ServiceInstaller discoveryServiceInstaller;
		/// <summary>
		/// The NFS and HTTP services depend on the discovery service, so the service controller
		/// starts it before them. The NFS ServiceName must match the one NfsService sets.
		/// </summary>
		private System.ServiceProcess.ServiceInstaller nfsServiceInstaller;
		private System.ServiceProcess.ServiceInstaller httpServiceInstaller;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public ProjectInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing && components != null) {
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.processInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.discoveryServiceInstaller = new System.ServiceProcess.ServiceInstaller();
			this.nfsServiceInstaller = new System.ServiceProcess.ServiceInstaller();
			this.httpServiceInstaller = new System.ServiceProcess.ServiceInstaller();
			// 
			// processInstaller
			// 
			this.processInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.processInstaller.Password = null;
			this.processInstaller.Username = null;
			// 
			// discoveryServiceInstaller
			// 
			this.discoveryServiceInstaller.DisplayName = "Audio Receiver Service Discovery";
			this.discoveryServiceInstaller.ServiceName = "AudioReceiverDiscovery";
			this.discoveryServiceInstaller.StartType = ServiceStartMode.Automatic;
			// 
			// nfsServiceInstaller
			// 
			this.nfsServiceInstaller.DisplayName = "Audio Receiver NFS Service";
			this.nfsServiceInstaller.ServiceName = "AudioReceiverNfs";
			this.nfsServiceInstaller.ServicesDependedOn = new string[] { "AudioReceiverDiscovery" };
			this.nfsServiceInstaller.StartType = ServiceStartMode.Automatic;
			// 
			// httpServiceInstaller
			// 
			this.httpServiceInstaller.DisplayName = "Audio Receiver HTTP Service";
			this.httpServiceInstaller.ServiceName = "AudioReceiverHttp";
			this.httpServiceInstaller.ServicesDependedOn = new string[] { "AudioReceiverDiscovery" };
			this.httpServiceInstaller.StartType = ServiceStartMode.Automatic;
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] { this.processInstaller, this.discoveryServiceInstaller, this.nfsServiceInstaller, this.httpServiceInstaller });
		}
		#endregion
	}
}
