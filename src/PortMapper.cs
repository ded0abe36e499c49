/*
 * Answers GETPORT queries from an in-memory table that the other daemons fill through RegisterPort
 * when they are built. SET, UNSET and DUMP get an empty accepted reply, so remote clients cannot
 * change the table.
 */
using System;
using System.Diagnostics;
using System.Collections.Specialized;

namespace AudioReceiverServer {
	/// <summary>
	/// The SunRPC portmapper daemon, which maps program numbers to port numbers.
	/// </summary>
	public class PortMapper : SunRpcDaemon {
		private const int PORTMAP_PORT = 111;
		private const uint PROG_PORTMAPPER = 100000;

		private const uint PMAP_VERSION = 2;
		
		private const uint PMAPPROC_NULL = 0;
		private const uint PMAPPROC_SET = 1;
		private const uint PMAPPROC_UNSET = 2;
		private const uint PMAPPROC_GETPORT = 3;
		private const uint PMAPPROC_DUMP = 4;
		private const uint PMAPPROC_MAX = 4;

		/// <summary>
		/// Keys are boxed uint and values boxed int; lookups must pass a uint, since a boxed int
		/// key would not compare equal.
		/// </summary>
		private ListDictionary portDictionary = new ListDictionary();

		public PortMapper() : base("portmapper", PROG_PORTMAPPER, PMAP_VERSION, PMAPPROC_MAX, PORTMAP_PORT) {
			RegisterHandler(PMAPPROC_NULL, new RpcHandler(IgnoreRequest));
			RegisterHandler(PMAPPROC_SET, new RpcHandler(IgnoreRequest));
			RegisterHandler(PMAPPROC_UNSET, new RpcHandler(IgnoreRequest));
			RegisterHandler(PMAPPROC_GETPORT, new RpcHandler(HandleGetPortRequest));
			RegisterHandler(PMAPPROC_DUMP, new RpcHandler(IgnoreRequest));
		}

		public void RegisterPort(uint programNumber, int portNumber) {
			Trace.WriteLine(String.Format("PortMapper.RegisterPort({0}, {1})", programNumber, portNumber));
			// ListDictionary.Add throws on a key already present, so registering one program twice
			// fails.
			portDictionary.Add(programNumber, portNumber);
		}

		private int LookupPort(uint requestedProgram) {
			return portDictionary.Contains(requestedProgram) ? (int)portDictionary[requestedProgram] : 0;	// 0: not registered
		}

		private void HandleGetPortRequest(RpcRequestReader requestReader, RpcReplyWriter replyWriter) {
			// Only the program number is read, so every version gets the same port, and an unknown
			// program gets 0.
			uint requestedProgram = requestReader.ReadUInt32();
			int portNumber = LookupPort(requestedProgram);
			Trace.WriteLine(String.Format("Get Port: requestedProgram = {0} => portNumber = {1}", requestedProgram, portNumber));
			replyWriter.Write(portNumber);
		}
	}
}
