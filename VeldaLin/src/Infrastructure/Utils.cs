/*
 * Reads of packet fields from a frame at an index that moves past them, as the packet debugger
 * looks up a packet's opcode and sub-opcode: C one byte, H a u16 little-endian. Reading past the
 * end throws IndexOutOfRangeException.
 */
namespace VeldaLin.Infrastructure {
	public static class Utils {
		public static int ReadC(byte[] data, ref int index) {
			return data[index++];
		}

		public static int ReadH(byte[] data, ref int index) {
			int value = data[index] | (data[index + 1] << 8);
			index += 2;
			return value;
		}
	}
}
