/*
 * Checks the three services as Main hands them over: their order, that each one answers, that
 * stopping them frees their ports for a restart in the same process, and that the NFS service
 * fails to start without its archive.
 */
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using Xunit;

namespace AudioReceiverServer.Tests
{
	[Collection("Server")]
	public class ServicesTests
	{
		private Server server;

		public ServicesTests(Server server)
		{
			this.server = server;
		}

		private static bool Answers()
		{
			// Two tries per UDP check keep a failure from waiting long, and all three protocols
			// must answer.
			return Server.Discover(HttpService.HTTP_GUID, 2) != null
				&& Server.Call(111, 100000, 2, 3, NfsTests.Xdr(100003u, 2u, 17u, 0u), 2, 2) != null
				&& Encoding.ASCII.GetString(Server.Get("/")).StartsWith("HTTP/1.1 200 OK");
		}

		[Fact]
		public void MainHandsOnDiscoveryThenNfsThenHttp_AndEachAnswers()
		{
			Assert.Equal(new string[] { "AudioReceiverDiscovery", "AudioReceiverNfs", "AudioReceiverHttp" },
				server.Services.Select(service => service.ServiceName));
			Assert.True(Answers());
		}

		[Fact]
		public void StoppedServicesAnswerNoMore_AndAnswerAgainWhenStartedInTheSameProcess()
		{
			// Dispose stops every service in reverse order; they are started again below, so later
			// tests find them running.
			server.Dispose();
			Assert.Null(Server.Discover(HttpService.HTTP_GUID, 1));
			Assert.Null(Server.Call(111, 100000, 2, 3, NfsTests.Xdr(100003u, 2u, 17u, 0u), 2, 1));
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 12078));
			foreach (ServiceBase service in server.Services)
				Server.Start(service);
			Assert.True(Answers());
		}

		[Fact]
		public void NfsServiceWithoutItsArchive_FailsToStart_AndStartsWhenItIsBack()
		{
			// Index 1 is the NFS service, by the order the first test asserts.
			ServiceBase nfs = server.Services[1];
			Server.Stop(nfs);
			string archive = ConfigurationManager.AppSettings["receiverArchive"];
			File.Move(archive, archive + ".away");
			try
			{
				// Reflection wraps the exception thrown from OnStart in a
				// TargetInvocationException; the archive is moved back in finally, so other tests
				// find it.
				Assert.Throws<TargetInvocationException>(() => Server.Start(nfs));
			}
			finally
			{
				File.Move(archive + ".away", archive);
			}
			Server.Start(nfs);
			Assert.True(Answers());
		}
	}
}
