using System.IO;
using System.Text;

namespace AudioReceiverServer {
	/// <summary>
	/// Reads big-endian XDR data from an RPC request.
	/// </summary>
	public class RpcRequestReader {
		BinaryReader binaryReader;

		/// <summary>
		/// Instantiate a new RpcRequestReader to read bytes from the specified reader.
		/// </summary>
		/// <param name="binaryReader">the reader from which data will be read.</param>
		public RpcRequestReader(BinaryReader binaryReader) {
			this.binaryReader = binaryReader;
		}
		
		public byte[] ReadBytes(int count) {
			return binaryReader.ReadBytes(count);
		}
		
		public string ReadString() {
			// The length comes from the request unchecked. ReadBytes returns fewer bytes rather
			// than throwing when the data ends early.
			uint length = EndianConverter.BigEndianToUInt32(binaryReader.ReadUInt32());
			byte[] array = binaryReader.ReadBytes((int)length);
			// A length of 5 skips 3 pad bytes, and a length of 8 skips none.
			binaryReader.ReadBytes((int)((4 - length % 4) % 4));	// XDR pads the string to a multiple of four bytes
			return Encoding.ASCII.GetString(array);
		}
		
		public uint ReadUInt32() {
			// BinaryReader reads little-endian, so each word goes through EndianConverter to get
			// the network-order value.
			return EndianConverter.BigEndianToUInt32(binaryReader.ReadUInt32());
		}
	}
}
