/*
 * Builds reply bodies as four-byte big-endian words, with strings and opaque data length-prefixed
 * and zero-padded to a multiple of four.
 */
using System.IO;
using System.Text;

namespace AudioReceiverServer {
	/// <summary>
	/// Writes big-endian XDR data into an RPC reply stream.
	/// </summary>
	public class RpcReplyWriter {
		private BinaryWriter binaryWriter;
		
		public RpcReplyWriter(Stream stream) {
			this.binaryWriter = new BinaryWriter(stream);
		}
		
		public void Write(uint v) {
			binaryWriter.Write(EndianConverter.BigEndianFromUInt32(v));
		}
		
		public void Write(int v) {
			binaryWriter.Write(EndianConverter.BigEndianFromInt32(v));
		}
		
		/// <summary>
		/// Raw bytes with no length or padding, used for fixed-size data such as file handles.
		/// </summary>
		public void Write(byte[] buffer) {
			binaryWriter.Write(buffer);
		}
		
		public void Write(string s) {
			byte[] buffer = Encoding.ASCII.GetBytes(s);
			WriteVariableLengthData(buffer);
		}
		
		public void WriteVariableLengthData(byte[] buffer) {
			Write(buffer.Length);
			binaryWriter.Write(buffer);
			WritePadding(buffer.Length);
		}

		/// <summary>
		/// Pads up to the next multiple of four: length 5 adds three zero bytes, length 8 adds
		/// none.
		/// </summary>
		public void WritePadding(int precedingLength) {
			while ((precedingLength & 3) != 0) {
				binaryWriter.Write((byte)0);
				precedingLength++;
			}
		}
	}
}
