/*
 * Serves one HTTP connection. Run reads the request line, skips the headers up to the blank line,
 * and routes on the request URI to a handler. Each handler writes a status line, headers and body
 * through an HttpResponseWriter over the socket's stream. Layout requests stream files from a
 * configured directory, tag requests return fixed content built in memory, and other paths get a
 * small HTML page or a 404. Any exception is logged, and the client socket is closed either way.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace AudioReceiverServer
{
	public class HttpClientHandler
	{
		
		/// <summary>
		/// Builds a binary tag record in memory. Each field is an id byte, a one-byte length and
		/// the ASCII value, and Finish appends a 0xff end marker.
		/// </summary>
		private class TagResponseWriter
		{
			private MemoryStream memoryStream;
			private BinaryWriter binaryWriter;
			private int bytesWritten;

			public TagResponseWriter()
			{
				memoryStream = new MemoryStream();
				binaryWriter = new BinaryWriter(memoryStream, Encoding.ASCII);
				bytesWritten = 0;
			}

			/// <summary>
			/// Casts the numeric id to a char so that the char overload writes it as a single ASCII
			/// byte.
			/// </summary>
			public void Write(int fieldId, string fieldValue)
			{
				Write((char)fieldId, fieldValue);
			}

			public void Write(char fieldId, string fieldValue)
			{
				binaryWriter.Write(fieldId);
				binaryWriter.Write((byte)fieldValue.Length);
				binaryWriter.Write(Encoding.ASCII.GetBytes(fieldValue));
				// Keeps a running byte count of two header bytes plus one per value character, so
				// Write(0, "256") adds 5.
				bytesWritten += 2 + fieldValue.Length;
			}

			public byte[] Finish()
			{
				binaryWriter.Write((byte)0xff);
				binaryWriter.Flush();
				memoryStream.Flush();
				bytesWritten += 1;

				// Trims the stream to the counted length before copying it out. The count matches
				// what was written as long as every character encodes as one byte.
				memoryStream.SetLength(bytesWritten);

				byte[] buffer = memoryStream.ToArray();
				Trace.WriteLine(String.Format(
					"bytesWritten = {0}, " +
					"buffer.Length = {1}, " +
					"memoryStream.Length = {2}",
					bytesWritten, buffer.Length,
					memoryStream.Length));
										
				return buffer;
			}
		}

		private const string serverHeader = "Audio-Receiver-Server/0.0.1";

		private const string layoutPrefix = "/layout/";

		private Socket clientSocket;

		public HttpClientHandler(Socket clientSocket)
		{
			this.clientSocket = clientSocket;
		}

		public void Run()
		{
			try
			{
				// Get a stream object for reading and writing
				NetworkStream netStream = new NetworkStream(clientSocket);

				StreamReader inputReader =
					new StreamReader(netStream);
                
				HttpResponseWriter outputWriter = new
					HttpResponseWriter(netStream);

				// A null request line, from a client that closes without sending anything, makes
				// the Split below throw, and the catch only logs it.
				string requestLine = inputReader.ReadLine();

				Trace.WriteLine(String.Format(
					"requestLine = {0}", requestLine));

				// Headers are read and discarded. The loop stops at the blank line that ends them
				// or at end of stream.
				while (true)
				{
					string line = inputReader.ReadLine();
                                         
					Trace.WriteLine(line);

					if (line == null || line == "")
						break;
				}

				// Expects "METHOD URI VERSION". Fewer than three space-separated words throws
				// here, so the client gets no response.
				string[] words = requestLine.Split(' ');
                
				string command = words[0];
				string requestUri = words[1];
				string httpVersion = words[2];
				
				// The checks run in order, so the exact "/tags" match is tested before the
				// "/tags/" prefix. The method word is never checked, so every method is routed
				// alike.
				if (requestUri.StartsWith(layoutPrefix))
				{
					HandleLayoutRequest(outputWriter, requestUri);
				}
				else if (requestUri == "/tags")
				{
					HandleTagListRequest(outputWriter);
				}
				else if (requestUri.StartsWith("/tags/"))
				{
					HandleTagRequest(outputWriter, requestUri);
				}
				else if (requestUri.StartsWith("/list/"))
				{
					HandleListRequest(outputWriter, requestUri);
				}
				else if (requestUri == "/")
				{
					outputWriter.WriteLine("HTTP/1.1 200 OK");
					outputWriter.WriteLine("Content-Type: text/html");
					outputWriter.WriteLine("");
					outputWriter.WriteLine("<html><head><title>AudioReceiverServer</title><style>body { font-family: Verdana; font-size: 10pt; }</style></head>");
					outputWriter.WriteLine("<body><h1>AudioReceiverServer</h1><p>Hello</p></body></html>");
				}
				else
				{
					Send404(outputWriter, requestUri);
				}

				outputWriter.Flush();
			}
			catch (Exception e)
			{
				Trace.WriteLine("HandleClient: caught exception");
				Trace.WriteLine(String.Format(
					"{0}", e.Message));
				Trace.WriteLine(String.Format(
					"{0}", e.StackTrace));
			}

			clientSocket.Close();
		}

		/// <summary>
		/// Sends no Content-Length, so the body ends when Run closes the socket. The URI is
		/// HTML-encoded before it is echoed into the page.
		/// </summary>
		private void Send404(HttpResponseWriter writer, string requestUri)
		{
			Trace.WriteLine("Enter Send404");
			writer.WriteLine("HTTP/1.1 404 Not Found");
			writer.WriteLine("Content-Type: text/html");
			writer.WriteLine("");
			writer.Flush();
			writer.WriteLine("<html><head><title>AudioReceiverServer</title><style>body { font-family: Verdana; font-size: 10pt; }</style></head>");
			writer.WriteLine(String.Format(
				"<body><h1>404 Not Found</h1><p>Request-URI {0} was not found.</p>", HtmlEncode(requestUri)));
			writer.WriteLine("<!--          ");
			writer.WriteLine("              Some padding to make sure that IE uses this instead of its internal error message.    ");
			writer.WriteLine("              See KB article Q218155 for more details                                               ");
			writer.WriteLine("                                                                                                    ");
			writer.WriteLine("                                                                                                    ");
			writer.WriteLine("                                                                                                    ");
			writer.WriteLine("  -->");
			writer.WriteLine("</body></html>");
			writer.Flush();
			Trace.WriteLine("Leave Send404");
		}

		/// <summary>
		/// "&lt;a&amp;b&gt;" becomes "&amp;lt;a&amp;amp;b&amp;gt;". Quotes are escaped too, and all
		/// other characters pass through unchanged.
		/// </summary>
		private static string HtmlEncode(string text)
		{
			StringBuilder sb = new StringBuilder(text.Length);
			foreach (char c in text)
			{
				switch (c)
				{
					case '&': sb.Append("&amp;"); break;
					case '<': sb.Append("&lt;"); break;
					case '>': sb.Append("&gt;"); break;
					case '"': sb.Append("&quot;"); break;
					case '\'': sb.Append("&#39;"); break;
					default: sb.Append(c); break;
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Maps the part after "/layout/" onto the layout root, taken from the layoutRoot setting
		/// or a default folder. Both paths are normalized to full paths, and the file is served
		/// only if the result still starts with the root, compared case-insensitively.
		/// </summary>
		private void HandleLayoutRequest(HttpResponseWriter writer,
			string requestUri)
		{
			Trace.WriteLine("Enter HandleLayoutRequest");

			string layoutRootPath =
				ConfigurationSettings.AppSettings["layoutRoot"];
			if (layoutRootPath == null)
				layoutRootPath = @"C:\Program Files\Audio Receiver\Layout";
			layoutRootPath = Path.GetFullPath(layoutRootPath);
			if (!layoutRootPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
				layoutRootPath += Path.DirectorySeparatorChar;	// so that a sibling sharing the root's name isn't inside it
			Trace.WriteLine(String.Format(
				"layoutRootPath = {0}", layoutRootPath));
			string relativeLayoutPath =
				requestUri.Substring(layoutPrefix.Length);
			Trace.WriteLine(String.Format(
				"relativeLayoutPath = {0}", relativeLayoutPath));
			// GetFullPath resolves ".." parts. With root C:\L\, a request for "/layout/../x"
			// becomes C:\x, which fails the prefix test and gets a 404.
			string layoutPath = Path.GetFullPath(
				Path.Combine(
				layoutRootPath, relativeLayoutPath));

			Trace.WriteLine(String.Format("layoutPath = {0}", layoutPath));

			if (layoutPath.ToUpper().StartsWith(layoutRootPath.ToUpper()))
			{
				// The file is opened before any status line is written, so a missing file throws
				// into Run's catch and the client gets no response at all.
				FileStream file = new FileStream(layoutPath, 
					FileMode.Open, FileAccess.Read, FileShare.Read);

				long contentLength = file.Length;
				Trace.WriteLine(String.Format(
					"contentLength = {0}", contentLength));

				writer.WriteLine("HTTP/1.1 200 OK");
				writer.Flush();
				writer.WriteLine("Content-Length: {0}", contentLength);
				// Only a file named exactly "index" is sent as text. Every other file is sent as
				// raw bytes.
				if (Path.GetFileName(layoutPath) == "index")
				{
					writer.WriteLine("Content-Type: text/plain");
				}
				else
				{
					writer.WriteLine("Content-Type: application/octet-stream");
				}
				DateTime dateTime = DateTime.UtcNow;
				string date = dateTime.ToString("r");
				writer.WriteLine("Date: {0}", date);
				writer.WriteLine("Server: {0}", serverHeader);
				writer.WriteLine("");
				writer.Flush();

				byte[] buffer = new byte[4096];
				int bytesRead;
				// Copies in 4096-byte chunks, writing only the bytesRead filled by each read so
				// the last partial chunk adds no stale bytes.
				while ((bytesRead = file.Read(buffer, 0, 4096)) > 0)
				{
					Trace.WriteLine(String.Format(
						"Writing {0} bytes",
						bytesRead));
					Trace.WriteLine(Encoding.ASCII.GetString(buffer));
					writer.WriteBytes(buffer, 0, bytesRead);
				}
				file.Close();
				writer.Flush();
			}
			else
			{
				Send404(writer, requestUri);
			}
			Trace.WriteLine("Leave HandleLayoutRequest");
		}

		/// <summary>
		/// Returns a fixed newline-separated list of tag names, whatever the request.
		/// </summary>
		private void HandleTagListRequest(HttpResponseWriter writer)
		{
			Trace.WriteLine("Enter HandleTagListRequest");
			writer.WriteLine("HTTP/1.1 200 OK");
			writer.Flush();

			StringBuilder sb = new StringBuilder(100);
			sb.Append("fid\n");
			sb.Append("title\n");
			sb.Append("artist\n");
			sb.Append("source\n");
			sb.Append("year\n");
			sb.Append("comment\n");
			sb.Append("length\n");
			sb.Append("type\n");
			sb.Append("path\n");
			sb.Append("genre\n");
			sb.Append("bitrate\n");
			sb.Append("playlist\n");
			sb.Append("codec\n");
			sb.Append("offset\n");
			sb.Append("duration\n");
			sb.Append("tracknr\n");

			String line = sb.ToString();

			// The text is all ASCII, so its character count equals the byte count sent as the
			// body.
			long contentLength = line.Length;
			writer.WriteLine("Content-Length: {0}", contentLength);
			writer.WriteLine("Content-Type: text/plain");
			DateTime dateTime = DateTime.UtcNow;
			string date = dateTime.ToString("r");
			writer.WriteLine("Date: {0}", date);
			writer.WriteLine("Server: {0}", serverHeader);
			writer.WriteLine("");
			writer.Flush();
			writer.Write(line);
			writer.Flush();
			Trace.WriteLine("Leave HandleTagRequest");
		}


		/// <summary>
		/// Answers every /tags/ URI with the same record and ignores requestUri. The four fields
		/// take 5 + 12 + 10 + 3 bytes, plus the end marker, so Content-Length is 31.
		/// </summary>
		private void HandleTagRequest(HttpResponseWriter writer,
			string requestUri)
		{
			writer.WriteLine("HTTP/1.1 200 OK");
			writer.Flush();

			TagResponseWriter tagWriter = new TagResponseWriter();
			tagWriter.Write(0, "256");
			tagWriter.Write(1, "All Tracks");
			tagWriter.Write(7, "playlist");
			tagWriter.Write(6, "0");

			byte[] buffer = tagWriter.Finish();
			
			long contentLength = buffer.Length;
			Trace.WriteLine(String.Format(
				"contentLength = {0}", contentLength));
			writer.WriteLine("Content-Length: {0}", contentLength);
			writer.WriteLine("Content-Type: text/plain");
			DateTime dateTime = DateTime.UtcNow;
			string date = dateTime.ToString("r");
			writer.WriteLine("Date: {0}", date);
			writer.WriteLine("Server: {0}", serverHeader);
			writer.WriteLine("");
			writer.Flush();
			writer.WriteBytes(buffer);
			writer.Flush();

			Trace.WriteLine(BitConverter.ToString(buffer));
		}

		/// <summary>
		/// Sends headers with an empty body for every /list/ URI.
		/// </summary>
		private void HandleListRequest(HttpResponseWriter writer,
			string requestUri)
		{
			writer.WriteLine("HTTP/1.1 200 OK");
			writer.Flush();

			writer.WriteLine("Content-Length: 0");
			writer.WriteLine("Content-Type: text/plain");
			DateTime dateTime = DateTime.UtcNow;
			string date = dateTime.ToString("r");
			writer.WriteLine("Date: {0}", date);
			writer.WriteLine("Server: {0}", serverHeader);
			writer.WriteLine("");
			writer.Flush();
		}
	}
}
