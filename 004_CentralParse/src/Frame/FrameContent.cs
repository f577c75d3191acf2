/*
 * Holds one raw frame with its timestamp and direction, read-only through the IFrameContent
 * getters, though the byte array itself is shared with the caller. The two-argument constructor
 * marks the frame as received. ToString renders the time to milliseconds, a Chinese send or
 * receive label, and every byte as two-digit uppercase hex followed by a space.
 */
using CentralParse.Constant;
using CentralParse.IFrame;
using System;
using System.Linq;
using System.Text;

namespace CentralParse.Frame
{
    public class FrameContent : IFrame.IFrameContent
    {
		private byte[] _frameBytes;
		private DateTime _time;
		private ERSType _rsType;
		
		public FrameContent(DateTime time, byte[] frameBytes, ERSType rsType)
		{
			_frameBytes = frameBytes;
			_time = time;
			_rsType = rsType;
		}
		public FrameContent(DateTime time, byte[] frameBytes)
			: this(time, frameBytes, ERSType.Received)
		{
		}

		public byte[] FrameBytes
		{
			get { return _frameBytes; }
		}

		public DateTime Time
		{
			get { return _time; }
		}

		public ERSType RSType
		{
			get { return _rsType; }
		}

		public override string ToString()
		{
			var returnString = new StringBuilder();
			returnString.Append('[');
			returnString.Append(Time.ToString("yyyy-MM-dd HH:mm:ss:fff"));
			returnString.Append(" ");

			returnString.Append(this._rsType == ERSType.Send ? "发送" : "接收");

			returnString.Append("]  ");
			foreach (var frameByte in _frameBytes)
			{
				returnString.AppendFormat("{0:X2} ", frameByte);
			}
			return returnString.ToString();
		}
	}
}
