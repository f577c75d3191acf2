/*
 * Converts between raw frames and system objects: one extension parses received bytes into an
 * ISystemFrame after length and CRC checks, and the other lays out an ISystemCmd as a frame to
 * send. Both use one layout: two header bytes, written as 0x5A 0x5A when built, then target and
 * source 7-byte addresses in reversed byte order, a two-byte big-endian length counting the
 * function code plus data, the function code, the data and a final CRC byte.
 */
using System;
using System.Linq;
using CentralParse.IFrame;
using CentralParse.ISys;
using CentralParse.Sys;
using CentralParse.Constant;

using CentralParse.Frame;

namespace CentralParse.Helper
{
	internal static class SystemFrameHelper
	{
		public static ISystemFrame ParseFrameToSystemFrame(this IFrameContent frameWithTime, string imei)
		{
			// Reading indexes 16 and 17 with First throws if the frame is shorter than 18 bytes.
			var len1 = frameWithTime.FrameBytes.Skip(16).First();
			var len2 = frameWithTime.FrameBytes.Skip(17).First();
			var len = (len1 << 8) + len2;
			// This adds 2 header bytes, 7 target address bytes, 7 source address bytes, 2 length
			// bytes and 1 CRC byte. For example len 5 gives a 24-byte frame.
			var expectedFrameLen = len + 19; //不同报文长度关系
			if(len < 1)
            {
				throw new Exception("数据长度有误！长度少于一个byte！当前长度为" + len);
			}
			if (frameWithTime.FrameBytes.Length < expectedFrameLen)
			{
				throw new Exception("帧长度有误！计算长度为" + expectedFrameLen + "，实际长度为" + frameWithTime.FrameBytes.Length);
			}

			var crc = CrcCheckHelper.Crc8Check(frameWithTime.FrameBytes.Skip(2).ToArray());
			if (crc)
			{
				// Data takes len-1 bytes because the length also counts the function code at index
				// 18.
				return new SystemFrame(
					frameWithTime.Time,												//time
					imei,																//imei
					frameWithTime.FrameBytes.Skip(2).Take(7).Reverse().ToArray(),	    //aim ip
					frameWithTime.FrameBytes.Skip(9).Take(7).Reverse().ToArray(),		//source ip
					frameWithTime.FrameBytes.Skip(18).First(),							//cmd
					frameWithTime.FrameBytes.Skip(19).Take(len-1).ToArray());			//data

			}
			else throw new Exception("校验码错误！");
		}

		public static FrameContext To5AFrame(this ISystemCmd systemCmd)
        {
			// Data plus 20 fixed bytes, so 3 data bytes give 23 bytes and a length field of 0x00
			// 0x04, matching what the parser expects.
			int frameLen = systemCmd.DataBytes.Count() + 20; //完整长度
			int ptr = 0;
            byte[] newFrameBytes = new byte[frameLen];
			//赋值帧头
			newFrameBytes[ptr++] = 0x5A;
			newFrameBytes[ptr++] = 0x5A;
			//赋值目标地址
			byte[] tempAimAddrBytes = CommonHelper.HexStringToByteArray(systemCmd.AimAddress);
			for (int i = 0; i < tempAimAddrBytes.Length; i++)
			{
				newFrameBytes[ptr++] = tempAimAddrBytes[i];
			}
			//赋值源地址
			byte[] tempSourceAddrBytes = CommonHelper.HexStringToByteArray(systemCmd.SourceAddress);
			for (int i = 0; i < tempSourceAddrBytes.Length; i++)
			{
				newFrameBytes[ptr++] = tempSourceAddrBytes[i];
			}
			//赋值长度
			newFrameBytes[ptr++] = (byte)((frameLen - 19 >> 8) & 0xff);
			newFrameBytes[ptr++] = (byte)((frameLen - 19) & 0xff);
			//赋值功能码
			newFrameBytes[ptr++] = systemCmd.FuncCode;
			//赋值数据
			foreach(var tempData in systemCmd.DataBytes) {
				newFrameBytes[ptr++] = tempData;
			}
			CrcCheckHelper.SkipTwoByteCheckSelf(newFrameBytes);
			var content = new FrameContent(systemCmd.Time, newFrameBytes, ERSType.Send);
			return new FrameContext(content);
		}
	}
}
