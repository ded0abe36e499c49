/*
 * Sends GET requests to the HTTP service through Server.Get and checks status lines, headers and
 * bodies. Each response is read until the server closes the connection, so one byte array holds
 * the whole response.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Configuration;
using Xunit;

namespace AudioReceiverServer.Tests
{
	/// <summary>
	/// The Receiver's HTTP requests on port 12078; each answer ends with the connection.
	/// </summary>
	[Collection("Server")]
	public class HttpTests
	{
		private static string Get(string path)
		{
			return Encoding.ASCII.GetString(Server.Get(path));
		}

		private static string Body(string response)
		{
			// The body begins after the first empty line, the one that ends the headers.
			return response.Substring(response.IndexOf("\r\n\r\n") + 4);
		}

		[Fact]
		public void Root_AnswersTheHelloPage()
		{
			string response = Get("/");
			Assert.StartsWith("HTTP/1.1 200 OK\r\n", response);
			Assert.Contains("<p>Hello</p>", Body(response));
		}

		[Fact]
		public void Layout_ServesFilesInsideTheRootOnly()
		{
			string layoutRoot = ConfigurationManager.AppSettings["layoutRoot"];
			string index = Get("/layout/index");
			Assert.StartsWith("HTTP/1.1 200 OK\r\n", index);
			Assert.Contains("\r\nContent-Type: text/plain\r\n", index);
			Assert.Equal(File.ReadAllText(Path.Combine(layoutRoot, "index")), Body(index));
			string placeholder = Get("/layout/placeholder");
			Assert.Contains("\r\nContent-Type: application/octet-stream\r\n", placeholder);
			Assert.Equal(File.ReadAllBytes(Path.Combine(layoutRoot, "placeholder")), Encoding.ASCII.GetBytes(Body(placeholder)));
			// A path that climbs out of the layout root with ".." is answered with 404.
			Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", Get("/layout/../receiver.arf"));
			// The sibling's full path starts with the root's full path as text, so a check that
			// only compares path prefixes would let it through; the sibling is deleted afterwards
			// whatever the outcome.
			string sibling = Path.GetFullPath(layoutRoot) + "Sibling";
			Directory.CreateDirectory(sibling);
			File.WriteAllText(Path.Combine(sibling, "index"), "outside\n");
			try
			{
				Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", Get("/layout/../" + Path.GetFileName(sibling) + "/index"));
			}
			finally
			{
				Directory.Delete(sibling, true);
			}
		}

		[Fact]
		public void Tags_ListsTheSixteenTagNames()
		{
			// Each of the sixteen names ends in a newline, turned into a space here so the list
			// compares as one line.
			Assert.Equal("fid title artist source year comment length type path genre bitrate playlist codec offset duration tracknr ",
				Body(Get("/tags")).Replace('\n', ' '));
		}

		[Fact]
		public void TagsOfTheAllTracksPlaylist_AreItsFieldRecords()
		{
			byte[] response = Server.Get("/tags/1");
			// Each record is a tag's index in the /tags list and a length byte, then that many
			// ASCII bytes, and 0xFF ends them: tag 0 (fid) "256", 1 (title) "All Tracks", 7 (type)
			// "playlist", 6 (length) "0".
			byte[] expected = new byte[] { 0, 3 }.Concat(Encoding.ASCII.GetBytes("256"))
				.Concat(new byte[] { 1, 10 }).Concat(Encoding.ASCII.GetBytes("All Tracks"))
				.Concat(new byte[] { 7, 8 }).Concat(Encoding.ASCII.GetBytes("playlist"))
				.Concat(new byte[] { 6, 1 }).Concat(Encoding.ASCII.GetBytes("0"))
				.Concat(new byte[] { 0xff }).ToArray();
			// Only the tail is compared, since the headers come before the body.
			Assert.Equal(expected, response.Skip(response.Length - expected.Length));
			// The records above add up to 2+3 + 2+10 + 2+8 + 2+1 + 1 = 31 bytes.
			Assert.Contains("\r\nContent-Length: 31\r\n", Encoding.ASCII.GetString(response));
		}

		[Fact]
		public void List_AnswersEmpty()
		{
			string response = Get("/list/1");
			Assert.StartsWith("HTTP/1.1 200 OK\r\n", response);
			Assert.Contains("\r\nContent-Length: 0\r\n", response);
			Assert.Equal("", Body(response));
		}

		[Fact]
		public void OtherPath_AnswersTheNotFoundPageNamingIt()
		{
			string response = Get("/music/<1>");
			Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", response);
			// The requested path appears in the page with "<" and ">" escaped as entities.
			Assert.Contains("Request-URI /music/&lt;1&gt; was not found.", response);
		}
	}
}
