/*
 * Entry point. It optionally adds a trace file listener and builds the discovery, NFS and HTTP
 * services. One discovery service is shared so the others can register their endpoints with it,
 * and all services are handed to the service control manager through ServiceBase.Run.
 */
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;

namespace AudioReceiverServer
{
	public class AudioReceiverServer
	{
		static void Main()
		{
			string traceFile = ConfigurationSettings.AppSettings["traceFile"];
			if (traceFile != null)
			{
				TextWriterTraceListener tr = new
					TextWriterTraceListener(traceFile);
				Trace.Listeners.Add(tr);
				Trace.AutoFlush = true;
			}

			Trace.WriteLine("Starting Audio Receiver Server Process");

			ArrayList serviceList = new ArrayList();

			ServiceDiscoveryService discoveryService = new
				ServiceDiscoveryService();
			serviceList.Add(discoveryService);

			NfsService nfsService = new NfsService(discoveryService);
			serviceList.Add(nfsService);

			string alternateHttpServerAddress =
				ConfigurationSettings.AppSettings["alternateHttpServer"];

			// The alternateHttpServer setting chooses between advertising an outside HTTP server
			// and running the built-in listener. Both use one service name, so only one of them is
			// added.
			if (alternateHttpServerAddress != null)
			{
				Trace.WriteLine("Using Alternate HTTP server");
				AlternateHttpService alternateHttpService = new
					AlternateHttpService(discoveryService,
					alternateHttpServerAddress);
				serviceList.Add(alternateHttpService);
			}
			else
			{
				Trace.WriteLine("Using default HTTP server");
				HttpService httpService = new HttpService(discoveryService);
				serviceList.Add(httpService);
			}

			Trace.WriteLine("Starting services");

			ServiceBase[] servicesToRun = (ServiceBase[])
				serviceList.ToArray(typeof(ServiceBase));

			ServiceBase.Run(servicesToRun);
		}
	}
}
