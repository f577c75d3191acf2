using System;
using System.Linq;
using System.Text;

namespace CentralParse.Helper
{
	//this class is a helper to implement low level data class parsing
	public static class CommonHelper
	{
		#region 字节数组与字符串的转换


		/// <summary>
		/// 字节数组转十六进制字符串
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns></returns>
		public static String ByteArrayToHexString(byte[] bytes)
		{
			// Each byte becomes two uppercase hex digits in array order, so { 0x1A, 0x02 } gives
			// "1A02"; an empty array gives "".
			string ret = "";
			foreach (byte b in bytes)
			{
				ret += b.ToString("X2");
			}
			return ret;
		}

		/// <summary>
		/// 十六进制字符串转字节数组
		/// </summary>
		/// <param name="hexString">需转换的字符串</param>
		/// <returns></returns>
		public static byte[] HexStringToByteArray(string hexString)
		{
			// Any input shorter than two characters is treated as "00" and so yields a single zero
			// byte.
			if(hexString.Length < 2)
            {
				hexString = "00";
            }
			byte[] returnBytes = new byte[hexString.Length / 2];
			// An odd length makes the last Substring run past the end and throw, so callers must
			// pass an even number of hex digits.
			for (int i = 0; i < hexString.Length; i += 2)
				returnBytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
			// The bytes come out reversed: "0102" gives { 0x02, 0x01 }. Frames put addresses in
			// this order, and ParseFrameToSystemFrame reverses them back on read.
			return returnBytes.Reverse().ToArray();
		}

		/// <summary>
		/// 字节数组转字符串，使用ASCII方式转，无方向修改
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns></returns>
		public static string ByteArrayToASCIIString(byte[] bytes)
		{
			string ret = "";
			try
            {
				// The text is upper-cased, so hex-like ASCII compares the same whatever case the
				// device sent.
				ret = Encoding.ASCII.GetString(bytes).ToUpper();
			}
			catch (Exception e)
            {
				//ignore, return ""
			}
			return ret;
		}

		#endregion

		#region 时间戳转换


		/// <summary>
		/// 时间戳转本地日期类型 byte[4]小端序
		/// </summary>
		/// <param name="bytes">小端序时间戳</param>
		/// <returns>本地日期</returns>
		public static DateTime TimeStampByteArrayToDateTime(byte[] bytes)
		{
			// If the length is wrong or the conversion fails, the current local time is returned
			// rather than an error.
			DateTime ret = DateTime.Now;
			try
			{
				if (bytes.Length == 4)
				{
					// The four bytes are little-endian seconds since 1970-01-01, turned into ticks
					// of 100 ns. For example { 0x10, 0, 0, 0 } gives 16 s, which is 160000000
					// ticks.
					long longTime = ((bytes[0]) + (bytes[1] << 8) + (bytes[2] << 16) + (bytes[3] << 24)) * 10000000L;
					DateTime dtStart = new DateTime(1970, 1, 1);
					TimeSpan toNow = new TimeSpan(longTime);
					// dtStart has an unspecified Kind, so ToLocalTime treats it as UTC before
					// shifting it to local time.
					ret = dtStart.Add(toNow).ToLocalTime();

				}
				else
				{
					throw new Exception("数据长度有误！时间戳转换日期失败！");
				}
			}
			catch (Exception e)
            {
				//ignore, return Date.now
            }
			return ret;
		}

		#endregion

		//get 7 bytes mac string from imei string
		//return "" when imei length less than 14
		public static string ImeiToMac(string imei, string insert="", int len = -1)
		{
			// Only the last 14 digits are used, read as 7 pairs from the end back to the front.
			if (imei.Length < 14)
            {
				return "";
            }
			imei = imei.Substring(imei.Length - 14, 14);
			string macString = "";
			for (int i = 0; i < 7; i++)
			{
				// For the digits "11223344556677" the pairs come out "77", "66", ... "11", each
				// followed by the insert.
				macString += imei.Substring(12 - i * 2, 2) + insert;
			}
			if (len != -1)
            {
				// When len is set, the result is cut to len characters, or "" is returned if it is
				// shorter than len.
				if (macString.Length < len)
                {
					return "";
                }
				else
                {
					return macString.Substring(0, len);
                }
			}
			return macString;
        }
	}
}
