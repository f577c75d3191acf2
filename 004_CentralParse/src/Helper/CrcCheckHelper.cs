namespace CentralParse.Helper
{
	/// <summary>
	/// The frames' check byte: the plain CRC-8 (polynomial 0x07, initial value 0, no reflection, no final xor).
	/// </summary>
	internal static class CrcCheckHelper
	{
		private static byte Crc8(byte[] bytes, int start, int count)
		{
			byte crc = 0;
			for (int i = start; i < start + count; i++)
			{
				crc ^= bytes[i];
				for (int bit = 0; bit < 8; bit++)
				{
					crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0x07) : (byte)(crc << 1);
				}
			}
			return crc;
		}

		/// <summary>
		/// True when the last byte is the CRC-8 of the bytes before it.
		/// </summary>
		public static bool Crc8Check(byte[] bytes)
		{
			return bytes.Length > 0 && Crc8(bytes, 0, bytes.Length - 1) == bytes[bytes.Length - 1];
		}

		/// <summary>
		/// Writes into the frame's last byte the CRC-8 of everything between its two header bytes and that last byte.
		/// </summary>
		public static void SkipTwoByteCheckSelf(byte[] frame)
		{
			frame[frame.Length - 1] = Crc8(frame, 2, frame.Length - 3);
		}
	}
}
