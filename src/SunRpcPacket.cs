namespace AudioReceiverServer {
	/// <summary>
	/// The header fields of a SunRPC call packet.
	/// </summary>
	internal struct SunRpcPacket {
		public uint xid;
		public uint msg_type;
		public uint rpcvers;
		public uint prog;
		public uint vers;
		public uint proc;
	}
}
