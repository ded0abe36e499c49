// Stand-in for the Windows Service Control Manager, which can't be had here: it runs a
// service exe's Main under Mono and starts every service that Main hands to ServiceBase.Run
// in one process, as the SCM does for services that share a process. Not part of the product.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace ServiceControlManager
{
	/// <summary>
	/// Starts the services of one exe in the order given and stops them in reverse.
	/// </summary>
	public class ServiceControlManager : MarshalByRefObject
	{
		private const BindingFlags instanceFlags = BindingFlags.Instance | BindingFlags.NonPublic;

		private List<ServiceBase> services = new List<ServiceBase>();

		/// <summary>
		/// Usage: ServiceControlManager.exe PATH/Service.exe
		/// </summary>
		static int Main(string[] args)
		{
			string exePath = Path.GetFullPath(args[0]);
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = Path.GetDirectoryName(exePath);
			setup.ConfigurationFile = exePath + ".config";
			AppDomain domain = AppDomain.CreateDomain(Path.GetFileName(exePath), null, setup);
			ServiceControlManager manager = (ServiceControlManager)domain.CreateInstanceFromAndUnwrap(
				typeof(ServiceControlManager).Assembly.Location, typeof(ServiceControlManager).FullName);

			ManualResetEvent stopEvent = new ManualResetEvent(false);
			Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
			{
				e.Cancel = true;
				stopEvent.Set();
			};
			Thread inputThread = new Thread(delegate()
			{
				Console.In.ReadLine();
				stopEvent.Set();
			});
			inputThread.IsBackground = true;

			manager.Start(exePath);
			inputThread.Start();
			stopEvent.WaitOne();
			manager.Stop();
			return 0;
		}

		/// <summary>
		/// Runs the exe's Main in this domain, taking what it hands to ServiceBase.Run.
		/// </summary>
		public void Start(string exePath)
		{
			FieldInfo runService = typeof(ServiceBase).GetField("RunService",
				BindingFlags.Static | BindingFlags.NonPublic);
			runService.SetValue(null, Delegate.CreateDelegate(runService.FieldType, this,
				GetType().GetMethod("Run", instanceFlags)));
			AppDomain.CurrentDomain.ExecuteAssembly(exePath);
		}

		/// <summary>
		/// Unlike ServiceBase.Run, which blocks until the services stop, this returns once every
		/// OnStart has returned. The exe's Main then runs on to its end while the services keep
		/// going.
		/// </summary>
		private void Run(ServiceBase[] servicesToRun)
		{
			MethodInfo onStart = typeof(ServiceBase).GetMethod("OnStart", instanceFlags);
			foreach (ServiceBase service in servicesToRun)
			{
				Console.WriteLine("Starting {0}", service.ServiceName);
				try
				{
					onStart.Invoke(service, new object[] { new string[0] });
					services.Add(service);
				}
				catch (TargetInvocationException e)
				{
					// as the SCM does, it leaves a service that throws from OnStart stopped
					Console.WriteLine("{0} could not be started: {1}", service.ServiceName, e.InnerException.Message);
				}
			}
		}

		/// <summary>
		/// Stops the services that started, in the reverse of the order they started in.
		/// </summary>
		public void Stop()
		{
			MethodInfo onStop = typeof(ServiceBase).GetMethod("OnStop", instanceFlags);
			for (int i = services.Count - 1; i >= 0; i--)
			{
				onStop.Invoke(services[i], null);
			}
		}
	}
}
