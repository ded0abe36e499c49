using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AudioReceiverServer.Tests
{
	/// <summary>
	/// The services as Main hands them to ServiceBase.Run (through Mono's hook), started once for all tests,
	/// and the Receiver's side of the protocols, on 127.0.0.1.
	/// </summary>
	public class Server : IDisposable
	{
		/// <summary>
		/// OnStart and OnStop are protected, so they are reached through reflection.
		/// </summary>
		private const BindingFlags instanceFlags = BindingFlags.Instance | BindingFlags.NonPublic;

		public ServiceBase[] Services;

		public Server()
		{
			// Main would hand its services to ServiceBase.Run. With RunService pointing at Run
			// here, they are only kept in Services and are started below.
			FieldInfo runService = typeof(ServiceBase).GetField("RunService", BindingFlags.Static | BindingFlags.NonPublic);
			runService.SetValue(null, Delegate.CreateDelegate(runService.FieldType, this, GetType().GetMethod("Run", instanceFlags)));
			// Main must be called after the hook is set, or Run would never see the services.
			typeof(global::AudioReceiverServer.AudioReceiverServer).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
			foreach (ServiceBase service in Services)
				Start(service);
		}

		private void Run(ServiceBase[] services)
		{
			Services = services;
		}

		public void Dispose()
		{
			// Services are stopped in the reverse of the order they were started.
			for (int i = Services.Length - 1; i >= 0; i--)
				Stop(Services[i]);
		}

		public static void Start(ServiceBase service)
		{
			// The string array is wrapped in an object array, because passed alone it would be
			// taken as the argument list itself.
			typeof(ServiceBase).GetMethod("OnStart", instanceFlags).Invoke(service, new object[] { new string[0] });
		}

		public static void Stop(ServiceBase service)
		{
			typeof(ServiceBase).GetMethod("OnStop", instanceFlags).Invoke(service, null);
		}

		/// <summary>
		/// Sends a datagram to a port on 127.0.0.1 (again while none comes back, as a daemon may still be binding)
		/// and returns the answer, or null when none comes.
		/// </summary>
		public static byte[] Exchange(int port, byte[] request, int tries = 5)
		{
			// Port 0 binds any free local port.
			using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				// Each try waits up to 500 ms, so five tries give up after about 2.5 s.
				client.Client.ReceiveTimeout = 500;
				for (int i = 0; i < tries; i++)
				{
					client.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, port));
					// A receive timeout surfaces as SocketException, which leads to the next send.
					try
					{
						IPEndPoint from = null;
						return client.Receive(ref from);
					}
					catch (SocketException)
					{
					}
				}
				return null;
			}
		}

		/// <summary>
		/// The discovery service's answer to a GUID, or null.
		/// </summary>
		public static string Discover(string guid, int tries = 5)
		{
			byte[] answer = Exchange(21075, Encoding.ASCII.GetBytes("upnp:uuid:" + guid + "\n"), tries);
			return answer == null ? null : Encoding.ASCII.GetString(answer);
		}

		/// <summary>
		/// A SunRPC call with null credentials; returns the reply, or null.
		/// </summary>
		public static byte[] Call(int port, uint prog, uint vers, uint proc, byte[] args, uint rpcvers = 2, int tries = 5)
		{
			MemoryStream stream = new MemoryStream();
			// Call header: xid 7, message type 0 for a call, RPC version, program, version and
			// procedure. Then come null credentials and a null verifier, each with flavour 0 and
			// length 0.
			foreach (uint word in new uint[] { 7, 0, rpcvers, prog, vers, proc, 0, 0, 0, 0 })
				stream.Write(EndianConverter.GetBytes(word), 0, 4);
			stream.Write(args, 0, args.Length);
			return Exchange(port, stream.ToArray(), tries);
		}

		/// <summary>
		/// Sends "GET path" to the HTTP service and reads until the server ends the connection.
		/// </summary>
		public static byte[] Get(string path)
		{
			using (TcpClient client = Connect())
			{
				NetworkStream stream = client.GetStream();
				// CopyTo ends when the server closes the connection. If it never does, the read
				// fails with IOException after 5 s.
				stream.ReadTimeout = 5000;
				byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: localhost\r\n\r\n");
				stream.Write(request, 0, request.Length);
				MemoryStream response = new MemoryStream();
				stream.CopyTo(response);
				return response.ToArray();
			}
		}

		/// <summary>
		/// Connects to port 12078 (again while it is refused, as the listener may still be binding).
		/// </summary>
		public static TcpClient Connect(int tries = 10)
		{
			for (int i = 1; ; i++)
			{
				try
				{
					return new TcpClient("127.0.0.1", 12078);
				}
				catch (SocketException)
				{
					// On the last try the refusal is rethrown. With ten tries the waits add up to
					// 1.8 s.
					if (i == tries)
						throw;
					System.Threading.Thread.Sleep(200);
				}
			}
		}
	}

	/// <summary>
	/// All classes in this collection share one Server, created before the first test and disposed
	/// after the last. With parallelization off, tests that stop services never overlap others.
	/// </summary>
	[CollectionDefinition("Server")]
	public class ServerCollection : ICollectionFixture<Server>
	{
	}
}
