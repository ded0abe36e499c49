/*
 * Checks the discovery service's UDP answers through the shared Server fixture. Each registered
 * GUID gets the descriptor URL of its service's endpoint, anything else gets silence, and stopping
 * or replacing a service changes what is answered. Every test in the "Server" collection shares
 * the same running services, so a test that stops one starts it again in a finally block.
 */
using System.Linq;
using System.ServiceProcess;
using System.Text;
using Xunit;

namespace AudioReceiverServer.Tests
{
	/// <summary>
	/// The Receiver's discovery broadcast, answered with the endpoints that the services register.
	/// </summary>
	[Collection("Server")]
	public class DiscoveryTests
	{
		private const string NFS_GUID1 = "1D274DB1-F053-11d3-BF72-0050DA689B2F";
		private const string NFS_GUID2 = "1D274DB1-F053-11d3-BF72-0050DA689B30";

		private Server server;

		public DiscoveryTests(Server server)
		{
			this.server = server;
		}

		private ServiceBase Service(string name)
		{
			return server.Services.Single(service => service.ServiceName == name);
		}

		[Fact]
		public void NfsGuidsGetThePortMapper_HttpGuidTheHttpListener()
		{
			// Both NFS GUIDs are answered with port 111, where NfsTests reaches the port mapper.
			Assert.Equal("http://127.0.0.1:111/descriptor.xml\n", Server.Discover(NFS_GUID1));
			Assert.Equal("http://127.0.0.1:111/descriptor.xml\n", Server.Discover(NFS_GUID2));
			Assert.Equal("http://127.0.0.1:12078/descriptor.xml\n", Server.Discover(HttpService.HTTP_GUID));
			// The daemon trims trailing newlines and NULs, so a request ending in a NUL is
			// answered like one ending in a newline.
			byte[] endingInNul = Encoding.ASCII.GetBytes("upnp:uuid:" + HttpService.HTTP_GUID + "\0");
			Assert.Equal("http://127.0.0.1:12078/descriptor.xml\n", Encoding.ASCII.GetString(Server.Exchange(21075, endingInNul)));
		}

		[Fact]
		public void UnknownGuidOrOtherRequest_GetsNoAnswer()
		{
			// Only one try, since no answer is expected and each try waits out the 500 ms receive
			// timeout.
			Assert.Null(Server.Discover("00000000-0000-0000-0000-000000000000", 1));
			// A bare GUID lacks the "upnp:uuid:" prefix, so the daemon ignores it.
			Assert.Null(Server.Exchange(21075, Encoding.ASCII.GetBytes(HttpService.HTTP_GUID), 1));
		}

		[Fact]
		public void AlternateHttpService_GetsTheHttpGuidAnsweredWithItsAddress()
		{
			ServiceBase httpService = Service("AudioReceiverHttp");
			Server.Stop(httpService);
			// The HTTP service is stopped first so that its GUID's registration can come from the
			// alternate.
			AlternateHttpService alternate = new AlternateHttpService((ServiceDiscoveryService)Service("AudioReceiverDiscovery"), "localhost:8080");
			try
			{
				Server.Start(alternate);
				Assert.Equal("http://127.0.0.1:8080/descriptor.xml\n", Server.Discover(HttpService.HTTP_GUID));
				Server.Stop(alternate);
			}
			finally
			{
				Server.Start(httpService);
			}
		}

		[Fact]
		public void AfterAServiceStops_ItsGuidsGetNoAnswer()
		{
			ServiceBase nfsService = Service("AudioReceiverNfs");
			Server.Stop(nfsService);
			try
			{
				Assert.Null(Server.Discover(NFS_GUID1, 1));
				Assert.Null(Server.Discover(NFS_GUID2, 1));
				Assert.NotNull(Server.Discover(HttpService.HTTP_GUID));
			}
			finally
			{
				Server.Start(nfsService);
			}
		}
	}
}
