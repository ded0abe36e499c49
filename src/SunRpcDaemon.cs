using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Collections.Specialized;

namespace AudioReceiverServer {
	/// <summary>
	/// A daemon that accepts SunRPC requests.
	/// </summary>
	public abstract class SunRpcDaemon : AsyncDaemon {
		/// <summary>
		/// The only RPC version we speak.
		/// </summary>
		private const uint RPC_VERSION = 2;
		
		/// <summary>
		/// RPC request code.
		/// </summary>
		private const uint RPC_CALL = 0;
		
		/// <summary>
		/// RPC reply code.
		/// </summary>
		private const uint RPC_REPLY = 1;
		
		/// <summary>
		/// RPC packet was accepted.
		/// </summary>
		private const uint MSG_ACCEPTED = 0;
		
		/// <summary>
		/// RPC packet was denied.
		/// </summary>
		private const uint MSG_DENIED = 1;
		
		/// <summary>
		/// RPC operation was successful.
		/// </summary>
		private const uint RPC_SUCCESS = 0;
		
		/// <summary>
		/// Program number doesn't match our program.
		/// </summary>
		private const uint PROG_UNAVAIL = 1;
		
		/// <summary>
		/// Program version number doesn't match ours.
		/// </summary>
		private const uint PROG_MISMATCH = 2;
		
		/// <summary>
		/// Procedure number is beyond our highest one.
		/// </summary>
		private const uint PROC_UNAVAIL = 3;
		
		/// <summary>
		/// RPC version number doesn't match ours.
		/// </summary>
		private const uint RPC_MISMATCH = 0;

		/// <summary>
		/// The program number embedded in packets we receive.
		/// </summary>
		private uint programNumber;
		
		/// <summary>
		/// The program version number embedded in packets we receive.
		/// </summary>
		private uint programVersion;
		
		/// <summary>
		/// The highest procedure number we're prepared to receive.
		/// </summary>
		private uint maxProcedure;
		
		/// <summary>
		/// Maps procedure numbers to their handlers.
		/// </summary>
		private ListDictionary handlerTable = new ListDictionary();

		/// <summary>
		/// Instantiate an SunRpcDaemon.
		/// </summary>
		/// <param name="daemonName">the name of this daemon</param>
		/// <param name="programNumber">the program number embedded in packets we receive</param>
		/// <param name="programVersion">the program version number embedded in packets we receive</param>
		/// <param name="maxProcedure">the highest procedure number we're prepared to receive</param>
		/// <param name="portNumber">the port number we'll listen on for UDP packets.</param>
		public SunRpcDaemon(string daemonName, uint programNumber, uint programVersion, uint maxProcedure, int portNumber) : base(daemonName, portNumber) {
			this.programNumber = programNumber;
			this.programVersion = programVersion;
			this.maxProcedure = maxProcedure;
		}
		
		protected void IgnoreRequest(RpcRequestReader requestReader, RpcReplyWriter replyWriter) {
			Trace.WriteLine("IgnoreRequest");
		}
		
		/// <summary>
		/// Receives and dispatches an incoming IPv4 UDP datagram packet.  This method is
		/// meant to be overridden by a derived class to contain the specifics for the particular kind of daemon.
		/// </summary>
		/// <param name="packet">the received packet</param>
		/// <param name="bytes">the packet should consist only of this number of bytes</param>
		/// <param name="udpSocket">the UDP socket on which we're sending and receiving UDP datagram packets.</param>
		/// <param name="remoteEndPoint">the endpoint from which this packet came.</param>
		public override void HandlePacket(byte[] packet, int bytes, Socket udpSocket, IPEndPoint remoteEndPoint) {
			MemoryStream stream = new MemoryStream(packet);
			SunRpcPacket rpcPacket = new SunRpcPacket();
			// CheckPacket consumes the six header words and itself replies to a bad version,
			// program or procedure. Other messages are dropped silently.
			if (!CheckPacket(programNumber, programVersion, maxProcedure, stream, ref rpcPacket, remoteEndPoint))
				return;
			Trace.WriteLine(String.Format("{0}: OK so far.", daemonName));
			// The credentials and verifier sit between the header and the arguments, so they must
			// be skipped before any handler reads.
			SkipCredentials(stream);
			DispatchPacket(rpcPacket.xid, rpcPacket.proc, stream, udpSocket, remoteEndPoint);
		}
		
		/// <summary>
		/// Delegate for handlers of RPC requests to this daemon
		/// </summary>
		protected delegate void RpcHandler(RpcRequestReader requestReader, RpcReplyWriter replyWriter);
		
		protected void RegisterHandler(uint procedureNumber, RpcHandler handler) {
			// ListDictionary.Add throws on a procedure number registered twice.
			handlerTable.Add(procedureNumber, handler);
		}

		private void DispatchPacket(uint xid, uint proc, Stream requestStream, Socket udpSocket, IPEndPoint remoteEndPoint) {
			// A procedure at or below maxProcedure that has no handler gets no reply at all.
			if (handlerTable.Contains(proc)) {
				// This reader picks up at the stream's current position, just past the verifier.
				BinaryReader reader = new BinaryReader(requestStream);
				RpcRequestReader requestReader = new RpcRequestReader(reader);
				// The accepted-reply header is written first, and the handler appends its results
				// after it.
				MemoryStream memoryStream = PrepareReply(xid);
				RpcReplyWriter replyWriter = new RpcReplyWriter(memoryStream);
				Trace.WriteLine(String.Format("{0}: dispatch proc {1}", daemonName, proc));
				RpcHandler handler = (RpcHandler)handlerTable[proc];
				// An exception from the handler leaves HandlePacket before anything is sent.
				handler(requestReader, replyWriter);
				byte[] replyPacket = memoryStream.ToArray();
				Trace.WriteLine(String.Format("Sending reply: {0} bytes to {1}", replyPacket.Length, remoteEndPoint.ToString()));
				// Successful replies go out from the daemon's own socket, unlike the error
				// replies, which use a fresh one.
				udpSocket.SendTo(replyPacket, remoteEndPoint);
			} else {
				Trace.WriteLine(String.Format("Warning: RPC procedure {0} doesn't have a registered handler ({1}).", proc, daemonName));
			}
		}
		
		/// <summary>
		/// The header is six words in this order. The checks then run on RPC version, program,
		/// program version and procedure, and only the first failure is answered.
		/// </summary>
		private bool CheckPacket(uint expectedProgram, uint expectedVersion, uint maxProcedure, Stream stream, ref SunRpcPacket rpc, IPEndPoint remoteEndPoint) {
			Trace.WriteLine("CheckPacket");
			rpc = new SunRpcPacket();
			BinaryReader reader = new BinaryReader(stream);
			rpc.xid = EndianConverter.BigEndianToUInt32(reader.ReadUInt32());
			Trace.WriteLine(String.Format("xid = {0:x}", rpc.xid));
			rpc.msg_type = EndianConverter.BigEndianToUInt32(reader.ReadUInt32());
			Trace.WriteLine(String.Format("msg_type = {0}", rpc.msg_type));
			rpc.rpcvers = EndianConverter.BigEndianToUInt32(reader.ReadUInt32());
			Trace.WriteLine(String.Format("rpcvers = {0}", rpc.rpcvers));
			rpc.prog = EndianConverter.BigEndianToUInt32(reader.ReadUInt32());
			Trace.WriteLine(String.Format("prog = {0}", rpc.prog));
			rpc.vers = EndianConverter.BigEndianToUInt32(reader.ReadUInt32());
			Trace.WriteLine(String.Format("vers = {0}", rpc.vers));
			rpc.proc = EndianConverter.BigEndianToUInt32(reader.ReadUInt32());
			Trace.WriteLine(String.Format("proc = {0}", rpc.proc));
			// Anything that is not a call, including stray replies, is dropped without an answer.
			if (rpc.msg_type != RPC_CALL)
				return false;
			if (rpc.rpcvers != RPC_VERSION) {
				Trace.WriteLine(String.Format("Bad RPC version: {0}", rpc.rpcvers));
				SendBadRpcVersionReply(rpc.xid, remoteEndPoint);
				return false;
			}
			if (rpc.prog != expectedProgram) {
				Trace.WriteLine(String.Format("Bad program: {0}", rpc.prog));
				SendBadProgramReply(rpc.xid, remoteEndPoint);
				return false;
			}
			if (rpc.vers != expectedVersion) {
				Trace.WriteLine(String.Format("Bad version: {0}", rpc.vers));
				SendProgramMismatchReply(rpc.xid, remoteEndPoint, expectedVersion);
				return false;
			}
			if (rpc.proc > maxProcedure) {
				Trace.WriteLine(String.Format("Bad procedure: {0}", rpc.proc));
				SendBadProcedureReply(rpc.xid, remoteEndPoint);
				return false;
			}
			Trace.WriteLine("SunRpcCheckPacket likes this packet.");
			return true;
		}

		private void SendBadRpcVersionReply(uint xid, IPEndPoint remoteEndPoint) {
			// Denied reply: xid, REPLY, DENIED, RPC_MISMATCH, then the lowest and highest RPC
			// version, both 2 here. RPC_MISMATCH is a reject status, not an accept status.
			byte[] reply = new byte[24];
			EndianConverter.GetBytes(xid).CopyTo(reply, 0);		// reply to matching request id
			EndianConverter.GetBytes(RPC_REPLY).CopyTo(reply, 4);	// this is a reply
			EndianConverter.GetBytes(MSG_DENIED).CopyTo(reply, 8);	// request is denied
			EndianConverter.GetBytes(RPC_MISMATCH).CopyTo(reply, 12);	// because RPC version is bad
			EndianConverter.GetBytes(RPC_VERSION).CopyTo(reply, 16);		// lowest version we support
			EndianConverter.GetBytes(RPC_VERSION).CopyTo(reply, 20);		// highest version we support
			SendReply(reply, remoteEndPoint);
		}
		
		private void SendBadProgramReply(uint xid, IPEndPoint remoteEndPoint) {
			// Accepted reply with a null verifier (flavor 0, length 0) followed by the accept
			// status, six words in all.
			byte[] reply = new byte[24];
			EndianConverter.GetBytes(xid).CopyTo(reply, 0);	// reply to matching request id
			EndianConverter.GetBytes(RPC_REPLY).CopyTo(reply, 4);	// this is a reply
			EndianConverter.GetBytes(MSG_ACCEPTED).CopyTo(reply, 8);
			EndianConverter.GetBytes(0).CopyTo(reply, 12);
			EndianConverter.GetBytes(0).CopyTo(reply, 16);
			EndianConverter.GetBytes(PROG_UNAVAIL).CopyTo(reply, 20);
			SendReply(reply, remoteEndPoint);
		}
		
		private void SendProgramMismatchReply(uint xid, IPEndPoint remoteEndPoint, uint expectedVersion) {
			// Two words longer than the other error replies: it adds the lowest and highest
			// program version, both the single version this daemon serves.
			byte[] reply = new byte[32];
			EndianConverter.GetBytes(xid).CopyTo(reply, 0);	// reply to matching request id
			EndianConverter.GetBytes(RPC_REPLY).CopyTo(reply, 4);	// this is a reply
			EndianConverter.GetBytes(MSG_ACCEPTED).CopyTo(reply, 8);
			EndianConverter.GetBytes(0).CopyTo(reply, 12);
			EndianConverter.GetBytes(0).CopyTo(reply, 16);
			EndianConverter.GetBytes(PROG_MISMATCH).CopyTo(reply, 20);
			EndianConverter.GetBytes(expectedVersion).CopyTo(reply, 24);
			EndianConverter.GetBytes(expectedVersion).CopyTo(reply, 28);
			SendReply(reply, remoteEndPoint);
		}
		
		private void SendBadProcedureReply(uint xid, IPEndPoint remoteEndPoint) {
			byte[] reply = new byte[24];
			EndianConverter.GetBytes(xid).CopyTo(reply, 0);	// reply to matching request id
			EndianConverter.GetBytes(RPC_REPLY).CopyTo(reply, 4);	// this is a reply
			EndianConverter.GetBytes(MSG_ACCEPTED).CopyTo(reply, 8);
			EndianConverter.GetBytes(0).CopyTo(reply, 12);
			EndianConverter.GetBytes(0).CopyTo(reply, 16);
			EndianConverter.GetBytes(PROC_UNAVAIL).CopyTo(reply, 20);
			SendReply(reply, remoteEndPoint);
		}

		/// <summary>
		/// Sends an error reply from a socket of its own, and closes that socket.
		/// </summary>
		private void SendReply(byte[] reply, IPEndPoint remoteEndPoint) {
			UdpClient client = new UdpClient();
			client.Send(reply, reply.Length, remoteEndPoint);
			client.Close();
		}

		private MemoryStream PrepareReply(uint xid) {
			// Six words, 24 bytes. The stream is left positioned at its end so the handler's
			// writer appends.
			MemoryStream stream = new MemoryStream();
			RpcReplyWriter replyWriter = new RpcReplyWriter(stream);
			replyWriter.Write(xid);			// reply to matching request id
			replyWriter.Write(RPC_REPLY);	// this is a reply
			replyWriter.Write(MSG_ACCEPTED);	// request was accepted
			replyWriter.Write(0);	// verifier flavor
			replyWriter.Write(0);	// verifier length
			replyWriter.Write(RPC_SUCCESS);	// match succeeded
			return stream;
		}
		
		/// <summary>
		/// Skips the credentials, then the verifier. Each is a flavor word, a length word and a
		/// body padded to four bytes, so a length of 5 skips 8. The flavors are discarded and no
		/// credential is checked.
		/// </summary>
		private void SkipCredentials(Stream stream) {
			BinaryReader reader = new BinaryReader(stream);
			EndianConverter.BigEndianToUInt32(reader.ReadUInt32());
			int length = EndianConverter.BigEndianToInt32(reader.ReadInt32());
			while ((length & 3) > 0) {
				length++;
			}
			reader.ReadBytes(length);
			EndianConverter.BigEndianToUInt32(reader.ReadUInt32());
			length = EndianConverter.BigEndianToInt32(reader.ReadInt32());
			while ((length & 3) > 0) {
				length++;
			}
			reader.ReadBytes(length);
		}
	}
}
