/*
 * Converts 32-bit values between host order and big-endian order. It either reverses all four
 * bytes of an integer or assembles bytes most significant first.
 */
namespace AudioReceiverServer
{
	public class EndianConverter
	{
		public static byte[] GetBytes(uint u)
		{
			byte[] arr = new byte[4];
			// Most significant byte first: 0x11223344 gives {0x11, 0x22, 0x33, 0x44}.
			arr[0] = (byte)((u & 0xff000000) >> 24);
			arr[1] = (byte)((u & 0x00ff0000) >> 16);
			arr[2] = (byte)((u & 0x0000ff00) >> 8);
			arr[3] = (byte)(u & 0x000000ff);
			return arr;
		}

		public static uint BigEndianToUInt32(uint bigEndian)
		{
			return SwapUInt32(bigEndian);
		}

		public static int BigEndianToInt32(int bigEndian)
		{
			return (int)SwapUInt32((uint)bigEndian);
		}

		public static int BigEndianFromInt32(int littleEndian)
		{
			return (int)SwapUInt32((uint)littleEndian);
		}

		public static int BigEndianFromUInt32(uint littleEndian)
		{
			return (int)SwapUInt32(littleEndian);
		}

		public static int BigEndianToInt32(byte[] arr, int startIndex)
		{
			return (arr[startIndex] << 24)
				| (arr[startIndex+1] << 16)
				| (arr[startIndex+2] << 8)
				| (arr[startIndex+3]);
		}

		public static uint BigEndianToUInt32(byte[] arr, int startIndex)
		{
			return ((uint)(arr[startIndex]) << 24)
				| ((uint)(arr[startIndex+1]) << 16)
				| ((uint)(arr[startIndex+2]) << 8)
				| (arr[startIndex+3]);
		}

		/// <summary>
		/// Reverses byte order unconditionally, with no check of the host's order. 0x11223344
		/// becomes 0x44332211, so the To and From methods perform the same operation.
		/// </summary>
		private static uint SwapUInt32(uint u)
		{
			return (u & 0xff000000) >> 24
				| (u & 0x00ff0000) >> 8
				| (u & 0x0000ff00) << 8
				| (u & 0x000000ff) << 24;
		}
	}
}
