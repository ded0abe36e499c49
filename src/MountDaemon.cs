/*
 * Answers mount-protocol requests by handing out the archive's root file handle. The constructor
 * records this program's port in the shared PortMapper so GETPORT lookups can find it. It then
 * fills the base class's handler table, and requests reach HandleMountRequest only through the
 * base class's dispatch.
 */
using System;
using System.Diagnostics;

namespace AudioReceiverServer {
	/// <summary>
	/// The SunRPC "mount" daemon
	/// </summary>
	internal class MountDaemon : SunRpcDaemon {
		/// <summary>
		/// The UDP port number we listen on for Mount requests.
		/// </summary>
		private const int MOUNT_PORT = 699;
		
		private const uint PROG_MOUNT = 100005;

		private const uint MOUNTPROC_NULL = 0;
		private const uint MOUNTPROC_MNT = 1;
		private const uint MOUNTPROC_DUMP = 2;
		private const uint MOUNTPROC_UMNT = 3;
		private const uint MOUNTPROC_UMNTALL = 4;
		private const uint MOUNTPROC_EXPORT = 5;
		/// <summary>
		/// Procedure numbers above this are rejected by the base class's CheckPacket with a
		/// PROC_UNAVAIL reply before any handler runs.
		/// </summary>
		private const uint MOUNTPROC_MAX = 5;

		private const uint MOUNT_VERSION = 1;

		private const uint MOUNT_OK = 0;

		TarFile tarFile;

		/// <summary>
		/// Instantiate a new MountDaemon.
		/// </summary>
		/// <param name="tarFile">the TarFile object we're serving.</param>
		public MountDaemon(PortMapper portMapper, TarFile tarFile) : base("mountd", PROG_MOUNT, MOUNT_VERSION, MOUNTPROC_MAX, MOUNT_PORT) {
			portMapper.RegisterPort(PROG_MOUNT, MOUNT_PORT);
			RegisterHandler(MOUNTPROC_NULL, new RpcHandler(IgnoreRequest));
			RegisterHandler(MOUNTPROC_MNT, new RpcHandler(HandleMountRequest));
			// DUMP, UMNT, UMNTALL and EXPORT get only the accepted-call header, with no result
			// body.
			RegisterHandler(MOUNTPROC_DUMP, new RpcHandler(IgnoreRequest));
			RegisterHandler(MOUNTPROC_UMNT, new RpcHandler(IgnoreRequest));
			RegisterHandler(MOUNTPROC_UMNTALL, new RpcHandler(IgnoreRequest));
			RegisterHandler(MOUNTPROC_EXPORT, new RpcHandler(IgnoreRequest));
			this.tarFile = tarFile;
		}

		/// <summary>
		/// The requested path is read and traced but does not change the result: every mount gets
		/// the root handle, written as raw bytes with no length prefix.
		/// </summary>
		private void HandleMountRequest(RpcRequestReader requestReader, RpcReplyWriter replyWriter) {
			string path = requestReader.ReadString();
			Trace.WriteLine(String.Format("pathString: {0}", path));
			FileHandle rootHandle = tarFile.GetRootHandle();
			replyWriter.Write(MOUNT_OK);
			replyWriter.Write(rootHandle.GetBytes());
		}
	}
}
